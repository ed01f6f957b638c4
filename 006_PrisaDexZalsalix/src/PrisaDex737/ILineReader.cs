using System;
using System.Threading;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    public interface ILineReader : IDisposable
    {
        /// <summary>
        /// Blocks until a line arrives or the token is cancelled.
        /// </summary>
        Line ReadLine(CancellationToken cancellationToken);
        void Start();
    }
}
