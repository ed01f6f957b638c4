using System;
using System.Linq;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// A background loop that takes stream packets from the queue and raises one event per packet,
    /// in queue order.
    /// </summary>
    public class PacketRetriever : AsyncTaskBase, IPacketRetriever
    {
        private readonly PacketStreamQueue packetStreamQueue;
        private bool disposed;

        public PacketRetriever(PacketStreamQueue packetStreamQueue)
        {
            this.packetStreamQueue = packetStreamQueue;
        }

        public event EventHandler<StreamPacketEventArgs> StreamPacketRetrieved;

        protected override void DoStart()
        {
            while (!CancellationToken.IsCancellationRequested)
            {
                // Take blocks until a packet arrives; when the token is cancelled it throws
                // OperationCanceledException, and that ends the loop.
                var packetStream = packetStreamQueue?.Take(CancellationToken);
                OnStreamPacketRetrieved(new StreamPacketEventArgs(packetStream));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                Stop();
                disposed = true;
            }
            base.Dispose(disposing);
        }

        protected virtual void OnStreamPacketRetrieved(StreamPacketEventArgs e)
        {
            StreamPacketRetrieved?.Invoke(this, e);
        }
    }
}
