using System;
using System.Diagnostics;
using System.Threading;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
	/// <summary>
	/// Busy-waits in 1 ms sleeps so that cancellation is checked often.
	/// </summary>
	public class ShortIntervalWaiter
	{
		private long waitTimeMilliSeconds;
		private Stopwatch stopwatch;

		public void WaitUntilWaitTimeElapsed(double waitTime, CancellationToken cancellationToken)
		{
			this.waitTimeMilliSeconds = (long)(waitTime * 1000);
			stopwatch = Stopwatch.StartNew();
			WaitUntil(WaitTimeElapsed, cancellationToken);
		}

		private void WaitUntil(Func<bool> waitCondition, CancellationToken cancellationToken)
		{
			// Because of the do/while, at least one sleep and one cancellation check always
			// happen, even for zero or negative waits.
			do
			{
				Thread.Sleep(1);
				cancellationToken.ThrowIfCancellationRequested();
			}
			while (!waitCondition());
		}

		private bool WaitTimeElapsed()
		{
			// The check is strictly greater than, so the wait always lasts longer than the
			// requested time.
			return stopwatch.ElapsedMilliseconds > waitTimeMilliSeconds;
		}
	}
}
