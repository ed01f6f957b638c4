using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Sends commands to either the real instrument or the simulator.
    /// </summary>
    public interface IStringWriter : IDisposable
    {
        string ActualResource { get; }
        bool IsSimulator { get; }
        bool IsStreaming { get; set; }

        void Connect();
        void Disconnect();
        void Write(string command);
    }
}
