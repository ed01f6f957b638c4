using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrisaDex.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.Linearization
{
	/// <summary>
	/// Runs two 21-point sweeps, 42 readings in all, in open-loop mode and restores the controller
	/// afterwards.
	/// </summary>
	public sealed class LinearizationDataCollectionEngine : ILinearizationDataCollectionEngine
	{
		/// <summary>
		/// Each sweep moves from -end to +end in ten equal steps, giving 21 points including both
		/// ends.
		/// </summary>
		private const int DataPointsPerSweep = 21;

		private readonly ILoggerFacade logger;
		private readonly List<LinearizationData> collectedData;
		private readonly SemaphoreSlim semaphore;

		private double storedSlewRate;
		private FieldMode storedFieldMode;
		private string status;
		private double percentComplete;
		private double? secondsRemaining;

		public LinearizationDataCollectionEngine(ILoggerFacade logger)
		{
			this.logger = logger;
			this.collectedData = new List<LinearizationData>();
			this.semaphore = new SemaphoreSlim(1);
		}

		#region Implementation of ILinearizationDataCollectionEngine

		/// <summary>
		/// Returns a snapshot copy taken under the semaphore so the caller never iterates the live
		/// list.
		/// </summary>
		public IReadOnlyList<LinearizationData> CollectedData
		{
			get
			{
				this.semaphore.Wait();
				List<LinearizationData> result = new List<LinearizationData>(this.collectedData);
				this.semaphore.Release();
				return result;
			}
		}

		private string Status
		{
			get => this.status;
			set
			{
				// Logs only on real changes, so repeated identical statuses do not flood the log.
				if(this.status != value)
				{
					this.status = value;
					string message = $"Status updated to '{this.status}'.  {this.percentComplete:F1}% complete";
					this.logger.Log(message, Category.Debug, Priority.None);
				}
			}
		}


		public async Task CollectData(IOpenLoopFieldController controller, double maxVoltage, double rampRateInVoltsPerSecond, double settleTimeInSeconds,
			IProgress<LinearizationProgress> progress, CancellationToken cancellationToken)
		{
			try
			{
				// Earlier results are discarded before each run.
				this.collectedData.Clear();
				this.ConfigureController(controller, rampRateInVoltsPerSecond);

				// The token is also passed to Task.Run, so cancellation before start skips
				// collection entirely.
				await Task.Run
				(() => this.DoDataCollection(controller, maxVoltage, settleTimeInSeconds, progress, cancellationToken),
				 cancellationToken);
			}
			finally
			{
				// Runs on success, failure or cancellation, so the supply is always asked to
				// return to zero and its old mode.
				this.RestoreController(controller);
			}
		}

		#endregion Implementation of ILinearizationDataCollectionEngine

		#region Private Helpers

		private void ConfigureController(IOpenLoopFieldController controller, double rampRateInVoltsPerSecond)
		{
			this.logger.Log("Configuring controller for open-loop control", Category.Debug, Priority.None);
			this.storedFieldMode = controller.FieldMode;
			this.storedSlewRate = controller.SlewRateLimit;
			controller.FieldMode = FieldMode.OpenLoop;
			controller.SlewRateLimit = rampRateInVoltsPerSecond;
		}

		private void RestoreController(IOpenLoopFieldController controller)
		{
			try
			{
				// Voltage goes to zero before the slew rate and mode are restored, so the ramp
				// down uses the test ramp rate.
				controller.OpenLoopVoltageSetPointInVolts = 0;
				controller.SlewRateLimit = this.storedSlewRate;
				controller.FieldMode = this.storedFieldMode;
				this.logger.Log("Restored controller to original configuration", Category.Debug, Priority.None);
			}
			catch(Exception ex)
			{
				// Failures are logged, not rethrown, so they cannot hide the original exception
				// from collection.
				string message = $"Attempted to restore controller to original config.  {ex}";
				this.logger.Log(message, Category.Exception, Priority.None);
			}
		}

		private async Task DoDataCollection(IOpenLoopFieldController controller, double maxVoltage, double settleTimeInSeconds,
			IProgress<LinearizationProgress> progress, CancellationToken cancellationToken)
		{
			this.percentComplete = 0;
			this.secondsRemaining = null;
			try
			{
				// The first sweep runs from -max up to +max; the second starts at +max and runs
				// back down to -max.
				await this.CollectDataSweep(controller, maxVoltage, settleTimeInSeconds, progress, cancellationToken);
				await this.CollectDataSweep(controller, -maxVoltage, settleTimeInSeconds, progress, cancellationToken);

				// Ramp voltage back down to zero.
				controller.OpenLoopVoltageSetPointInVolts = 0;

				this.percentComplete = 100;
				this.secondsRemaining = null;
				this.Status = "Data collection complete, ramping field to 0.";
				this.UpdateProgress(progress);
			}
			catch(TaskCanceledException)
			{
				this.logger.Log("Data collection cancelled", Category.Debug, Priority.None);
				throw;
			}
		}

		private void UpdateProgress(IProgress<LinearizationProgress> progress)
		{
			string settleMessage = this.secondsRemaining == null ? string.Empty : $", settling for {(int)this.secondsRemaining.Value}s";
			string message = this.Status + settleMessage;
			LinearizationProgress newProgress = new LinearizationProgress((int)this.percentComplete, message, this.collectedData.Count);
			progress.Report(newProgress);
		}

		private async Task Settle(double settleTimeInSeconds, IProgress<LinearizationProgress> progress,
			CancellationToken token)
		{
			// Sub-second settle times use one tick of that length; otherwise progress updates
			// every second.
			int updateInterval = settleTimeInSeconds < 1.0 ? (int)(settleTimeInSeconds * 1000) : 1000;
			DateTime startTime = DateTime.Now;
			do
			{
				// Counts down the remaining seconds for the progress text.
				this.secondsRemaining = settleTimeInSeconds - (DateTime.Now - startTime).TotalSeconds;
				this.UpdateProgress(progress);
				await Task.Delay(updateInterval, token);
			}
			while(this.secondsRemaining >= updateInterval / 1000.0);

			if(token.IsCancellationRequested)
			{
				return;
			}

			// Waits the remainder below one interval; the int cast truncates seconds, so for
			// example 0.8 s waits 0 ms.
			await Task.Delay((int)(this.secondsRemaining ?? 0.0), token);
			this.secondsRemaining = 0;
			this.UpdateProgress(progress);
		}

		private async Task CollectDataSweep(IOpenLoopFieldController controller, double endVoltage, double settleTimeInSeconds,
			IProgress<LinearizationProgress> progress, CancellationToken token)
		{
			// Ten intervals span from -end to +end: for end 5 V the step is 1 V; for -5 V it is -1
			// V.
			double interval = endVoltage / 10.0;
			bool isFirstPass = endVoltage > 0;
			int indexIncrement = isFirstPass ? 1 : -1;
			// The second sweep indexes 20 down to 0 so its points line up with the first sweep's
			// indices for the same voltage.
			int index = isFirstPass ? 0 : 20;
			// Step numbering continues across sweeps, 1-21 then 22-42.
			int step = isFirstPass ? 1 : 22;
			double voltage = -endVoltage;
			const int numSteps = 42;
			for(int count = 0; count < DataPointsPerSweep; count++)
			{
				// The second sweep begins at the voltage where the first ended, so step 22 records
				// without ramping.
				if(step == DataPointsPerSweep + 1)
				{
					this.Status = $"{step}/{numSteps}:  Remaining at {voltage:G3} V";
					this.UpdateProgress(progress);
				}
				else
				{
					this.Status = $"{step}/{numSteps}:  Ramping to {voltage:G3} V";
					this.UpdateProgress(progress);
					double rampTimeInSeconds = Math.Abs(voltage - controller.OpenLoopVoltageSetPointInVolts) / controller.SlewRateLimit;
					controller.OpenLoopVoltageSetPointInVolts = voltage;
					await this.Settle(settleTimeInSeconds + rampTimeInSeconds, progress, token);
				}

				double? fieldInOersted = controller.Field.ConvertTo(FieldUnits.Oersted).Value;
				LinearizationData data = new LinearizationData
					(index, DataPointsPerSweep, voltage, fieldInOersted.Value, indexIncrement > 0);
				this.collectedData.Add(data);

				// Each reading adds 1/42 of the total, about 2.38%.
				this.percentComplete += 100.0 / numSteps;
				step++;
				index += indexIncrement;
				voltage += interval;
			}
		}

		#endregion Private Helpers
	}
}
