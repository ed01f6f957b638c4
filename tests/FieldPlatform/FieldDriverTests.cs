using System;
using System.Threading;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.Tests.Host;
using PrisaDex.ViewModels;
using Xunit;

namespace PrisaDex.Tests.FieldPlatform
{
    /// <summary>The manual field and permanent magnet drivers, their panes and settings tabs.</summary>
    public class FieldDriverTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh host, and Dispose
        /// releases it afterwards.
        /// </summary>
        private readonly TestHost host = new TestHost();

        /// <summary>
        /// Both devices are added but left unconnected, so a test can change settings before it
        /// connects.
        /// </summary>
        public FieldDriverTests()
        {
            host.Do("add ManualField manual");
            host.Do("add PermanentMagnet pm");
        }

        private ManualFieldDriver Manual => host.Device<ManualFieldDriver>("manual");

        private PermanentMagnetDriver Magnet => host.Device<PermanentMagnetDriver>("pm");

        public void Dispose() => host.Dispose();

        [Fact]
        public void The_operator_is_told_to_apply_a_manual_field_and_it_is_then_reported()
        {
            host.Do("connect manual");

            host.Do("call manual GoToField 0.5T");

            // The host answers the dialog with OK. The prompt shows the setpoint in mT, so 0.5 T
            // reads as 500mT.
            Assert.Contains("[dialog] Apply a field of 500mT then press OK to continue. -> OK", host.Output);
            Assert.Equal(Field.Tesla(0.5), Manual.Field);
            Assert.Equal(FieldControlState.OK, Manual.FieldControlState);
        }

        [Fact]
        public void A_manual_field_beyond_the_limit_is_clamped_keeping_its_sign_and_units()
        {
            host.Do("connect manual");

            // -30000 G is beyond the 10000 G limit.
            host.Do("call manual GoToField -30000G");

            // The result is the limit with the setpoint's negative sign, still in gauss rather
            // than converted to tesla.
            Assert.Equal(new Field(-10000, FieldUnits.Gauss), Manual.Field);
            Assert.Equal(FieldUnits.Gauss, Manual.Field.Units);
        }

        [Fact]
        public void A_manual_magnet_that_is_not_reversible_refuses_a_negative_field()
        {
            // The setting is changed before connecting.
            host.Do("set manual/settings IsReversible false");
            host.Do("connect manual");

            // The refusal is an ArgumentException, and it leaves the field at its starting 0.
            Assert.Throws<ArgumentException>(() => Manual.GoToField(Field.Tesla(-0.1)));
            Assert.Equal(0.0, Manual.Field.Value);
        }

        [Fact]
        public void A_manual_driver_without_a_monitor_pane_goes_to_a_field_once_connected()
        {
            // The driver comes straight from the factory, so no monitor pane or dialog is attached
            // to it. Setting Connected is enough for GoToField to work.
            var info = host.App.Drivers.Find("ManualField");
            var driver = (ManualFieldDriver)info.Factory(new ManualFieldDriverSettings { Name = "bare" });

            driver.Connected = true;
            driver.GoToField(Field.Tesla(0.1));

            Assert.Equal(Field.Tesla(0.1), driver.Field);
        }

        [Fact]
        public void The_manual_pane_starts_a_ramp_and_shows_the_field()
        {
            host.Do("connect manual");

            host.Do("set manual/pane Setpoint 0.25T");
            host.Do("call manual/pane StartRampCommand");

            var pane = host.App.Panes.TemplateOf(Manual);
            // The pane may update after the call returns, so it is polled for up to 5 s. 0.25 T is
            // shown as 250mT.
            Assert.True(SpinWait.SpinUntil(() => pane.Value == "250mT" && pane.Status == "OK", 5000));
        }

        [Fact]
        public void The_manual_settings_tab_edits_the_limit_in_display_units()
        {
            var tab = (ManualFieldDriverSettingsViewModel)host.App.Commands.Target("manual/settings");

            host.Do("set manual/settings MaxField 5000G");

            // The tab takes 5000 G, and the settings store it as 0.5 tesla.
            Assert.Equal(0.5, ((ManualFieldDriverSettings)Manual.Settings).MaxFieldInTesla);
            // A zero limit is accepted by the setter and reported through HasErrors instead of
            // throwing.
            host.Do("set manual/settings MaxField 0T");
            Assert.True(Manual.Settings.HasErrors);
            Assert.Equal("Manual Field Settings", tab.Title);
        }

        [Fact]
        public void The_permanent_magnet_goes_normal_reversed_and_zero_with_a_prompt_for_each()
        {
            host.Do("connect pm");

            // Only the setpoint's sign matters: 0.2 T places the magnet at its nominal +1 T.
            host.Do("call pm GoToField 0.2T");
            Assert.Equal(Field.Tesla(1), Magnet.Field);
            host.Do("call pm GoToField -0.2T");
            Assert.Equal(Field.Tesla(-1), Magnet.Field);
            // A zero setpoint gives 0 T and a prompt of its own.
            host.Do("call pm GoToField 0T");
            Assert.Equal(Field.Tesla(0), Magnet.Field);

            Assert.Contains("Apply a permanent magnet with field of 1T", host.Output);
            Assert.Contains("Apply a permanent magnet with field of -1T", host.Output);
            Assert.Contains("Apply a permanent magnet with field of 0T", host.Output);
        }

        [Fact]
        public void A_repeated_polarity_does_not_prompt_again()
        {
            host.Do("connect pm");
            host.Do("call pm GoToField 0.2T");
            // Split gives one more piece than there are prompts. Only the before and after counts
            // are compared, so that offset cancels out.
            var prompts = host.Output.Split("Apply a permanent magnet").Length;

            host.Do("call pm GoToField 0.8T");

            Assert.Equal(prompts, host.Output.Split("Apply a permanent magnet").Length);
        }

        [Fact]
        public void A_magnet_that_is_not_reversible_is_placed_normally_for_a_negative_setpoint()
        {
            host.Do("set pm/settings IsReversible false");
            host.Do("connect pm");

            host.Do("call pm GoToField -0.2T");

            // When the magnet is not reversible, a negative setpoint places it normally at +1 T
            // and the pane hides its reverse option.
            Assert.Equal(Field.Tesla(1), Magnet.Field);
            Assert.Equal("Collapsed", host.Do("get pm/pane ReverseVisibility"));
        }

        [Fact]
        public void The_permanent_magnet_pane_moves_the_magnet_and_the_settings_tab_sets_its_field()
        {
            // The nominal field is set before connecting. Reversing the magnet then gives -5000 G.
            host.Do("set pm/settings NominalField 5000G");
            host.Do("connect pm");

            host.Do("set pm/pane FieldState Reversed");

            Assert.Equal(new Field(-5000, FieldUnits.Gauss), Magnet.Field.ConvertTo(FieldUnits.Gauss));
            var pane = host.App.Panes.TemplateOf(Magnet);
            // The pane is polled because it may update after the state change.
            Assert.True(SpinWait.SpinUntil(() => pane.Value == "500mT", 5000));
        }
    }
}
