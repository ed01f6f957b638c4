using System;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Waits for a given span of instrument time, which is measured by the hardware timestamps in
    /// the stream packets rather than by the PC clock.
    /// </summary>
    public class PacketWaiter :IPacketWaiter
    {
        private readonly IPacketRetriever packetRetriever;

        /// <summary>
        /// Only one wait can be pending at a time, because every call overwrites the shared wait
        /// state.
        /// </summary>
        private int waitCount;
        private bool isWaiting;
        private CancellationTokenRegistration cancellationTokenRegistration;
        private readonly object lockObject = new object();
        private ManualResetEventSlim manualResetEventSlim;
        private TaskCompletionSource<int> taskCompletionSource;

        private long hardwareTimestampIn10Milliseconds;

        private long startingTimestamp;
        private long waitTimestampIn10Milliseconds;

        private bool disposed;

        public PacketWaiter(IPacketRetriever packetRetriever)
        {
            this.packetRetriever = packetRetriever;
            this.packetRetriever.StreamPacketRetrieved += PacketRetriever_StreamPacketRetrieved;
        }

        public void Wait(double seconds, CancellationToken cancellationToken)
        {
            // Spans shorter than one 10 ms tick round down to zero, and the call then returns at
            // once.
            waitCount = (int)(seconds / 0.01); //10 ms of hardware time
            if (waitCount == 0)
            {
                return; //no waiting necessary
            }
            // The target is in 10 ms ticks; for example, 1.5 s becomes 150 ticks.
            waitTimestampIn10Milliseconds = (long)(seconds * 100.0);
            cancellationTokenRegistration = cancellationToken.Register(Canceled);
            manualResetEventSlim = new ManualResetEventSlim();
            isWaiting = true;
            // The start point is the timestamp of the last packet received, so the wait stays
            // blocked until a later packet arrives.
            startingTimestamp = hardwareTimestampIn10Milliseconds;
            // If cancellation happens, this call throws before the Dispose below is reached.
            manualResetEventSlim.Wait(cancellationToken);
            manualResetEventSlim.Dispose();
        }

        /// <summary>
        /// Same as Wait, except that the returned task completes when enough hardware time has
        /// passed, or is cancelled when the token is.
        /// </summary>
        public Task<int> WaitAsync(double seconds, CancellationToken cancellationToken)
        {
            waitCount = (int)(seconds / 0.01); //10 ms of hardware time
            if (waitCount == 0)
            {
                //cannot return null, so instead return an already completed task that has result of 0
                TaskCompletionSource<int> temporaryTaskCompletionSource = new TaskCompletionSource<int>();
                temporaryTaskCompletionSource.SetResult(0);
                return temporaryTaskCompletionSource.Task;
            }
            waitTimestampIn10Milliseconds = (long)(seconds * 100.0);
            TaskCompletionSource<int> newTaskCompletionSource = new TaskCompletionSource<int>();
            lock (lockObject)
            {
                taskCompletionSource = newTaskCompletionSource;
            }
            startingTimestamp = hardwareTimestampIn10Milliseconds;
            cancellationTokenRegistration = cancellationToken.Register(Canceled);
            isWaiting = true;
            return newTaskCompletionSource.Task;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                packetRetriever.StreamPacketRetrieved -= PacketRetriever_StreamPacketRetrieved;
                disposed = true;
            }
        }

        private void Canceled()
        {
            isWaiting = false;
            lock (lockObject)
            {
                taskCompletionSource?.TrySetCanceled();
                taskCompletionSource = null;
            }
        }

        /// <summary>
        /// Runs on the retriever thread for every packet; the latest hardware timestamp is recorded
        /// even when no wait is pending.
        /// </summary>
        private void PacketRetriever_StreamPacketRetrieved(object sender, StreamPacketEventArgs e)
        {
            hardwareTimestampIn10Milliseconds = e.PacketStream.HardwareTimestampIn10Milliseconds;

            if (!isWaiting)
            {
                return;
            }

            // For example, a start at tick 1000 with a 150-tick wait completes on the first packet
            // stamped 1150 or later.
            var elapsedWaitTimestampIn10Milliseconds = hardwareTimestampIn10Milliseconds - startingTimestamp;
            if (elapsedWaitTimestampIn10Milliseconds >= waitTimestampIn10Milliseconds)
            {
                isWaiting = false;
                lock (lockObject)
                {
                    taskCompletionSource?.SetResult(0);
                    taskCompletionSource = null;
                    manualResetEventSlim?.Set();
                }
                // Releasing the registration here means a later cancellation of that token cannot
                // affect the next wait.
                cancellationTokenRegistration.Dispose();
            }
        }
    }
}
