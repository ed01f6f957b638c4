// ReSharper disable once CheckNamespace
namespace PrisaDex.Linearization
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Interfaces;

    /// <summary>
    /// Collects linearization data for use by the linearization wizard.
    /// </summary>
    public interface ILinearizationDataCollectionEngine
    {
        /// <summary>
        /// Gets the collected data.
        /// </summary>
        IReadOnlyList<LinearizationData> CollectedData { get; }

        /// <summary>
        /// Collects data from the given controller asynchronously.
        /// </summary>
        /// <param name="controller">The controller with which to collect data.</param>
        /// <param name="maxVoltage">The maximum voltage to sweep on the controller.</param>
        /// <param name="rampRateInVoltsPerSecond">The ramp rate of the controller in volts per second.</param>
        /// <param name="settleTimeInSeconds">The time allowed for the controller to settle at setpoints.</param>
        /// <param name="progress">An object to track progress of the data collection with.</param>
        /// <param name="cancellationToken">An object to allow cancellation of the data collection process.</param>
        Task CollectData(
            IOpenLoopFieldController controller,
            Double maxVoltage,
            Double rampRateInVoltsPerSecond,
            Double settleTimeInSeconds,
            IProgress<LinearizationProgress> progress,
            CancellationToken cancellationToken);
    }
}
