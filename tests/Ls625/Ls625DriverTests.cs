using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.Ls625
{
    /// <summary>The single LS625 driver's jobs, run from the host on the LS625 simulator.</summary>
    public class Ls625DriverTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public Ls625DriverTests()
        {
            // The simulator interface needs no instrument. With segments off, every ramp uses the
            // single ramp rate.
            host.Do("add Ls625 coil CurrentInterface=Simulator EnableRampSegments=false");
        }

        private Ls625Driver Coil => host.Device<Ls625Driver>("coil");

        public void Dispose() => host.Dispose();

        [Fact]
        public void Connect_applies_the_settings_and_disconnect_turns_the_state_off()
        {
            host.Do("connect coil");

            Assert.Equal("0 T", host.Do("get coil Field"));
            Assert.Equal("OK", host.Do("get coil FieldControlState"));
            Assert.Equal("False", host.Do("get coil HasFieldControlError"));
            // Initialize ran while connecting: the supply holds the settings' limits.
            Assert.Equal("[35, 1.2, 0.12]", host.Do("get coil GetOutputLimits"));

            host.Do("disconnect coil");

            Assert.Equal(FieldControlState.Off, Coil.FieldControlState);
            // After disconnect, Field throws instead of returning the last value.
            Assert.Throws<InvalidOperationException>(() => Coil.Field);
        }

        [Fact]
        public void A_real_interface_cannot_connect_without_an_instrument()
        {
            // Without CurrentInterface=Simulator the device tries a real instrument. The failed
            // connect must leave it disconnected.
            host.Do("add Ls625 wired");

            Assert.Throws<InstrumentCommunicationException>(() => host.Do("connect wired"));
            Assert.False(host.App.Device("wired").Connected);
        }

        [Fact]
        public void GoToField_blocks_until_the_field_is_reached()
        {
            host.Do("connect coil");

            host.Do("call coil GoToField 0.3T");

            // The simulated ramp ends near the setpoint, so the field is compared to 3 places.
            Assert.Equal(0.3, Coil.Field.Value.Value, 3);
            Assert.False(Coil.IsFieldRamping);
            Assert.Equal(FieldControlState.OK, Coil.FieldControlState);
        }

        [Fact]
        public void StartGoToField_returns_at_once_and_the_poll_timer_ends_the_ramp()
        {
            host.Do("connect coil");

            host.Do("call coil StartGoToField 0.2T");

            // StartGoToField returns with the state already Ramping. The poll timer, not the
            // caller, ends the ramp.
            Assert.Equal(FieldControlState.Ramping, Coil.FieldControlState);
            Assert.True(SpinWait.SpinUntil(() => !Coil.IsFieldRamping, 10000));
            Assert.Equal(0.2, Coil.Field.Value.Value, 3);
        }

        [Fact]
        public void Cancel_ends_a_blocking_ramp()
        {
            host.Do("connect coil");
            // The blocking ramp runs on another task so this thread can cancel it.
            var ramp = Task.Run(() => Coil.GoToField(Field.Tesla(1)));
            Assert.True(SpinWait.SpinUntil(() => Coil.IsFieldRamping, 5000));

            host.Do("cancel coil");

            // Task.Wait wraps the cancellation in an AggregateException, and GetBaseException
            // unwraps it.
            var error = Assert.ThrowsAny<Exception>(() => ramp.Wait(5000));
            Assert.IsAssignableFrom<OperationCanceledException>(error.GetBaseException());
            // The supply goes on to the setpoint, and the ramp status timer sees the ramp end.
            TestHost.WaitFor(() => Coil.FieldControlState == FieldControlState.OK, 10);
            Assert.Equal(1.0, Coil.Field.Value.Value, 3);
        }

        [Fact]
        public void Past_the_last_ramp_segment_the_simulator_ramps_at_the_rate_limit()
        {
            // The 0.2 T ramp runs past the last 0.5 A segment, where the rate limit applies.
            host.Do("add Ls625 segmented CurrentInterface=Simulator RampSegmentCurrentsInAmps=0.1,0.2,0.3,0.4,0.5");
            host.Do("connect segmented");

            host.Do("call segmented GoToField 0.2T");

            Assert.Equal(0.2, host.Device<Ls625Driver>("segmented").Field.Value.Value, 3);
        }

        [Fact]
        public void The_supply_is_configured_through_the_driver()
        {
            host.Do("connect coil");

            host.Do("call coil SetOutputLimits 30 1.1 0.1");
            host.Do("set coil CurrentRampRate 0.08");
            host.Do("set coil ComplianceVoltage 1.0");
            // The field constant is set directly on the driver. At 0.1 T/A, the 30 A limit gives a
            // MaxField of 3.0 T, and 0.5 A gives 0.05 T.
            Coil.FieldConstantInTeslaPerAmp = 0.1;
            host.Do("call coil SetRampSegment 1 4 0.05");

            Assert.Equal("[30, 1.1, 0.1]", host.Do("get coil GetOutputLimits"));
            Assert.Equal("0.08", host.Do("get coil CurrentRampRate"));
            // The compliance voltage of 1.0 is formatted as "1".
            Assert.Equal("1", host.Do("get coil ComplianceVoltage"));
            Assert.Equal(3.0, Coil.MaxField, 6);
            host.Do("set coil Current 0.5");
            Assert.True(SpinWait.SpinUntil(() => !Coil.IsFieldRamping, 10000));
            Assert.Equal(0.05, Coil.Field.Value.Value, 3);
        }

        [Fact]
        public void The_persistent_switch_heater_warms_to_on_and_shows_on_its_channel()
        {
            host.Do("connect coil");
            Assert.Equal("False", host.Do("get coil PersistentSwitchEnabled"));

            host.Do("call coil ConfigurePersistentSwitch true 50 0.3 0.5 -1");
            // The heater passes through Warming, and it is not stable until it reaches On.
            host.Do("set coil PersistentSwitchState On");

            Assert.Equal("Warming", host.Do("get coil PersistentSwitchState"));
            Assert.Equal("False", host.Do("get coil QueryPersistentSwitchStable"));
            Assert.True(SpinWait.SpinUntil(() => Coil.QueryPersistentSwitchStable(), 5000));
            Assert.Equal("On", host.Do("get coil PersistentSwitchState"));
            // The channel value becomes 1 once the switch is on.
            Assert.True(SpinWait.SpinUntil(() => Equals(Coil.PersistentSwitchDataChannel.Value, 1), 5000));
        }

        [Fact]
        public void A_quench_is_reported_as_a_fault_with_its_description()
        {
            host.Do("connect coil");

            // The simulator answers this setpoint with a quench.
            host.Do("set coil FieldSetPoint -3.141T");

            Assert.Equal("True", host.Do("get coil HasFieldControlError"));
            Assert.Equal("Magnet quench detected", host.Do("get coil FieldControlErrorMessage"));
            Assert.Equal(FieldControlState.Fault, Coil.FieldControlState);
            Assert.Equal("LS625 error: Magnet quench detected", Coil.Errors);
            Assert.True(SpinWait.SpinUntil(() => host.App.Panes.TemplateOf(Coil).Fault == "Magnet quench detected", 5000));

            // The supply ramps down on the quench; the ramp status timer ends the ramp in its time.
            TestHost.WaitFor(() => !Coil.IsFieldRamping);
            // ClearError is called only after the ramp down ends. The state then returns to OK.
            Coil.ClearError();

            Assert.Equal(FieldControlState.OK, Coil.FieldControlState);
        }

        [Fact]
        public void The_monitor_pane_publishes_channels_and_starts_a_ramp()
        {
            host.Do("connect coil");

            host.Do("set coil/pane SetpointParameter 0.1T");
            host.Do("call coil/pane StartRampCommand");

            Assert.True(SpinWait.SpinUntil(() => host.Do("feed coil").Contains("Field = 0.1 T"), 10000));
            var template = host.App.Panes.TemplateOf(Coil);
            Assert.True(SpinWait.SpinUntil(() => template.Value == "0.1 T" && template.Status == "OK", 10000));
            Assert.Equal(
                new[] { "Current", "Field", "Field Ramp Rate", "Set Point Field", "Field Control State", "Persistent Switch State" },
                host.App.Feed.ChannelsOf("coil").Select(c => c.ChannelName));
            // With the field at the setpoint the command is disabled.
            Assert.Throws<InvalidOperationException>(() => host.Do("call coil/pane StartRampCommand"));
            // The setpoint is compared in tesla: 0.1 G is not the present 0.1 T.
            host.Do("set coil/pane SetpointParameter 0.1G");
            host.Do("call coil/pane StartRampCommand");
        }

        [Fact]
        public void The_finish_operation_ramps_to_the_finish_field_at_the_present_rate()
        {
            host.Do("set coil/deviceSettings ApplyGoToFieldAtFinish true");
            host.Do("set coil/deviceSettings FieldAtFinish 0.1T");
            host.Do("connect coil");
            // The rate is set after connecting. The finish operation must keep it rather than
            // restore a settings value.
            host.Do("set coil CurrentRampRate 0.05");

            var operation = Coil.GetFinishOperation();
            operation.Execute(CancellationToken.None);

            Assert.Equal("Ramp field to 0.1 T", operation.Description);
            Assert.Equal(0.1, Coil.Field.Value.Value, 3);
            Assert.Equal(0.05, Coil.CurrentRampRate, 6);
        }

        [Fact]
        public void Without_a_finish_field_the_finish_operation_changes_nothing()
        {
            host.Do("connect coil");

            var operation = Coil.GetFinishOperation();
            operation.Execute(CancellationToken.None);

            // Even without a finish field an operation is returned; executing it leaves the field
            // at 0.
            Assert.Equal("No change to instrument", operation.Description);
            Assert.Equal(0.0, Coil.Field.Value.Value);
        }
    }
}
