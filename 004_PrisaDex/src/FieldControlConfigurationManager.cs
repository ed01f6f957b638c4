namespace PrisaDex
{
    using global::PrisaDex.MCSPlatform.Models;
    using PrisaDex.MCSPlatform.Interfaces;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Enums;
    using PrisaDex.MLInfrastructure.Interfaces;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The configuration manager of all the field control configurations.
    /// </summary>
    /// <seealso cref="PrisaDex.IFieldControlConfigurationManager" />
    public class FieldControlConfigurationManager : IFieldControlConfigurationManager
    {
        /// <summary>
        /// Folder name appended to each of the three root directories, so every registration type
        /// keeps its files in its own "Field" subfolder.
        /// </summary>
        public const string FieldPath = "Field";
        public const string ConfigurationFileExtension = "cfg";
        public const string ConfigurationFileFilter = "Field configuration files (*.cfg)|*.cfg";
        /// <summary>
        /// Subfolder created next to the original file, not under a common root, so each backup
        /// stays within its own registration directory.
        /// </summary>
        public const string BackupPath = "DuplicateBackups";
        /// <summary>
        /// Keyed by the configuration that was dropped; the value is the later-scanned file that
        /// replaced it.
        /// </summary>
        private readonly Dictionary<FieldControlConfiguration, FieldControlConfiguration> duplicateFieldControlConfigurations;
        private readonly ILoggerFacade logger;
        private readonly List<FieldControlConfiguration> fieldControlConfigurations;
        /// <summary>
        /// Starts signalled so readers never block before the first rescan; a rescan resets it and
        /// only its finally block sets it again.
        /// </summary>
        private readonly ManualResetEvent resetEvent;

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldControlConfigurationManager"/> class.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="logger">The logger.</param>
        public FieldControlConfigurationManager(IProduct product, ILoggerFacade logger)
        {
            this.logger = logger;
            this.fieldControlConfigurations = new List<FieldControlConfiguration>();
            this.duplicateFieldControlConfigurations = new Dictionary<FieldControlConfiguration, FieldControlConfiguration>();
            this.resetEvent = new ManualResetEvent(true);

            this.SystemConfigurationDirectory = Path.Combine(product.PreInstalledPlatformConfigurationsDirectory, FieldPath);
            this.SharedConfigurationDirectory = Path.Combine(product.PublicDocumentDirectory, product.PlatformConfigurationsFolderName, FieldPath);
            this.UserConfigurationDirectory = Path.Combine(product.UserApplicationDataDirectory, product.PlatformConfigurationsFolderName, FieldPath);

            // Creating all three folders here lets later enumeration and saving assume they exist;
            // CreateDirectory does nothing when a folder is already present.
            Directory.CreateDirectory(this.SystemConfigurationDirectory);
            Directory.CreateDirectory(this.SharedConfigurationDirectory);
            Directory.CreateDirectory(this.UserConfigurationDirectory);
        }

        /// <summary>
        /// Gets the system configuration directory path.
        /// </summary>
        /// <value>
        /// The system configuration directory path.
        /// </value>
        public string SystemConfigurationDirectory { get; }

        /// <summary>
        /// Gets the shared configuration directory path.
        /// </summary>
        /// <value>
        /// The shared configuration directory path.
        /// </value>
        public string SharedConfigurationDirectory { get; }

        /// <summary>
        /// Gets the user configuration directory path.
        /// </summary>
        /// <value>
        /// The user configuration directory path.
        /// </value>
        public string UserConfigurationDirectory { get; }

        /// <summary>
        /// Gets the field control configurations.
        /// </summary>
        /// <value>
        /// The field control configurations.
        /// </value>
        public IReadOnlyList<FieldControlConfiguration> FieldControlConfigurations
        {
            get
            {
                // Blocks until any running rescan finishes, so callers never see a list that is
                // half cleared or half filled.
                this.resetEvent.WaitOne();
                return this.fieldControlConfigurations.ToList();
            }
        }

        /// <summary>
        /// Gets the duplicate field control configurations.
        /// </summary>
        /// <value>
        /// The duplicate field control configurations.
        /// </value>
        public IReadOnlyCollection<KeyValuePair<FieldControlConfiguration, FieldControlConfiguration>> DuplicateFieldControlConfigurations
        {
            get
            {
                // Same wait as for the main list, because both collections are rebuilt together
                // during a rescan.
                this.resetEvent.WaitOne();
                return this.duplicateFieldControlConfigurations;
            }
        }

        /// <summary>
        /// Rescans &amp; reloads configuration files.
        /// </summary>
        public Task RescanConfigurations()
        {
            // Reset happens before the task starts, and so before the two Clear calls, so no
            // reader can observe the emptied collections.
            this.resetEvent.Reset();
            return Task.Run(() =>
            {
                try
                {
                    this.logger.Log("Rescanning field platform configuration files");
                    this.fieldControlConfigurations.Clear();
                    this.duplicateFieldControlConfigurations.Clear();
                    // Order matters only within one type, since duplicates are detected per
                    // registration type; across types all three sets are kept and sorted out later
                    // by the system configuration filter.
                    this.DoDirectoryScan(this.SystemConfigurationDirectory, RegistrationTypes.SystemRegistration);
                    this.DoDirectoryScan(this.SharedConfigurationDirectory, RegistrationTypes.SharedRegistration);
                    this.DoDirectoryScan(this.UserConfigurationDirectory, RegistrationTypes.UserRegistration);
                    this.logger.Log("Rescanning field platform completed normally");
                }
                catch (Exception exception)
                {
                    this.logger.Log($"Rescanning field platform threw exception {exception}", Category.Exception, Priority.None);
                    // Rethrown so the returned task faults; the finally block still releases
                    // waiting readers.
                    throw;
                }
                finally
                {
                    this.resetEvent.Set();
                }
            });
        }

        /// <summary>
        /// Gets all the field control configurations matching the filters, <c>ObservableCollection</c>.
        /// By default, show all configurations, by passing <c>null</c> to select filters.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="teslameter">The teslameter.</param>
        /// <param name="powerSupply">The power supply.</param>
        /// <param name="magnet">The magnet.</param>
        /// <param name="poleCap">The pole cap.</param>
        /// <param name="airGap">The air gap.</param>
        /// <param name="optimization">The optimization.</param>
        /// <returns>
        /// The configurations.
        /// </returns>
        public ObservableCollection<FieldControlConfiguration> FilterFieldControlConfigurations(
            FieldMode mode = FieldMode.Disabled,
            string teslameter = null,
            string powerSupply = null,
            string magnet = null,
            string poleCap = null,
            string airGap = null,
            string optimization = null)
        {
            this.resetEvent.WaitOne();
            // Entries whose file has since been deleted or moved to backup are dropped here even
            // though they remain in the cached list until the next rescan.
            return new ObservableCollection<FieldControlConfiguration>(FieldControlConfigurationFilters.ApplyFilter(this.fieldControlConfigurations, mode, teslameter, powerSupply, magnet, poleCap, airGap, optimization).Where(config => File.Exists(config.SourceFilePath)));
        }

        /// <summary>
        /// Adds the configurations.
        /// </summary>
        /// <param name="configsToAdd">The configurations to add.</param>
        public void AddConfigurations(ICollection<FieldControlConfiguration> configsToAdd)
        {
            // No duplicate check and no wait on the reset event, unlike the scan path, so callers
            // decide what gets added.
            foreach (var config in configsToAdd)
            {
                this.fieldControlConfigurations.Add(config);
            }
        }

        /// <summary>
        /// Removes the configuration.
        /// </summary>
        /// <param name="configToRemove">The configuration to remove.</param>
        public void RemoveConfiguration(FieldControlConfiguration configToRemove)
        {
            this.fieldControlConfigurations.Remove(configToRemove);
        }

        /// <summary>
        /// Moves configuration files that are duplicates to the duplicate backup folder.
        /// </summary>
        /// <param name="configsToBackup">The configurations to backup.</param>
        public void BackupConfigurations(ICollection<FieldControlConfiguration> configsToBackup)
        {
            foreach (var config in configsToBackup)
            {
                // Made absolute so that Directory.GetParent resolves against the real folder
                // rather than the working directory.
                var fullFilePath = Path.GetFullPath(config.SourceFilePath);
                var backupPath = Path.Combine(Directory.GetParent(fullFilePath).ToString(), BackupPath);
                Directory.CreateDirectory(backupPath);
                // Named after the file's own name (a configuration's Name can hold a path
                // separator, such as the teslameter "N/A").
                var destination = Path.Combine(backupPath, Path.GetFileName(fullFilePath));
                // File.Move fails if the destination exists, so any older backup with this name is
                // removed first.
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }

                File.Move(fullFilePath, destination);
            }
        }

        /// <summary>
        /// Gets the duplicate control configurations.
        /// </summary>
        /// <returns>
        /// The duplicate control configurations.
        /// </returns>
        public IReadOnlyDictionary<FieldControlConfiguration, FieldControlConfiguration> GetDuplicateControlConfigurations()
        {
            this.resetEvent.WaitOne();
            return this.duplicateFieldControlConfigurations;
        }

        /// <summary>
        /// Loads a field control configuration from a <c>cfg</c> file on disk.
        /// </summary>
        /// <param name="name">The configuration file name, without the directory or extension.</param>
        /// <param name="type">The registration type - system/shared/user.</param>
        /// <returns>
        /// The loaded field control configuration.
        /// </returns>
        /// <exception cref="FileLoadException">When the file doesn't exist or exception during load.</exception>
        public FieldControlConfiguration LoadFromFile(string name, RegistrationTypes type)
        {
            // CreateFilePath throws NotImplementedException for a registration type outside the
            // three handled cases.
            var path = this.CreateFilePath(name, type);
            var config = this.LoadFromFile(path);
            // The private loader does not know the registration type, so it is stamped on
            // afterwards.
            config.RegistrationType = type;
            return config;
        }

        /// <summary>
        /// Saves the configuration to a file, exception on save error.
        /// </summary>
        /// <param name="fileName">File name or path.</param>
        /// <param name="type">The type of the configuration.</param>
        /// <param name="configuration">The configuration.</param>
        public void SaveToFile(string fileName, RegistrationTypes type, FieldControlConfiguration configuration)
        {
            var path = this.CreateFilePath(fileName, type);
            // Written before SourceFilePath and RegistrationType are updated, so if the write
            // throws the object keeps pointing at its previous file.
            JsonSerializer<FieldControlConfiguration>.SaveToFile(configuration, path, true);
            configuration.SourceFilePath = path;
            configuration.RegistrationType = type;
            this.logger.Log("Field control configuration, \"" + configuration.Name + "\", saved to file " + path + ".");
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="fileName">Name of the file to delete, excluding directory path.</param>
        /// <param name="type">The type of file we're deleting, used to determine the directory it is in.</param>
        public void DeleteFile(string fileName, RegistrationTypes type)
        {
            var filePath = this.CreateFilePath(fileName, type);
            // Deleting a file that is already gone is treated as success and is not logged.
            if (!File.Exists(filePath))
            {
                return;
            }

            File.Delete(filePath);
            this.logger.Log("Field control configuration, \"" + filePath + "\", deleted.");
        }

        /// <summary>
        /// Creates the file path from file name and registration type.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="type">The type.</param>
        /// <returns>The file path.</returns>
        public string CreateFilePath(string fileName, RegistrationTypes type)
        {
            var containingFolder = this.GetFolderForType(type);
            // The extension check is case-sensitive, so "a.CFG" becomes "a.CFG.cfg".
            var fileNameWithExtension = fileName.EndsWith("." + ConfigurationFileExtension) ? fileName : fileName + "." + ConfigurationFileExtension;

            return Path.Combine(containingFolder, fileNameWithExtension);
        }

        /// <summary>
        /// Gets the configuration description.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <returns>The description.</returns>
        private static string GetConfigDescription(FieldControlConfiguration config)
        {
            return $"{config.RegistrationType} configuration file {Path.GetFileName(config.SourceFilePath)}";
        }

        /// <summary>
        /// Loads a field control configuration from a <c>cfg</c> file on disk.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>
        /// The loaded field control configuration.
        /// </returns>
        /// <exception cref="FileLoadException">When the file doesn't exist or there is an exception during load.</exception>
        private FieldControlConfiguration LoadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileLoadException(
                    "The field control configuration file not found! (" + filePath + ")", filePath);
            }

            // CreationDate comes from the file system and overrides any value stored in the JSON.
            var config = JsonSerializer<FieldControlConfiguration>.CreateFromFile(filePath);

            config.SourceFilePath = filePath;
            config.CreationDate = File.GetCreationTime(filePath);
            this.logger.Log("Field control configuration, \"" + config.Name + 
                            "\", loaded from file.");

            return config;
        }

        /// <summary>
        /// Does the file scan of a directory.
        /// </summary>
        /// <param name="directoryPath">The directory path.</param>
        /// <param name="type">The type.</param>
        private void DoDirectoryScan(string directoryPath, RegistrationTypes type)
        {
            this.logger.Log("Scanning for field configurations in " + directoryPath, Category.Debug);
            // The file pattern is written literally; it must be kept in step with
            // ConfigurationFileExtension by hand.
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*.cfg"))
            {
                try
                {
                    // A single bad file is logged and skipped so that it does not abort the scan
                    // of the remaining files.
                    var config = this.LoadFromFile(file);
                    config.RegistrationType = type;
                    this.AddWithDuplicateCheck(this.fieldControlConfigurations, this.duplicateFieldControlConfigurations, config);
                }
                catch (Exception exception)
                {
                    this.logger.Log($"Reading field platform file {file} threw exception {exception}", Category.Exception);
                }
            }
        }

        /// <summary>
        /// Adds to a list of <c>FieldControlConfiguration</c>s, replacing any duplicates found.
        /// </summary>
        /// <param name="configList">The configuration list.</param>
        /// <param name="duplicatesList">The duplicates list.</param>
        /// <param name="newConfig">The new configuration.</param>
        private void AddWithDuplicateCheck(ICollection<FieldControlConfiguration> configList, IDictionary<FieldControlConfiguration, FieldControlConfiguration> duplicatesList, FieldControlConfiguration newConfig)
        {
            // A duplicate means the same concrete type, an equal MagnetConfiguration and the same
            // registration type; the file scanned later wins.
            var duplicate = configList.FirstOrDefault(cfg => cfg.GetType() == newConfig.GetType() && cfg.MagnetConfiguration.Equals(newConfig.MagnetConfiguration) && cfg.RegistrationType.Equals(newConfig.RegistrationType));
            if (duplicate != null)
            {
                this.logger.Log("Replacing " + GetConfigDescription(duplicate) + " with " + GetConfigDescription(newConfig), Category.Debug);
                configList.Remove(duplicate);
                // Dictionary.Add throws if the dropped configuration is already a key; the scan
                // loop catches that and logs it as a read failure.
                duplicatesList.Add(duplicate, newConfig);
            }
            else
            {
                configList.Add(newConfig);
            }
        }

        private string GetFolderForType(RegistrationTypes type)
        {
            switch (type)
            {
                case RegistrationTypes.SystemRegistration:
                    return this.SystemConfigurationDirectory;
                case RegistrationTypes.SharedRegistration:
                    return this.SharedConfigurationDirectory;
                case RegistrationTypes.UserRegistration:
                    return this.UserConfigurationDirectory;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
