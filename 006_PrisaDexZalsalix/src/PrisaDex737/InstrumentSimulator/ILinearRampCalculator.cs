namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
    public interface ILinearRampCalculator
    {
        /// <summary>
        /// isAscending sets the ramp direction, so rampRate is used as a magnitude.
        /// </summary>
        void Start(double fromSetpoint, double rampRate, double startTimestamp, bool isAscending);
        double CalculateSetpoint(double hardwareTimestamp);
    }
}
