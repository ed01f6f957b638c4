namespace PrisaDex.Zalsalix
{
    public interface ITimeConstantProvider
    {
        double GetAlpha(FieldRampMode fieldRampMode);

        /// <summary>
        /// Depends on both endpoints, the rate and the ramp mode.
        /// </summary>
        double GetTimeConstant(double fromSetpoint, double toSetpoint, double rampRate, FieldRampMode fieldRampMode);

        double GetRoundOffTime(FieldRampMode fieldRampMode);
    }
}
