// Stand-in for Ivi.Visa (VISA is not to be had here): the serial enums and the session
// interface that the settings name.
namespace Ivi.Visa
{
    public enum SerialStopBitsMode
    {
        One = 10
    }

    public enum SerialFlowControlModes
    {
        None = 0,
        RtsCts = 2
    }

    public enum SerialParity
    {
        None = 0,
        Odd = 1,
        Even = 2
    }

    /// <summary>A VISA session that exchanges messages; the interface settings configure it.</summary>
    public interface IMessageBasedSession
    {
    }
}
