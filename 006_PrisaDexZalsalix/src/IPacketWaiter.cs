using System;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaDex.Zalsalix
{
    public interface IPacketWaiter : IDisposable
    {
        /// <summary>
        /// Waiting is measured by packet arrival, not wall-clock time.
        /// </summary>
        void Wait(double seconds, CancellationToken cancellationToken);

        Task<int> WaitAsync(double seconds, CancellationToken cancellationToken);
    }
}
