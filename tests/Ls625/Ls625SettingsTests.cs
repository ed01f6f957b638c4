using System.Linq;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.Tests.Host;
using PrisaDex.ViewModels;
using Xunit;

namespace PrisaDex.Tests.Ls625
{
    /// <summary>The LS625 settings: the settings tab, the validator and the settings' copies.</summary>
    public class Ls625SettingsTests
    {
        [Fact]
        public void The_settings_tab_edits_the_finish_field_in_the_preferred_units()
        {
            using var host = new TestHost();
            host.Do("add Ls625 coil");
            // With gauss preferred, the tab shows gauss while the settings keep tesla: 500 G is
            // stored as 0.05 T.
            host.App.Preferences.PreferredFieldUnits = FieldUnits.Gauss;

            var tab = (Ls625SettingsViewModel)host.App.Commands.Target("coil/settings");
            host.Do("set coil/settings FieldAtFinish 500G");
            host.Do("set coil/settings ToggleFinishOperationsApplyIsChecked true");

            var settings = (Ls625Settings)host.App.Device("coil").Settings;
            Assert.Equal("Power Supply Settings", tab.Title);
            Assert.Equal(FieldUnits.Gauss, tab.FieldAtFinish.Units);
            Assert.Equal(Field.Tesla(0.05), settings.FieldAtFinish);
            Assert.Equal(FieldUnits.Tesla, settings.FieldAtFinish.Units);
            Assert.True(settings.ApplyGoToFieldAtFinish);
        }

        [Fact]
        public void The_default_settings_are_valid()
        {
            // The defaults must be valid so that each theory case yields exactly its own error.
            Assert.Empty(new Ls625Settings().ValidateModel().Errors);
            Assert.Empty(new Ls625DualSettings().ValidateModel().Errors);
        }

        [Theory]
        [InlineData(nameof(Ls625Settings.PersistentSwitchCurrentInMilliAmps), 5.0, "Persistent switch current must be between 10 and 125 mA")]
        [InlineData(nameof(Ls625Settings.ComplianceVoltageInVolts), 1.5, "Compliance voltage must be less than the maximum compliance voltage")]
        public void The_validator_reports_a_value_out_of_its_range(string property, double value, string message)
        {
            var settings = new Ls625Settings();
            // The property is set by name through reflection. The names come from nameof, so they
            // follow renames.
            typeof(Ls625Settings).GetProperty(property).SetValue(settings, value);

            var errors = settings.ValidateModel().Errors.Select(e => e.ErrorMessage);

            // Exactly one message is expected, which proves the other defaults raise none.
            Assert.Equal(new[] { message }, errors);
            Assert.True(settings.HasErrors);
        }

        [Fact]
        public void Segment_rates_above_the_ramp_limit_fail_only_while_segments_are_enabled()
        {
            var settings = new Ls625Settings();
            // Rate 1.0 at index 2 is above the ramp rate limit. It fails only because segments are
            // enabled by default.
            settings.RampSegmentRatesInAmpsPerSecond[2] = 1.0;

            Assert.Contains(settings.ValidateModel().Errors, e => e.ErrorMessage == "Segment ramp rate must be less than the maximum ramp rate");

            settings.EnableRampSegments = false;
            Assert.Empty(settings.ValidateModel().Errors);
        }

        [Fact]
        public void A_copy_owns_its_segment_arrays()
        {
            var original = new Ls625Settings { PersistentSwitchDelayInSeconds = 20 };

            // The copy must have its own arrays, so writes to them leave the original's defaults
            // of 0.12 and 5.0 unchanged.
            var copy = (Ls625Settings)original.Copy();
            copy.RampSegmentRatesInAmpsPerSecond[0] = 0.01;
            copy.RampSegmentCurrentsInAmps[0] = 1.0;

            Assert.Equal(0.12, original.RampSegmentRatesInAmpsPerSecond[0]);
            Assert.Equal(5.0, original.RampSegmentCurrentsInAmps[0]);
            Assert.Equal(20, copy.PersistentSwitchDelayInSeconds);
            Assert.Equal(original, copy);
        }

        [Fact]
        public void Dual_child_settings_halve_currents_and_rates_and_double_the_field_constant()
        {
            var dual = new Ls625DualSettings();

            var first = dual.GetFirstChildSettings();
            var second = dual.GetSecondChildSettings();

            // Each child takes half the dual's currents and rates: 17.5 A and 0.06 A/s. The child
            // field constant is doubled to 0.40242 T/A, so the field per ampere of each child's
            // current is twice the dual's.
            Assert.Equal(17.5, first.OutputCurrentLimitInAmps);
            Assert.Equal(0.06, first.RampRateInAmpsPerSecond);
            Assert.Equal(0.40242, first.FieldConstantInTeslaPerAmp, 9);
            Assert.Equal(new[] { 2.5, 5.0, 7.5, 10.0, 12.5 }, second.RampSegmentCurrentsInAmps);
            // The children inherit the dual's interface. Their display mode is left undefined.
            Assert.Equal("Simulator", second.CurrentInterface);
            Assert.Equal(PrisaDexDisplayMode.Undefined, first.DisplayMode);
        }
    }
}
