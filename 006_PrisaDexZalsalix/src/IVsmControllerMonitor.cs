using System;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    public interface IVsmControllerMonitor : IDisposable
    {
        /// <summary>
        /// Raised before the measurement is filled in; StateController stamps the field control
        /// state here.
        /// </summary>
        event  EventHandler<VsmControllerMeasurementEventArgs> VsmControllerMeasurementUpdating;

        event EventHandler<VsmControllerMeasurementEventArgs> VsmControllerMeasurementUpdated;

        FieldUnits PreferredUnits { get; set; }

        /// <summary>
        /// Latest measurement.
        /// </summary>
        VsmControllerMeasurement CurrentVsmControllerMeasurement { get; }
    }
}
