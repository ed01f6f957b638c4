namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
    public interface IExponentialTailCalculator
    {
        /// <summary>
        /// Start fixes the tail parameters, and CalculateSetpoint then evaluates it at hardware
        /// timestamps on the same clock.
        /// </summary>
        void Start(double timeConstant, double alpha,
                   double fromSetpoint, double toSetpoint,
                   double startTimestamp);
        double CalculateSetpoint(double hardwareTimestamp);
    }
}
