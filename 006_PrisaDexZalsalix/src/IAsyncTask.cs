using System;
using System.ComponentModel;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Represents task that can be asynchronously started.
    /// </summary>
    /// <remarks>
    /// <para> The <see cref="IDisposable.Dispose"/> method performs the same actions as the
    /// <see cref="Stop"/> method. </para>
    /// </remarks>
    public interface IAsyncTask : IDisposable
    {
        /// <summary>
        /// Raised when the task ends; Dispose acts like Stop.
        /// </summary>
        event AsyncCompletedEventHandler TaskCompleted;

        void Start();

        void Stop();
    }
}
