namespace PrisaDex.Zalsalix
{
    public interface IVsmControllerMeasurementLogger
    {
        /// <summary>
        /// Logs each measurement.
        /// </summary>
        void Log(VsmControllerMeasurement measurement);
    }
}
