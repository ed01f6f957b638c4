using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.Ls64X
{
    /// <summary>The LS64X driver's jobs, run from the host on the LS64X simulator.</summary>
    public class Ls64XDriverTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public Ls64XDriverTests()
        {
            host.Do("add Ls64X mps");
        }

        private Ls64XDriver Mps => host.Device<Ls64XDriver>("mps");

        /// <summary>
        /// This reaches the simulator the driver holds, to script retries and errors the driver
        /// cannot trigger.
        /// </summary>
        private Ls64XSimulator Simulator => Internals.Field<Ls64XSimulator>(Mps, "supply");

        public void Dispose() => host.Dispose();

        [Fact]
        public void Connect_reads_the_model_s_state_and_disconnect_releases_it()
        {
            // Choosing the Ls648 model gives a current limit of 135.
            host.Do("add Ls64X supply Model=Ls648");

            host.Do("connect supply");

            Assert.Equal("135", host.Do("get supply CurrentLimit"));
            Assert.Equal("0", host.Do("get supply OutputCurrent"));
            Assert.Equal("Internal", host.Do("get supply ProgrammingMode"));
            Assert.Equal("False", host.Do("get supply HasInstrumentErrors"));
            Assert.Equal("Simulator", host.Do("get supply InstrumentId"));
            // The simulator is built from the device's settings.
            Assert.Equal("GALLEVEL,MODEL648 simulated", host.Device<Ls64XDriver>("supply").LastIdQueryResponse);

            host.Do("disconnect supply");
            // After disconnect, reads throw instead of returning stale values.
            Assert.Throws<InvalidOperationException>(() => host.Do("get supply OutputCurrent"));
        }

        [Fact]
        public void A_blocking_ramp_returns_at_the_current_and_a_started_one_ends_on_the_timer()
        {
            host.Do("connect mps");

            host.Do("call mps RampToCurrent 5");
            Assert.Equal(5.0, Mps.OutputCurrent);

            host.Do("call mps StartRampToCurrent 10");
            Assert.True(Mps.IsCurrentRamping);
            Assert.True(SpinWait.SpinUntil(() => !Mps.IsCurrentRamping, 5000));
            Assert.Equal(10.0, Mps.OutputCurrent);
        }

        [Fact]
        public void Cancel_ends_a_blocking_ramp()
        {
            host.Do("connect mps");
            // At 1 A/s a 2 A ramp lasts long enough to be seen ramping and then cancelled.
            host.Do("set mps CurrentRampRate 1");
            var ramp = Task.Run(() => Mps.RampToCurrent(2));
            Assert.True(SpinWait.SpinUntil(() => Mps.IsCurrentRamping, 5000));

            host.Do("cancel mps");

            var error = Assert.ThrowsAny<Exception>(() => ramp.Wait(5000));
            Assert.IsAssignableFrom<OperationCanceledException>(error.GetBaseException());
            // The supply goes on to the setpoint, and the ramp status timer sees the ramp end.
            TestHost.WaitFor(() => !Mps.IsCurrentRamping, 10);
            Assert.Equal(2.0, Mps.OutputCurrent);
        }

        [Fact]
        public void The_supply_is_configured_through_the_driver()
        {
            host.Do("connect mps");

            host.Do("set mps CurrentRampRate 2");
            Mps.SetOutputLimits(60, 40);
            Assert.Equal("2", host.Do("get mps CurrentRampRate"));
            Assert.Equal(new[] { 60.0, 40.0 }, Mps.GetOutputLimits());

            // Segment 1 covers 0 to 10 A at 1 A/s.
            host.Do("call mps ConfigureRampSegment 1 10 1");
            host.Do("set mps RampSegmentsEnabled true");
            host.Do("call mps ConfigureOutput false");

            Assert.Equal("True", host.Do("get mps RampSegmentsEnabled"));
            // With segments on, the rate is the segment's for the present current.
            Assert.Equal("1", host.Do("get mps CurrentRampRate"));
        }

        [Fact]
        public void A_ramp_held_while_the_output_is_off_goes_on_from_where_it_stopped()
        {
            host.Do("connect mps");
            host.Do("set mps CurrentRampRate 1");
            host.Do("call mps StartRampToCurrent 10");
            // About 1 A is reached after one second at 1 A/s.
            Thread.Sleep(1000);

            // While the output is off, the ramp is held. Had it gone on for the 3 s, the current
            // would be near 4 A, beyond the 2.5 A bound.
            host.Do("call mps ConfigureOutput false");
            Thread.Sleep(3000);
            host.Do("call mps ConfigureOutput true");

            Assert.InRange(Mps.OutputCurrent, 0, 2.5);
        }

        [Fact]
        public void The_programming_mode_is_retried_until_the_supply_takes_it()
        {
            host.Do("connect mps");
            // The simulator accepts the mode only on the third attempt, and the driver retries
            // that often.
            Simulator.ResetProgrammingModeSetterRequiredAttempts(3);

            host.Do("set mps ProgrammingMode External");

            Assert.Equal(ProgrammingMode.External, Mps.ProgrammingMode);
            // 20 required attempts exceed the driver's retries, so the setter gives up with
            // OperationFailedException.
            Simulator.ResetProgrammingModeSetterRequiredAttempts(20);
            Assert.Throws<OperationFailedException>(() => Mps.ProgrammingMode = ProgrammingMode.Internal);
        }

        [Fact]
        public void Instrument_errors_are_described_and_cleared()
        {
            host.Do("connect mps");

            // The first mask is for hardware errors, the second for operational errors. Several
            // set flags are joined with ", " in the message.
            Simulator.TriggerErrors(0x04, 0x80);

            Assert.Equal("True", host.Do("get mps HasInstrumentErrors"));
            Assert.Equal("Output over current", host.Do("get mps InstrumentErrorMessage"));
            Simulator.TriggerErrors(0, 0x80 | 0x08);
            Assert.Equal("Low line voltage, Remote enable fault detected", host.Do("get mps InstrumentErrorMessage"));

            Mps.ClearError();
            Assert.Equal("False", host.Do("get mps HasInstrumentErrors"));
        }

        [Fact]
        public void The_pane_shows_the_measured_current_and_its_command_starts_a_ramp()
        {
            host.Do("connect mps");
            var pane = host.App.Panes.TemplateOf(Mps);

            host.Do("set mps/pane RampRateParameter 2");
            host.Do("set mps/pane SetpointParameter 4");
            host.Do("call mps/pane StartRampCommand");
            // The setpoint is not shown as if it were the measured current.
            Assert.NotEqual(4.0, Mps.CurrentAmplitudeDataChannel.Value);

            // One refresh updates the channels one after the other: the pane may show 4A before the
            // same refresh has read the limits.
            TestHost.WaitFor(() => pane.Value == "4A" && pane.Status == "Ok" &&
                host.Do("feed mps") == string.Join(Environment.NewLine, "CurrentAmplitude = 4", "CurrentRampRate = 2", "CurrentRampRateLimit = 50"), 8);
        }

        [Fact]
        public void The_finish_operation_sets_the_programming_mode_and_ramps_to_the_finish_current()
        {
            // Each finish action applies only with its Apply flag set. Both the mode and the
            // current are applied here.
            host.Do("set mps/deviceSettings ApplyCurrentAtFinish true");
            host.Do("set mps/deviceSettings CurrentAtFinish 2");
            host.Do("set mps/deviceSettings ApplyProgrammingModeAtFinish true");
            host.Do("set mps/deviceSettings ProgrammingModeAtFinish External");
            host.Do("connect mps");

            host.Do("finish mps");

            Assert.Equal(2.0, Mps.OutputCurrent);
            Assert.Equal(ProgrammingMode.External, Mps.ProgrammingMode);
        }

        [Fact]
        public void The_settings_tab_switches_the_model_and_its_limits_and_edits_segments()
        {
            var settings = (Ls64XSettings)Mps.Settings;

            // Selecting a model replaces the output limits with that model's, 135 A for Ls648.
            host.Do("set mps/settings InstrumentModel Ls648");
            // Segments.0 edits index 0 of RampSegmentCurrentsInAmps.
            host.Do("set mps/settings Segments.0.CurrentAmplitudeInAmps 12");
            host.Do("set mps/settings ToggleSettingsApplyIsChecked true");

            Assert.Equal(Ls64XModel.Ls648, settings.Model);
            Assert.Equal("135", host.Do("get mps/settings OutputCurrentLimitInAmps"));
            Assert.Equal(12.0, settings.RampSegmentCurrentsInAmps[0]);
            Assert.True(settings.GetModelSettings().ApplyOutputLimits);
        }

        [Fact]
        public void Settings_applied_on_connect_reach_the_supply()
        {
            // Values reach the supply on connect only with their Apply flags set.
            host.Do("set mps/settings ApplyOutputLimits true");
            host.Do("set mps/settings OutputCurrentLimitInAmps 40");
            host.Do("set mps/settings ApplyProgrammingMode true");
            host.Do("set mps/settings ProgrammingMode External");

            host.Do("connect mps");

            Assert.Equal("40", host.Do("get mps CurrentLimit"));
            Assert.Equal("External", host.Do("get mps ProgrammingMode"));
        }
    }
}
