namespace PrisaDex.Zalsalix
{
    public interface IStopRampCommand
    {
        /// <summary>
        /// Halts a ramp already running.
        /// </summary>
        void StopRamp();
    }
}
