namespace PrisaDex.Zalsalix
{
    public interface IStartRampCommand
    {
        /// <summary>
        /// Both endpoints are given so the instrument ramps from a known start.
        /// </summary>
        void StartRamp(double fromSetpoint, double toSetpoint, double rampRate, FieldRampMode fieldRampMode);
    }
}
