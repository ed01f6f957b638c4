using System;
using System.Threading;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>Polls for a serial port: raises DataReceived every millisecond until stopped, so the port's reader looks for data.</summary>
    public class DataReceivedEventGenerator : AsyncTaskBase, IDataReceivedEventGenerator
    {
        private const int PollIntervalMilliseconds = 1;

        public event EventHandler DataReceived;

        protected override void DoStart()
        {
            while (!CancellationToken.IsCancellationRequested)
            {
                DataReceived?.Invoke(this, EventArgs.Empty);
                CancellationToken.WaitHandle.WaitOne(PollIntervalMilliseconds);
            }
        }
    }
}
