namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
    /// <summary>
    /// Simulates the field setpoint moving over time: a linear ramp followed by an exponential tail
    /// toward the target.
    /// </summary>
    public interface ISetpointRamper
    {
        bool IsSetpointRamping { get; }
        /// <summary>
        /// Both calculations take the hardware timestamp, so results depend on the timestamp passed
        /// in.
        /// </summary>
        double CalculateCurrentSetpoint(double hardwareTimestamp);
        double CalculateCurrentField(double hardwareTimestamp);

        void Start(double setpoint, double rampRate, double timeConstant, double alpha,
                   double startingHardwareTimestamp);

        void Stop();
    }
}
