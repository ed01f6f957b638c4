/*
 * Tests the LS737 driver through a text-command test host, where each test adds the device as vsm,
 * drives it with set, get, call, connect and answer commands, and checks the replies and the host
 * output. The device must be connected before the pane can ramp, and after disconnecting, the ramp
 * command throws. The settings are also checked for validation errors and for how copying and
 * equality behave.
 */
using System;
using PrisaDex.Tests.Host;
using PrisaDex.Zalsalix;
using Xunit;

namespace PrisaDex.Tests.Ls737
{
    /// <summary>The LS737 monitor pane and the settings.</summary>
    public class Ls737PaneAndSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own host, which
        /// Dispose releases.
        /// </summary>
        private readonly TestHost host = new TestHost();

        public Ls737PaneAndSettingsTests()
        {
            host.Do("add Zalsalix vsm");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void The_pane_ramps_to_the_entry_shows_the_state_and_asks_before_clamping_to_the_limit()
        {
            Assert.Equal("Not connected", host.Do("get vsm/template Status"));
            host.Do("connect vsm");

            host.Do("set vsm/pane SetpointParameterUserEntry 0.02T");
            host.Do("call vsm/pane StartRampCommand");
            // Polls until both conditions hold; the 0.02T entry reads back as 20mT.
            TestHost.WaitFor(() => host.Do("get vsm/template Status") == "OK" && host.Do("get vsm/pane CurrentSetpoint") == "20mT");
            TestHost.WaitFor(() => host.Do("get vsm/template Value").StartsWith("0.02"));

            // The No answer runs in the same batch as the call, so the prompt for 5 T, which is
            // outside [-1, 1], is declined and the setpoint stays at 0.02 T.
            host.Run("set vsm/pane SetpointParameterUserEntry 5T", "answer No", "call vsm/pane StartRampCommand");
            Assert.Contains("outside the bounds of [-1, 1]", host.Output);
            Assert.Equal("0.02 T", host.Do("get vsm FieldSetPoint"));
            // Answering Yes clamps the setpoint to the upper bound of 1 T.
            host.Run("answer Yes", "call vsm/pane StartRampCommand");
            TestHost.WaitFor(() => host.Do("get vsm FieldSetPoint") == "1 T");
            // An entry in gauss is compared with the limit in gauss.
            host.Run("set vsm/pane SetpointParameterUserEntry 5000G", "answer No", "call vsm/pane StartRampCommand");
            // 5000 G is 0.5 T, which is inside the limit, so there is no bounds message, and the
            // ramp reaches 0.5 T even though No was queued.
            Assert.DoesNotContain("5000 G is outside the bounds", host.Output);
            TestHost.WaitFor(() => host.Do("get vsm FieldSetPoint") == "0.5 T");

            host.Do("disconnect vsm");
            // Once disconnected, the value shows "--" and ramping is refused.
            Assert.Equal("--", host.Do("get vsm/template Value"));
            Assert.Throws<InvalidOperationException>(() => host.Do("call vsm/pane StartRampCommand"));
        }

        [Fact]
        public void The_pane_shows_a_trip_dialog_and_the_fault_when_the_controller_faults()
        {
            // Setting both timers to one second makes the simulated supply hold max current and
            // flag it quickly, which raises the dialog and the Fault status.
            host.Do("set vsm/deviceSettings SimulatorModeParams.SecondsToMaxCurrent 1");
            host.Do("set vsm/deviceSettings SecondsToFlagMpsMaxCurrent 1");
            host.Do("connect vsm");

            TestHost.WaitFor(() => host.Output.Contains("[dialog Exclamation] Error in Zalsalix.: Magnet power supply current held"));
            TestHost.WaitFor(() => host.Do("get vsm/template Status") == "Fault");
        }

        [Fact]
        public void Settings_are_valid_once_named_and_the_custom_limit_needs_a_value()
        {
            Assert.Equal("False", host.Do("get vsm/deviceSettings HasErrors"));

            // Enabling the custom limit with a null value gives exactly one error, and setting
            // 5000 clears it.
            host.Do("set vsm/deviceSettings ApplyCustomMaxFieldSetpointInGauss true");
            host.Do("set vsm/deviceSettings CustomMaxFieldSetpointInGauss null");
            Assert.Equal("[Max setpoint cannot be empty]", host.Do("get vsm/deviceSettings Errors"));

            host.Do("set vsm/deviceSettings CustomMaxFieldSetpointInGauss 5000");
            Assert.Equal("False", host.Do("get vsm/deviceSettings HasErrors"));
        }

        [Fact]
        public void A_copy_of_the_settings_keeps_throwing_on_packet_failures_and_equality_compares_it()
        {
            host.Do("set vsm/deviceSettings ThrowOnPacketCommunicationFailure true");
            var settings = host.Device<Ls737Driver>("vsm").Settings;

            // Copy returns the base settings type, hence the cast, and equality must take
            // ThrowOnPacketCommunicationFailure into account.
            var copy = (Ls737Settings)settings.Copy();

            Assert.True(copy.ThrowOnPacketCommunicationFailure);
            Assert.Equal(settings, copy);
            copy.ThrowOnPacketCommunicationFailure = false;
            Assert.NotEqual(settings, copy);

            // A choice of a predefined configuration is copied, and a change of it is seen.
            ((Ls737Settings)settings).IsCustomConfiguration = false;
            // Copies again after the change, so that equality is checked on IsCustomConfiguration
            // by itself.
            copy = (Ls737Settings)settings.Copy();
            Assert.Equal(settings, copy);
            copy.IsCustomConfiguration = true;
            Assert.NotEqual(settings, copy);
        }
    }
}
