using System;
using System.Diagnostics;
using System.Threading;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
	/// <summary>
	/// Raises a tick every interval on its own task until cancelled.
	/// </summary>
	public class ShortIntervalTimer : AsyncTaskBase, IShortIntervalTimer
	{
		public event EventHandler<ShortIntervalElapsedEventArgs> ShortIntervalElapsed;
		private readonly ShortIntervalWaiter waiter = new ShortIntervalWaiter();
		private Stopwatch timestamp;
		private long nextElapsedMilliseconds;
		int timeIntervalMilliseconds;

		public void Start(int intervalMilliseconds)
		{
			timeIntervalMilliseconds = intervalMilliseconds;
			Start();
		}

		protected override void DoStart()
		{
			this.timestamp = Stopwatch.StartNew();
			// The loop ends only when the waiter throws on cancellation.
			while (true)
			{
				RaiseElapsedEvent();
				KillTimeUntilNextElapsedMilliseconds();
			}
		}

		protected virtual void OnShortIntervalElapsed(ShortIntervalElapsedEventArgs e)
		{
			ShortIntervalElapsed?.Invoke(this, e);
		}

		private void RaiseElapsedEvent()
		{
			// The timestamp reported is the scheduled time, not the measured one, so ticks are
			// evenly spaced. The first tick reports 0.
			var elapsedSeconds = nextElapsedMilliseconds / 1000.0;
			OnShortIntervalElapsed(new ShortIntervalElapsedEventArgs(elapsedSeconds));
			nextElapsedMilliseconds += timeIntervalMilliseconds;
		}

		private void KillTimeUntilNextElapsedMilliseconds()
		{
			// Waiting toward an absolute schedule stops drift from piling up. A late tick produces
			// a zero or negative wait.
			double escapeTime = (nextElapsedMilliseconds - timestamp.ElapsedMilliseconds) / 1000.0;
			waiter.WaitUntilWaitTimeElapsed(escapeTime, CancellationToken);
		}
	}
}
