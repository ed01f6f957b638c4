namespace PrisaDex.Linearization
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Exports linearization results for the linearization wizard.
    /// </summary>
    public interface ILinearizationResultsExportService
    {
        /// <summary>
        /// Exports text data for the given configuration.
        /// </summary>
        /// <param name="configuration">The configuration being outputted.</param>
        /// <param name="maxVoltage">The maximum voltage used in the sweep for data collection.</param>
        /// <param name="rampRateVoltsPerSec">The ramp rate in volts per second used in the sweep for data collection.</param>
        /// <param name="settleTimeInSeconds">The settle time in seconds used in the sweep for data collection.</param>
        /// <param name="collectedData">The data that was collected for a non-averaged sweep.</param>
        /// <param name="averagedData">The data that was collected for an averaged sweep.</param>
        /// <param name="linearizationData">The data that contains the linearization curve points.</param>
        /// <param name="owner">The owner to attach any windows created during this sequence to.</param>
        void ExportTxt(
            MagnetConfiguration configuration,
            Double maxVoltage,
            Double rampRateVoltsPerSec,
            Double settleTimeInSeconds,
            IReadOnlyList<LinearizationData> collectedData,
            IList<LinearizationData> averagedData,
            LinearizationDataPoint[] linearizationData,
            Object owner);
    }
}
