using System;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Raises DataReceived while its asynchronous task runs.
    /// </summary>
    public interface IDataReceivedEventGenerator : IAsyncTask, IDisposable
    {
        event EventHandler DataReceived;
    }
}
