using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using PrisaDex.MCSPlatform.Models;

namespace PrisaDex
{
    /// <summary>
    /// Holds the known field-control configurations and their files.
    /// </summary>
    public interface IFieldControlConfigurationManager
    {
        IReadOnlyList<FieldControlConfiguration> FieldControlConfigurations { get; }

        Task RescanConfigurations();

        /// <summary>
        /// Null filters are taken to mean "do not filter on this"; mode defaults to Disabled.
        /// </summary>
        ObservableCollection<FieldControlConfiguration> FilterFieldControlConfigurations(
            FieldMode mode = FieldMode.Disabled,
            string teslameter = null,
            string powerSupply = null,
            string magnet = null,
            string poleCap = null,
            string airGap = null,
            string optimization = null);

        void RemoveConfiguration(FieldControlConfiguration configToRemove);

        void AddConfigurations(ICollection<FieldControlConfiguration> configsToKeep);

        void BackupConfigurations(ICollection<FieldControlConfiguration> configsToBackup);

        FieldControlConfiguration LoadFromFile(string name, RegistrationTypes type);

        void SaveToFile(string fileName, RegistrationTypes type, FieldControlConfiguration configuration);

        void DeleteFile(string fileName, RegistrationTypes type);

        string CreateFilePath(string name, RegistrationTypes type);

        /// <summary>
        /// Pairs of configurations that duplicate each other.
        /// </summary>
        IReadOnlyDictionary<FieldControlConfiguration, FieldControlConfiguration>
            GetDuplicateControlConfigurations();
    }
}
