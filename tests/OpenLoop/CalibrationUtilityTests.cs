using System;
using System.IO;
using System.Linq;
using PrisaDex.Tests.Host;
using PrisaDex.Utilities.ViewModels;
using Xunit;

namespace PrisaDex.Tests.OpenLoop
{
    /// <summary>The open-loop calibration utility that the driver installs, and its add/edit dialog.</summary>
    public class CalibrationUtilityTests : IDisposable
    {
        /// <summary>
        /// The quotes keep the space-containing path as one host argument. The view model lookup
        /// strips them.
        /// </summary>
        private const string Utility = "\"utility/Open Loop Field Calibration\"";
        private readonly TestHost host = new TestHost();

        public CalibrationUtilityTests()
        {
            // One system and one user configuration give two entries in the unfiltered list.
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "ol.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM7", "20mm"));
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.User, "ol4.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM4", "5mm"));
            host.Do("add Ls64X mps");
            host.Do("add OLFieldController ol MagnetPowerSupplyReference=mps");
            host.Do("connect ol");
        }

        private OpenLoopFieldCalibrationUtilityViewModel ViewModel => (OpenLoopFieldCalibrationUtilityViewModel)host.App.Commands.Target(Utility.Trim('"'));

        public void Dispose() => host.Dispose();

        [Fact]
        public void The_utility_is_open_only_while_the_driver_is_connected()
        {
            host.Do("disconnect ol");

            // The property is read inside the lambda, so the throw comes from the lookup of a
            // utility that is closed after disconnect.
            Assert.Throws<InvalidOperationException>(() => ViewModel);
        }

        [Fact]
        public void The_utility_lists_and_filters_the_open_loop_configurations()
        {
            Assert.Equal(2, ViewModel.FilteredConfigurations.Count);

            host.Do($"set {Utility} SelectedMagnet EM4");

            // The selected name is built from the configuration's fields, not from the file name
            // "ol4".
            Assert.Equal("OpenLoop_Ls648_EM4_4in_5mm_None", ViewModel.SelectedConfiguration.Name);
            // "<Not Selected>" clears the magnet filter and brings back both configurations.
            host.Do($"set {Utility} SelectedMagnet \"<Not Selected>\"");
            Assert.Equal(2, ViewModel.FilteredConfigurations.Count);
        }

        [Fact]
        public void Edits_in_the_utility_are_saved_to_the_configuration_s_file()
        {
            host.Do($"set {Utility} SelectedMagnet EM4");

            // Each property set is saved straight away, which the reload of "ol4" from the user
            // registration confirms.
            host.Do($"set {Utility} MaxFieldSetpointInGauss 9000");
            host.Do($"set {Utility} MaxRampRateInGaussPerSecond 250");
            host.Do($"set {Utility} Comment \"checked 2026\"");

            var configuration = host.App.Container.Resolve<IFieldControlConfigurationManager>().LoadFromFile("ol4", MCSPlatform.Models.RegistrationTypes.UserRegistration);
            Assert.Equal(9000, configuration.MaxFieldSetpointInGauss);
            Assert.Equal(250, configuration.MaxRampRateInGaussPerSecond);
            Assert.Equal("checked 2026", configuration.Comment);
        }

        [Fact]
        public void Delete_removes_the_configuration_and_its_file_once_confirmed()
        {
            host.Do($"set {Utility} SelectedMagnet EM4");
            var file = ViewModel.SelectedConfiguration.SourceFilePath;

            // Answering No to the confirmation keeps the file.
            host.Run("answer No", $"call {Utility} DeleteConfigurationCommand");
            Assert.True(File.Exists(file));

            host.Run("answer Yes", $"call {Utility} DeleteConfigurationCommand");
            Assert.False(File.Exists(file));
            Assert.Empty(ViewModel.FilteredConfigurations);
        }

        [Fact]
        public void A_new_configuration_is_made_in_the_dialog_and_saved_where_the_platform_reads_it()
        {
            // Run returns the number of commands that failed. After the sort, the row set to 10 A
            // is the one removed, leaving the 0 A and 20 A rows that are asserted below.
            var failures = host.Run(
                $"call {Utility} AddConfigurationCommand",
                "set dialog PowerSupply Ls648",
                "set dialog Magnet EM9",
                "set dialog PoleCap 2in",
                "set dialog AirGap 10mm",
                "set dialog MaxFieldSetpoint 0.5T",
                "set dialog MaxRampRate 100G",
                "set dialog Comment new",
                "call dialog AddRowCommand",
                "call dialog AddRowCommand",
                "set dialog CalibrationTableViewModel.1.Current 20",
                "set dialog CalibrationTableViewModel.1.Field 4000G",
                "call dialog AddRowCommand",
                "set dialog CalibrationTableViewModel.1.Current 10",
                "call dialog SortCommand",
                "set dialog SelectedItem @dialog:CalibrationTableViewModel.1",
                "call dialog RemoveRowCommand",
                "call dialog SaveCommand");

            Assert.Equal(0, failures);
            var file = Path.Combine(host.DataFolder, ConfigurationFiles.User, "OpenLoop_Ls648_EM9_2in_10mm_None.cfg");
            var saved = (OpenLoopControlConfiguration)host.App.Container.Resolve<IFieldControlConfigurationManager>().LoadFromFile(file, MCSPlatform.Models.RegistrationTypes.UserRegistration);
            // The 0.5 T entered in the dialog is saved as 5000 G.
            Assert.Equal(5000, saved.MaxFieldSetpointInGauss);
            Assert.Equal(100, saved.MaxRampRateInGaussPerSecond);
            Assert.Equal(new[] { 0.0, 20.0 }, saved.CalibrationTable.Currents);
            Assert.Equal(new[] { 0.0, 4000.0 }, saved.CalibrationTable.Fields);
            Assert.Equal("OpenLoop_Ls648_EM9_2in_10mm_None", ViewModel.SelectedConfiguration.Name);
        }

        [Fact]
        public void The_dialog_will_not_save_a_duplicate_of_another_configuration()
        {
            host.Run(
                $"call {Utility} AddConfigurationCommand",
                "set dialog PowerSupply Ls648",
                "set dialog Magnet EM4",
                "set dialog PoleCap 4in",
                "set dialog AirGap 5mm",
                "set dialog MaxFieldSetpoint 0.5T",
                "set dialog MaxRampRate 100G",
                "call dialog AddRowCommand",
                "call dialog AddRowCommand",
                "set dialog CalibrationTableViewModel.1.Current 20");

            // Supply, magnet, pole cap and gap match the EM4 configuration, so the dialog marks it
            // a duplicate and cannot save.
            Assert.Equal("False", host.Do("get dialog CanSave"));
            Assert.Equal("True", host.Do("get dialog ModelIsDuplicate"));
        }

        [Fact]
        public void Editing_a_configuration_replaces_its_file()
        {
            host.Do($"set {Utility} SelectedMagnet EM4");
            var old = ViewModel.SelectedConfiguration.SourceFilePath;

            host.Run($"call {Utility} EditCommand", "set dialog Comment edited", "call dialog SaveCommand");

            // Saving an edit writes a new file and deletes the old one.
            Assert.False(File.Exists(old));
            Assert.Equal("edited", ViewModel.SelectedConfiguration.Comment);
            Assert.True(File.Exists(ViewModel.SelectedConfiguration.SourceFilePath));
        }
    }
}
