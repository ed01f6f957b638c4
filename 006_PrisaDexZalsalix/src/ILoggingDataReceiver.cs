namespace PrisaDex.Zalsalix
{
    /// <summary>Reads the controller's lines, queuing stream packets and query answers apart.</summary>
    public interface ILoggingDataReceiver : IAsyncTask
    {
    }
}
