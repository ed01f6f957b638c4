using System.ComponentModel;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Interfaces
{
    /// <summary>
    /// Contract for a field-calibration add-on panel that builds, applies and restores a
    /// FieldControlConfiguration.
    /// </summary>
    public interface IFieldLinearizationExtensionViewModel : INotifyPropertyChanged
    {
        IUtilityTemplate UtilityTemplate { get; set; }
        string TeslameterName { get; }
        bool IsRunning { get; }

        bool IsReadOnly { get; set; }
        FieldControlConfiguration CreateConfiguration();

        /// <summary>
        /// Returns a bool rather than throwing.
        /// </summary>
        bool UpdateConfiguration(FieldControlConfiguration configuration);

        bool RevertConfiguration(FieldControlConfiguration savedConfiguration);
    }
}
