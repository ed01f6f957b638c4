using ImTools;

namespace PrisaDex
{
    /// <summary>
    /// Interface for Ls64X factories
    /// </summary>
    public interface ILs64XFactory
    {
        /// <summary>
        /// Creates the Ls64X Driver.
        /// </summary>
        /// <param name="isSimulated">if set to <c>true</c> then a <see cref="Ls64XSimulator"/> is created.
        /// Otherwise, a <see cref="Ls64XReal"/> is created.</param>
        /// <param name="deviceSettings"></param>
        /// <returns></returns>
        IMagnetPowerSupply Create(bool isSimulated, Ls64XSettings deviceSettings);
    }
}
