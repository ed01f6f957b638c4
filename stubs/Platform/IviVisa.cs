// Stand-in for Ivi.Visa (VISA is not to be had here): the serial enums and the session
// interface that the settings name.
namespace Ivi.Visa
{
    public enum SerialStopBitsMode
    {
        One = 10,
        OneAndOneHalf = 15,
        Two = 20
    }

    public enum SerialFlowControlModes
    {
        None = 0,
        XOnXOff = 1,
        RtsCts = 2,
        DtrDsr = 4
    }

    public enum SerialParity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }

    /// <summary>A VISA session that exchanges messages; the interface settings configure it.</summary>
    public interface IMessageBasedSession
    {
        int TimeoutMilliseconds { get; set; }
    }
}
