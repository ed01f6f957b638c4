using System;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Carries one controller measurement to the subscribers of the monitor.
    /// </summary>
    public class VsmControllerMeasurementEventArgs : EventArgs
    {
        public VsmControllerMeasurementEventArgs(VsmControllerMeasurement vsmControllerMeasurement)
        {
            VsmControllerMeasurement = vsmControllerMeasurement;
        }

        public VsmControllerMeasurement VsmControllerMeasurement { get; }
    }
}
