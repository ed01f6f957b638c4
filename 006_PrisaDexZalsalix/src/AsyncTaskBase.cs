using System;
using System.Threading;
using System.Threading.Tasks;
using AsyncCompletedEventArgs = System.ComponentModel.AsyncCompletedEventArgs;
using AsyncCompletedEventHandler = System.ComponentModel.AsyncCompletedEventHandler;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Base for a restartable background job: Start runs DoStart on its own long-running task and
    /// raises TaskCompleted when that task ends, however it ends.
    /// </summary>
    public abstract class AsyncTaskBase : IAsyncTask, IDisposable
    {
        public event AsyncCompletedEventHandler TaskCompleted;

        protected CancellationToken CancellationToken { get; private set; }

        public virtual void Start()
        {
            // Each Start disposes the previous token source and makes a new one, so a Stop before
            // the next Start cancels only the run it was meant for.
            CreateNewCancellationTokenSource();

            Task.Factory
                .StartNew(DoStart, CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ContinueWith(TaskFinished, TaskScheduler.Default);
        }
        
        public virtual void Stop()
        {
            // Does nothing before the first Start or after Dispose, because the source is null
            // then.
            cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Runs on a worker thread and should watch CancellationToken; an exception thrown here
        /// reaches subscribers as the event's Error.
        /// </summary>
        protected abstract void DoStart();

        #region IDisposable

        private CancellationTokenSource cancellationTokenSource;
        private bool disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                DisposeCancellationTokenSource();
                disposed = true;
            }
        }

        protected virtual void OnTaskCompleted(AsyncCompletedEventArgs e)
        {
            TaskCompleted?.Invoke(this, e);
        }

        private void TaskFinished(Task t)
        {
            // t.Exception is an AggregateException that wraps what DoStart threw, or null when it
            // did not throw.
            OnTaskCompleted(new AsyncCompletedEventArgs(t.Exception, t.IsCanceled, null));
        }

        private void CreateNewCancellationTokenSource()
        {
            DisposeCancellationTokenSource();

            cancellationTokenSource = new CancellationTokenSource();
            CancellationToken = cancellationTokenSource.Token;
        }

        private void DisposeCancellationTokenSource()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }
        }

        #endregion
    }
}
