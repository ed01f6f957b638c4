/*
 * Tests the field platform configuration utility opened by the F71 driver, its linearization
 * sweep, and the driver's settings tab and pane, all through a test host. The utility is reached
 * in host commands by its quoted path and as a view model through Editor. MakeConfiguration
 * connects the meter and fills in the parts that build a configuration name and its limits; the
 * first two facts build on it. Saves go to the host's data folder, so facts check the files on
 * disk. A later device then loads a saved configuration by selecting its parts.
 */
using System;
using System.IO;
using System.Linq;
using MCSPlatformCommon.Settings;
using PrisaDex.Linearization;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.F71
{
    /// <summary>The field platform configuration utility that the F71 driver installs, its linearization, the settings tab and the pane.</summary>
    public class F71UtilityAndSettingsTests : IDisposable
    {
        /// <summary>
        /// Quoted because the path contains a space, so the host reads it as one argument. Editor
        /// trims the quotes before looking up the target.
        /// </summary>
        private const string Utility = "\"utility/Field Platform Configuration\"";
        /// <summary>
        /// The name MakeConfiguration produces: the fixed prefix, then power supply, magnet, pole
        /// cap, air gap and optimization, in the order they are set.
        /// </summary>
        private const string Name = "F71_ClosedLoop_F71_LS648_EM7_4in_20mm_Std";
        private readonly TestHost host = new TestHost();

        public F71UtilityAndSettingsTests()
        {
            // Every fact starts with an unconnected F71 named f71 and connects it itself.
            host.Do("add F71Teslameter f71");
        }

        public void Dispose() => host.Dispose();

        private F71FieldPlatformConfigurationEditorViewModel Editor =>
            (F71FieldPlatformConfigurationEditorViewModel)host.App.Commands.Target(Utility.Trim('"'));

        /// <summary>
        /// The file a user save writes: Name plus ".cfg" under User/PlatformConfigurations/Field in
        /// the host's data folder.
        /// </summary>
        private string UserFile => Path.Combine(host.DataFolder, "User", "PlatformConfigurations", "Field", Name + ".cfg");

        private void MakeConfiguration()
        {
            host.Do("connect f71");
            // The five parts complete the name, and the maximum setpoint and rate clear the errors
            // for required entries.
            foreach (var (member, value) in new[] { ("PowerSupply", "LS648"), ("Magnet", "EM7"), ("PoleCap", "4in"), ("AirGap", "20mm"), ("Optimization", "Std"), ("MaximumFieldSetPoint", "1T"), ("MaximumRampRateInUnitsPerSecond", "0.1T") })
            {
                host.Do($"set {Utility} {member} {value}");
            }
        }

        [Fact]
        public void A_configuration_is_validated_saved_reverted_copied_deleted_and_carried_by_export_and_import()
        {
            host.Do("connect f71");
            // Before any part is chosen, the name is only the prefix and the missing maximum
            // setpoint is reported.
            Assert.Equal("F71_ClosedLoop_F71_", Editor.SelectedConfiguration.Name);
            Assert.Contains(Editor.WorkingModel.Errors, e => e.Message == "Max field setpoint is required");
            MakeConfiguration();
            Assert.False(Editor.WorkingModel.HasErrors);
            // A rate and settle time read from a file give way to entries equal to the editor's defaults.
            host.Do($"set {Utility} WorkingModel.RampRateInVoltsPerSecond 20");
            host.Do($"set {Utility} WorkingModel.SettleTimeInSeconds 10");
            // The editor entries 3 and 60 replace the 20 and 10 set on the working model, even
            // though they equal the defaults.
            host.Do($"set {Utility} RampRateInVoltsPerSec 3");
            host.Do($"set {Utility} SettleTimeInSeconds 60");
            Assert.Equal(3, Editor.WorkingModel.RampRateInVoltsPerSecond);
            Assert.Equal(60, Editor.WorkingModel.SettleTimeInSeconds);

            host.Do($"call {Utility} SaveCommand");
            Assert.True(File.Exists(UserFile));
            host.Do($"set {Utility} Comment \"first try\"");
            // Cancelling asks for confirmation. Answering Yes drops the unsaved comment and clears
            // the dirty flag.
            host.Run("answer Yes", $"call {Utility} CancelModificationsCommand");
            Assert.False(Editor.IsDirty);
            Assert.Equal(string.Empty, Editor.Comment);

            // The copy is confirmed with OK, and the editor then selects the shared copy.
            host.Run("answer OK", $"call {Utility} CopyToSharedCommand");
            Assert.Equal(RegistrationTypes.SharedRegistration, Editor.SelectedConfiguration.RegistrationType);
            var export = Path.Combine(host.DataFolder, "export.cfg");
            host.Run($"file {export}", $"call {Utility} ExportCommand");
            // A new configuration has only the prefix as its name. Deleting it leaves two entries,
            // with the first one selected.
            host.Do($"call {Utility} CreateNewConfigurationToUserCommand");
            Assert.Equal("F71_ClosedLoop_F71_", Editor.SelectedConfiguration.Name);
            host.Run("answer OK", $"call {Utility} DeleteCommand");
            Assert.Equal(2, Editor.FilteredCollection.Count);
            Assert.Same(Editor.FilteredCollection.First(), Editor.SelectedConfiguration);

            // The user file is deleted so that the import must recreate it; the imported copy is
            // registered as a user one.
            File.Delete(UserFile);
            host.Run($"file {export}", $"call {Utility} ImportCommand");
            Assert.True(File.Exists(UserFile));
            Assert.Equal(RegistrationTypes.UserRegistration, Editor.SelectedConfiguration.RegistrationType);
        }

        [Fact]
        public void The_linearization_sweep_is_saved_with_the_configuration_and_loaded_into_the_meter_on_connect()
        {
            MakeConfiguration();
            // A short settle time and a fast voltage rate keep the sweep short.
            host.Do($"set {Utility} SettleTimeInSeconds 0.3");
            host.Do($"set {Utility} RampRateInVoltsPerSec 20");
            // A meter that stops answering ends the sweep in error and frees the utility for the next one.
            var replies = ((SimulatorSettings)host.Device<F71TeslameterDriver>("f71").Settings.Interfaces[0]).SimulatedCommands;
            var slewRate = replies["SOURce:FIELd:SLEW?"];
            // Without the slew rate reply the sweep fails. The fact waits for it to leave Running,
            // then restores the reply so the next sweep can run.
            replies.Remove("SOURce:FIELd:SLEW?");
            host.Do($"call {Utility} StartLinearizationCommand");
            TestHost.WaitFor(() => Editor.State != LinearizationUtilityState.Running);
            Assert.Equal(LinearizationUtilityState.Error, Editor.State);
            replies["SOURce:FIELd:SLEW?"] = slewRate;

            host.Do($"call {Utility} StartLinearizationCommand");

            TestHost.WaitFor(() => Editor.State == LinearizationUtilityState.Complete, 60);
            Assert.Equal(LinearizationUtilityState.Complete, Editor.State);
            // The raw sweep keeps 42 readings, twice the 21 points of the curve.
            Assert.Equal(42, Editor.WorkingModel.RawLinearization.Length);
            var curve = Editor.WorkingModel.Linearization;
            Assert.Equal(21, curve.Length);
            // The simulator's open loop gives 0.75 T a volt, kept in oersted.
            Assert.InRange(curve.First().FieldInOersted, -75100, -74900);
            Assert.Equal(-10, curve.First().VoltageInVolts);
            Assert.Equal(0, curve.First().Curvature);
            // After the sweep, the meter is back in closed loop.
            Assert.Equal("ClosedLoop", host.Do("get f71 FieldMode"));
            host.Do($"call {Utility} SaveCommand");
            host.Do("disconnect f71");

            // This meter picks the saved configuration by its parts rather than as a custom one.
            // Connecting it loads the linearization, the 1 T limit and the 0.1 T rate set by
            // MakeConfiguration.
            host.Do("add F71Teslameter f71b IsCustomConfiguration=false SelectedPreDefinedPowerSupply=LS648 SelectedPreDefinedMagnet=EM7 SelectedPreDefinedPoleCap=4in SelectedPreDefinedAirGap=20mm SelectedPreDefinedOptimization=Std");
            host.Do("connect f71b");
            Assert.Equal("True", host.Do("get f71b/as/IF71TeslameterDriver LinearizationEnabled"));
            Assert.Equal("1 T", host.Do("get f71b MaximumFieldSetpoint"));
            Assert.Equal("0.1", host.Do("get f71b CurrentRampRate"));
        }

        [Fact]
        public void The_settings_tab_edits_the_settings_in_preferred_units_and_the_validator_guards_them()
        {
            // The band is entered in tesla, the preferred units, and stored in gauss: 0.00002 T is
            // 0.2 G, the fourth entry.
            host.Do("set f71/settings FieldSettleCriteriaViewModel.Range3SettleBand 0.00002");
            Assert.Equal("[1, 0.5, 0.2, 0.2]", host.Do("get f71/deviceSettings FieldSettleCriteria.FieldSettleBandsInGauss"));

            host.Do("set f71/settings ApplyCustomMaxFieldSetpoint true");
            host.Do("set f71/settings CustomMaxFieldSetpoint 0.5T");
            host.Do("set f71/settings ApplyFieldAtFinish true");
            host.Do("set f71/settings FieldAtFinish 0.8T");
            // 0.8 T exceeds the custom maximum of 0.5 T, so the validator reports it; 0.4 T clears
            // the error.
            Assert.Equal("[Field at finish cannot be greater than specified max field.]", host.Do("get f71/deviceSettings Errors"));
            host.Do("set f71/settings FieldAtFinish 0.4T");

            host.Do("set f71/settings ApplyQualifierThreshold true");
            host.Do("set f71/settings SelectedQualifierThresholdMode AbsoluteBetween");
            host.Do("set f71/settings QualifierLowerThresholdField -0.1T");
            // In AbsoluteBetween mode the lower threshold must not be negative. Setting 0.1 T
            // leaves the settings with no errors.
            Assert.Contains("must be zero or positive", host.Do("get f71/deviceSettings Errors"));
            host.Do("set f71/settings QualifierLowerThresholdField 0.1T");
            Assert.Equal("False", host.Do("get f71/deviceSettings HasErrors"));

            host.Do("set f71/settings MeasurementRange 0.3T");
            host.Do("set service/IUserPreferences PreferredFieldUnits Gauss");
            // With the preference now gauss, the tab shows 0.3 T as 3000 G, while the device
            // settings still hold tesla.
            Assert.Equal("3000 G", host.Do("get f71/settings MeasurementRange"));
            Assert.Equal("0.3 T", host.Do("get f71/deviceSettings MeasurementRange"));
            // The scale factor, stored per device unit, is converted from the old device units.
            host.Do("set f71/settings AnalogOutputScaleFactor 0.0005");
            host.Do("set f71/settings SelectedFieldUnits Gauss");
            // The factor entered before the change of device units reads back unchanged after it.
            Assert.Equal("0.0005", host.Do("get f71/deviceSettings AnalogOutputScaleFactor"));
        }

        [Fact]
        public void The_pane_applies_the_entered_setpoint_and_switches_field_control()
        {
            host.Do("connect f71");

            host.Do("set f71/pane SetpointParameterUserEntry 0.05T");
            host.Do("call f71/pane ApplySetpointCommand");

            // The setpoint is applied in the background, so the formatted value is polled until it
            // shows 0.05 T as 50mT.
            TestHost.WaitFor(() => host.Do("get f71/pane FormattedSetPoint") == "50mT");
            Assert.Equal("50mT", host.Do("get f71/pane FormattedSetPoint"));
            // An entry in gauss is compared with the limit in its own units.
            host.Run("set f71/pane SetpointParameterUserEntry 5000G", "answer No", "call f71/pane ApplySetpointCommand");
            Assert.DoesNotContain("outside the bounds", host.Output);
            TestHost.WaitFor(() => host.Do("get f71/pane FormattedSetPoint") == "500mT");
            host.Do("call f71/pane SetMaxCommand");
            // SetMax fills the entry with the 1 T maximum.
            Assert.Equal("1 T", host.Do("get f71/pane SetpointParameterUserEntry"));
            // Clearing FieldControlEnabled puts the meter's field mode to Disabled.
            host.Do("set f71/pane FieldControlEnabled false");
            Assert.Equal("Disabled", host.Do("get f71 FieldMode"));
        }
    }
}
