/*
 * Tests the field control configuration manager and its files. The facts cover the rescan that
 * finds duplicates and backs one up, choosing a configuration from a device's settings, and
 * import, save, load, export and delete through host services. They also cover the editor's delete
 * and revert, and skipping an unreadable file. Each fact makes its own host and writes files into
 * its data folder with ConfigurationFiles before adding a device or rescanning. Manager resolves
 * the manager from the app's container on each call.
 */
using System.IO;
using System.Linq;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.FieldPlatform
{
    /// <summary>The field control configurations: rescan on start, duplicates, choice, files.</summary>
    public class ConfigurationTests
    {
        private static IFieldControlConfigurationManager Manager(TestHost host) =>
            host.App.Container.Resolve<IFieldControlConfigurationManager>();

        [Fact]
        public void On_start_the_rescan_finds_duplicates_and_backs_up_the_file_not_kept()
        {
            // using var disposes the host when the fact ends, since this class keeps no shared
            // host.
            using var host = new TestHost();
            // The manual field driver's teslameter "N/A" puts a path separator in the name.
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "a.cfg", ConfigurationFiles.OpenLoop("N/A", "EM7", "20mm"));
            // Two user files with the same content, plus a system copy, form one set of
            // duplicates.
            var first = ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.User, "b.cfg", ConfigurationFiles.OpenLoop("N/A", "EM7", "20mm"));
            var second = ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.User, "c.cfg", ConfigurationFiles.OpenLoop("N/A", "EM7", "20mm"));

            // After the manual field device is added, the output must show the duplicates dialog.
            host.Run("add ManualField manual", "devices");

            Assert.Contains("[dialog None] Duplicate Field Configurations", host.Output);
            // Exactly one of the two user files stays in place.
            Assert.Single(new[] { first, second }, File.Exists);
            // The file not kept is in the backup folder under its own name.
            Assert.Single(new[] { first, second }, f => File.Exists(Path.Combine(host.DataFolder, ConfigurationFiles.User, "DuplicateBackups", Path.GetFileName(f))));
            // The system copy and the kept user copy, each listed once.
            Assert.Equal(2, Manager(host).FieldControlConfigurations.Count);
        }

        [Fact]
        public void Cancelling_the_duplicates_dialog_keeps_both_files()
        {
            using var host = new TestHost();
            var first = ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.User, "b.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM7", "20mm"));
            var second = ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.User, "c.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM7", "20mm"));

            // Answering Cancel to the dialog keeps both duplicate files.
            host.Run("answer Cancel", "add ManualField manual");

            Assert.True(File.Exists(first) && File.Exists(second));
        }

        [Fact]
        public void A_device_s_settings_choose_the_one_configuration_that_matches()
        {
            using var host = new TestHost();
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "a.cfg", ConfigurationFiles.OpenLoop("PermanentMagnet", "NdFeB", "10mm"));
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "b.cfg", ConfigurationFiles.OpenLoop("PermanentMagnet", "NdFeB", "20mm"));
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.User, "c.cfg", ConfigurationFiles.OpenLoop("PermanentMagnet", "NdFeB", "20mm"));
            // Three PermanentMagnet files, two of them at 20 mm, and one OpenLoop file at 10 mm.
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "d.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "NdFeB", "10mm"));
            host.Do("add PermanentMagnet pm");
            var settings = (FieldControllerSettings)host.App.Device("pm").Settings;

            host.Do("set pm/deviceSettings IsCustomConfiguration false");
            // With custom configuration off and no air gap chosen, two predefined configurations
            // match but none is selected.
            Assert.Equal(2, settings.MatchingPreDefinedFieldControlConfigurations.Count);
            Assert.Null(settings.GetSelectedFieldControlConfiguration());

            host.Do("set pm/deviceSettings SelectedPreDefinedAirGap 20mm");
            var chosen = settings.GetSelectedFieldControlConfiguration();
            // The user's copy wins over the pre-installed one.
            Assert.Equal(RegistrationTypes.UserRegistration, chosen.RegistrationType);

            host.Do("set pm/deviceSettings SelectedPreDefinedAirGap 10mm");
            Assert.Equal("10mm", settings.GetSelectedFieldControlConfiguration().MagnetConfiguration.AirGap);
            // The device's own maximum is used if set, otherwise the configuration's: 10000 G
            // here, which is 1 T.
            Assert.Equal(10000.0, settings.MaxFieldSetpointInGauss ?? settings.GetSelectedFieldControlConfiguration().MaxFieldSetpointInGauss);
        }

        [Fact]
        public void A_configuration_is_imported_saved_loaded_exported_and_deleted()
        {
            using var host = new TestHost();
            var import = ConfigurationFiles.Write(host.DataFolder, "import", "x.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM4", "5mm"));
            var export = Path.Combine(host.DataFolder, "export.cfg");
            const string Service = "service/IFieldControllerConfigurationDialogService";
            const string Manager_ = "service/IFieldControlConfigurationManager";

            // Run executes the lines in order and returns how many failed. "file" supplies the
            // next file dialog's path, and @last passes on the previous result.
            var failures = host.Run(
                $"file {import}",
                $"call {Service} ImportDialog null",
                $"call {Manager_} SaveToFile @last:Name SharedRegistration @last",
                $"call {Manager_} LoadFromFile OpenLoop_Ls648_EM4_4in_5mm_None SharedRegistration",
                $"file {export}",
                $"call {Service} ExportDialog null @last",
                $"call {Manager_} LoadFromFile OpenLoop_Ls648_EM4_4in_5mm_None SharedRegistration",
                $"file {export}",
                $"call {Service} ExportDialog null @last");

            // No line counts as failed, even though the second export is refused; the refusal
            // shows only in the output.
            Assert.Equal(0, failures);
            var saved = Path.Combine(host.DataFolder, ConfigurationFiles.Shared, "OpenLoop_Ls648_EM4_4in_5mm_None.cfg");
            Assert.True(File.Exists(saved));
            // The export writes the configuration's concrete type name into its JSON.
            Assert.Contains("\"$type\": \"PrisaDex.OpenLoopControlConfiguration, FieldPlatformModule\"", File.ReadAllText(export));
            // The second export finds the file there and refuses to overwrite it.
            Assert.Contains("Unable to export field configuration to", host.Output);

            host.Do($"call {Manager_} DeleteFile OpenLoop_Ls648_EM4_4in_5mm_None SharedRegistration");
            Assert.False(File.Exists(saved));
        }

        [Fact]
        public void The_editor_moves_off_a_deleted_configuration_and_reverts_a_changed_teslameter()
        {
            using var host = new TestHost();
            var editor = host.App.Container.Resolve<FieldPlatformConfigurationEditorViewModel>();
            editor.OnNavigatedTo(null);
            editor.CreateNewConfigurationToSharedCommand.Execute(null);
            Assert.Equal(RegistrationTypes.SharedRegistration, editor.SelectedConfiguration.RegistrationType);

            editor.DeleteCommand.Execute(null);
            // After the delete, the one remaining configuration is selected.
            Assert.Same(editor.FilteredCollection.Single(), editor.SelectedConfiguration);

            var teslameter = editor.Teslameter;
            editor.Teslameter = "F71";
            // The Yes answer is queued before the cancel command so that its confirmation is
            // accepted.
            host.Do("answer Yes");
            editor.CancelModificationsCommand.Execute(null);
            Assert.Equal(teslameter, editor.Teslameter);
            Assert.False(editor.IsDirty);
        }

        [Fact]
        public void An_unreadable_file_is_skipped_by_the_rescan()
        {
            using var host = new TestHost();
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "bad.cfg", "{ not json");
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "good.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM7", "20mm"));

            // Wait blocks on the rescan task so that the checks see its result.
            Manager(host).RescanConfigurations().Wait();

            // Only the good file is listed, and the bad one leaves a message in the output.
            Assert.Single(Manager(host).FieldControlConfigurations);
            Assert.Contains("Reading field platform file", host.Output);
        }
    }
}
