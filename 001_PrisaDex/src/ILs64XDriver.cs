using MCSPlatformCommon.Drivers;

namespace PrisaDex
{
    /// <summary>
    /// Interface for Ls64X driver that uses new implementation: <see cref="IMagnetPowerSupplyDriver"/>.
    /// </summary>
    public interface ILs64XDriver : IMagnetPowerSupplyDriver
    {
        /// <summary>
        /// Sets the <see cref="ProgrammingMode"/>.
        /// </summary>
        /// <value>
        /// The mode.
        /// </value>
        ProgrammingMode ProgrammingMode { get; set; }

        /// <summary>
        /// Gets the maximum ac peak voltage.
        /// </summary>
        /// <value>
        /// The maximum ac peak voltage.
        /// </value>
        double MaxAcPeakVoltage { get; }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        Ls64XSettings Ls64XSettings { get; }

        /// <summary>
        /// Configures the output.
        /// </summary>
        /// <param name="onOff">if set to <c>true</c> [on off].</param>
        void ConfigureOutput(bool onOff);
    }
}
