namespace PrisaDex.Zalsalix
{
    public interface IZeroHallProbeCommand
    {
        /// <summary>
        /// Zeroes the Hall probe reading.
        /// </summary>
        void ZeroHallProbe();
    }
}
