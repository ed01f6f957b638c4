using System;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Periodically retrieves packets from the instrument.
    /// </summary>
    public interface IPacketRetriever : IAsyncTask
    {
        /// <summary>
        /// Raised for each stream packet retrieved.
        /// </summary>
        event EventHandler<StreamPacketEventArgs> StreamPacketRetrieved;
    }
}
