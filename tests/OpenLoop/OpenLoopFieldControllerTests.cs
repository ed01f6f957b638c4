using System;
using System.IO;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.OpenLoop
{
    /// <summary>The open-loop field controller's jobs, run from the host with an LS64X simulator as its supply.</summary>
    public class OpenLoopFieldControllerTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public OpenLoopFieldControllerTests()
        {
            // 0 A → 0 G, 35 A → 5000 G, 70 A → 10000 G; the configuration allows 8000 G.
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "ol.cfg",
                ConfigurationFiles.OpenLoop("OpenLoop", "EM7", "20mm").Replace("\"MaxFieldSetpointInGauss\": 10000.0", "\"MaxFieldSetpointInGauss\": 8000.0"));
            host.Do("add Ls64X mps");
            host.Do("add OLFieldController ol MagnetPowerSupplyReference=mps");
        }

        private OpenLoopFieldControllerDriver Controller => host.Device<OpenLoopFieldControllerDriver>("ol");

        private Ls64XDriver Supply => host.Device<Ls64XDriver>("mps");

        public void Dispose() => host.Dispose();

        [Fact]
        public void Connect_takes_the_one_configuration_and_connects_the_supply_it_finds()
        {
            host.Do("connect ol");

            Assert.True(Controller.CanDoField);
            Assert.True(Supply.Connected);
            Assert.Equal(Field.Gauss(10000), Controller.MaximumFieldSetpoint);

            // Disconnecting the referenced supply also disconnects the controller.
            host.Do("disconnect mps");
            // Losing the supply disconnects the controller.
            Assert.False(Controller.Connected);

            // Another supply chosen before the next connect: only that one disconnects the controller.
            host.Do("add Ls64X mps2");
            ((OpenLoopFieldControllerSettings)Controller.Settings).MagnetPowerSupplyReference = new MCSPlatform.Models.DeviceInfoReference("mps2", Supply.DriverName);
            host.Do("connect ol");
            host.Do("connect mps");
            host.Do("disconnect mps");
            Assert.True(Controller.Connected);
            host.Do("disconnect mps2");
            Assert.False(Controller.Connected);
        }

        [Fact]
        public void A_field_is_turned_into_current_through_the_table_and_read_back_from_the_supply()
        {
            host.Do("connect ol");

            host.Do("call ol GoToField 2500G");

            // 2500 G is halfway between the 0 and 5000 G points, so 2500 / 5000 × 35 A = 17.5 A.
            Assert.Equal(17.5, Supply.OutputCurrent, 6);
            Assert.Equal(Field.Gauss(2500), Controller.Field);
            Assert.Equal(Field.Gauss(2500), Controller.FieldSetPoint);
            Assert.Equal(FieldControlState.OK, Controller.FieldControlState);
        }

        [Fact]
        public void A_field_beyond_the_table_is_clamped_and_keeps_its_sign()
        {
            host.Do("connect ol");

            host.Do("call ol GoToField -1.5T");

            // -1.5 T is -15000 G, beyond the 10000 G end of the table. The current is clamped to
            // -70 A and the field reads back as -10000 G.
            Assert.Equal(-70.0, Supply.OutputCurrent, 6);
            Assert.Equal(Field.Gauss(-10000), Controller.Field);
        }

        [Fact]
        public void A_started_ramp_ends_on_the_supply_and_the_channels_follow()
        {
            host.Do("connect ol");

            host.Do("call ol StartGoToField 0.1T");

            Assert.True(Controller.IsFieldRamping);
            Assert.True(SpinWait.SpinUntil(() => !Controller.IsFieldRamping, 5000));
            // 0.1 T is 1000 G, which maps to 1000 / 5000 × 35 = 7 A.
            Assert.True(SpinWait.SpinUntil(() => host.Do("feed ol") == string.Join(Environment.NewLine,
                "Field = 1000 G", "Field Control State = OK", "Field Setpoint = 1000 G", "Current = 7"), 5000));
            Assert.Equal(MLInfrastructure.Types.DataType.Double, Controller.CurrentDataChanel.DataType);
        }

        [Fact]
        public void A_ramp_rate_in_field_units_becomes_a_current_rate_by_the_table_s_slope()
        {
            host.Do("connect ol");

            // The slope is 35 A per 5000 G, so 500 G/s becomes 3.5 A/s and 1000 G becomes 7 A.
            host.Do("call ol GoToField 1000G 500");

            Assert.Equal(3.5, Supply.CurrentRampRate, 6);
            Assert.Equal(7.0, Supply.OutputCurrent, 6);
            // A rate above the table's largest field is a rate, not a field beyond the table.
            host.Do("call ol GoToField 2000G 12000");
            // 2000 G gives 14 A. The 12000 rate is not clamped to the table.
            Assert.Equal(14.0, Supply.OutputCurrent, 6);
        }

        [Fact]
        public void Field_operations_refuse_without_a_single_matching_configuration()
        {
            // A second EM4 configuration means two files match, so no single configuration is
            // chosen.
            ConfigurationFiles.Write(host.DataFolder, ConfigurationFiles.System, "other.cfg", ConfigurationFiles.OpenLoop("OpenLoop", "EM4", "20mm"));
            // The new file is seen only after a rescan.
            host.Do("call service/IFieldControlConfigurationManager RescanConfigurations");

            host.Do("connect ol");

            Assert.False(Controller.CanDoField);
            Assert.Throws<InvalidOperationException>(() => host.Do("call ol GoToField 0.1T"));

            host.Do("disconnect ol");
            // Selecting EM4 narrows the match to one configuration, so field operations are
            // allowed again.
            host.Do("set ol/settings SelectedPreDefinedMagnet EM4");
            Assert.False(host.Do("get ol/settings DoesNotHaveOneConfiguration") == "True");
            host.Do("connect ol");
            Assert.True(Controller.CanDoField);
        }

        [Fact]
        public void The_settings_need_a_supply_that_is_still_in_the_system()
        {
            var settings = (OpenLoopFieldControllerSettings)Controller.Settings;
            Assert.False(settings.HasErrors);

            settings.MagnetPowerSupplyReference = new MCSPlatform.Models.DeviceInfoReference("gone", "Ls64x");
            host.Do("add ManualField other");

            Assert.Contains("The selected magnet power supply is no longer present in this system configuration.", settings.Errors.Select(e => e.Message));
            settings.MagnetPowerSupplyReference = null;
            Assert.Contains("A magnet power supply must be selected in this system configuration to perform measurements.", settings.Errors.Select(e => e.Message));
        }

        [Fact]
        public void The_pane_shows_field_and_status_and_starts_a_ramp_to_a_typed_setpoint()
        {
            host.Do("connect ol");
            var pane = host.App.Panes.TemplateOf(Controller);

            host.Do("set ol/pane Setpoint 1000G");
            host.Do("call ol/pane StartRampCommand");

            Assert.True(SpinWait.SpinUntil(() => pane.Value == "1000 G" && pane.Status == "OK", 8000));
            Assert.DoesNotContain("monitor pane", host.Output);
            // The typed setpoint is compared with the present field in the same units.
            var view = (OpenLoopFieldControllerMonitorViewModel)host.App.Commands.Target("ol/pane");
            // 0.1 T equals the 1000 G the field already sits at, so starting a ramp is disabled.
            // 1000 T differs, so it is enabled.
            view.Setpoint = Field.Tesla(0.1);
            Assert.False(view.StartRampCommand.CanExecute());
            view.Setpoint = Field.Tesla(1000);
            Assert.True(view.StartRampCommand.CanExecute());
        }

        [Fact]
        public void A_configuration_edited_or_deleted_in_the_utility_is_the_one_used_on_the_next_connect()
        {
            const string Utility = "\"utility/Open Loop Field Calibration\"";
            // Row 1 is the 5000 G point. Raising its current to 40 A and reconnecting makes 5000 G
            // drive 40 A.
            host.Run("connect ol", $"call {Utility} EditCommand", "set dialog CalibrationTableViewModel.1.Current 40", "call dialog SaveCommand", "disconnect ol", "connect ol");

            host.Do("call ol GoToField 5000G");
            Assert.Equal(40.0, Supply.OutputCurrent, 6);

            // Deleting the only matching configuration leaves the controller without one at the
            // next connect.
            host.Run("answer Yes", $"call {Utility} DeleteConfigurationCommand", "disconnect ol", "connect ol");
            Assert.False(Controller.CanDoField);
        }

        [Fact]
        public void A_driver_connected_before_it_has_a_pane_does_not_fail()
        {
            host.Do("devices");
            // The driver is built straight from its factory, so no monitor pane exists for it.
            var driver = (OpenLoopFieldControllerDriver)host.App.Drivers.Find("OLFieldController").Factory(host.App.Device("ol").Settings);

            driver.Connected = true;
            driver.GoToField(Field.Gauss(500));
            driver.Connected = false;

            // 500 G maps to 500 / 5000 × 35 = 3.5 A.
            Assert.Equal(3.5, Supply.OutputCurrent, 6);
        }
    }
}
