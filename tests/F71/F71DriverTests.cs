/*
 * Drives the F71 teslameter driver through a test host on its simulator, with one xUnit fact per
 * behaviour. The facts cover applying settings on connect, readings, live measurement settings,
 * blocking and background moves, cancellation, an instrument failure, open loop, gauss units and
 * the finish operation. Each fact adds a device with settings on the host command line and
 * connects it. It then checks values either as strings returned by host commands or as numbers
 * read straight from the driver object. The simulator's replies are edited before or after connect
 * to make the meter lack an option or fail a query.
 */
using System;
using System.Threading.Tasks;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.F71
{
    /// <summary>The F71 driver's jobs, run from the host on the F71 simulator (preferred units: tesla).</summary>
    public class F71DriverTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each fact, so every fact starts with its own host.
        /// Dispose releases that host when the fact ends.
        /// </summary>
        private readonly TestHost host = new TestHost();

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Looked up on each use, so it returns the device added as "f71" in the current fact. That
        /// device must be added before this is read.
        /// </summary>
        private F71TeslameterDriver Meter => host.Device<F71TeslameterDriver>("f71");

        [Fact]
        public void Connect_applies_the_settings_that_are_marked_to_apply()
        {
            // Every setting is paired with an Apply flag except MeasurementMode, which the check
            // after connect uses to show that an unflagged setting is left alone.
            host.Do("add F71Teslameter f71 ApplyFieldUnits=true FieldUnits=Gauss ApplyAveragingWindow=true AveragingWindow=5 " +
                    "ApplyAutoRangeEnabled=true AutoRangeEnabled=false ApplyMeasurementRange=true MeasurementRange=0.3T " +
                    "ApplyRelativeBaseline=true RelativeBaseline=0.001T ApplyTemperatureCompensationSource=true TemperatureCompensationSource=ManualValue " +
                    "ApplyAnalogOutputSource=true AnalogOutputSource=CorrectedZAxisField ApplyQualifierEnabled=true QualifierEnabled=true " +
                    "ApplyDigitalOutput1Function=true DigitalOutput1Function=Qualifier MeasurementMode=Ac");

            host.Do("connect f71");

            Assert.Equal("Gauss", host.Do("get f71 FieldUnits"));
            Assert.Equal("5", host.Do("get f71 MeasurementAveragingCount"));
            Assert.Equal("False", host.Do("get f71 AutoRangeEnabled"));
            // The requested range is 0.3 T, which is 3000 G, yet the meter reports 3500 G. So this
            // checks the range the meter took, not the value written.
            Assert.Equal("3500 G", host.Do("get f71 ManualRange"));
            // A baseline of 0.001 T reads back as 10 G because the same connect switched the units
            // to gauss (1 T = 10000 G).
            Assert.Equal("10 G", host.Do("get f71 RelativeBaseline"));
            Assert.Equal("ManualValue", host.Do("get f71 TemperatureCompensationSource"));
            Assert.Equal("CorrectedZAxisField", host.Do("get f71 AnalogOutputSource"));
            Assert.Equal("True", host.Do("get f71 QualifierEnabled"));
            Assert.Equal("Qualifier", host.Do("get f71 DigitalOutput1Function"));
            // Not marked to apply: the meter keeps its own mode.
            Assert.Equal("Dc", host.Do("get f71 MeasurementMode"));

            // A meter without the field control option connects and measures; control stays refused.
            host.Do("add F71Teslameter bare ApplyCustomGain=true");
            ((SimulatorSettings)host.Device<F71TeslameterDriver>("bare").Settings.Interfaces[0]).SimulatedCommands["CAL:OPTion?"] = "0";
            // The "0" reply to the option query makes this meter lack field control, and the
            // connect must still succeed.
            host.Do("connect bare");
            // No move was made, so the field stays within 1e-4 of zero.
            Assert.InRange(host.Device<F71TeslameterDriver>("bare").Field.Value.Value, -1e-4, 1e-4);
            Assert.Throws<InvalidOperationException>(() => host.Do("get bare Gain"));
        }

        [Fact]
        public void The_readings_come_from_the_meter_and_reach_the_pane_and_the_data_channels()
        {
            host.Do("add F71Teslameter f71");
            host.Do("connect f71");
            host.Do("call f71 GoToField 0.2T");

            // GoToField blocks until the move ends, so X is already at 0.2 T here while Z stays
            // near zero.
            Assert.InRange(Meter.GetField(ProbeAxis.X).Value.Value, 0.1999, 0.2001);
            Assert.InRange(Meter.GetFields().Z.Value.Value, -1e-5, 1e-5);
            Assert.InRange(Meter.TemperatureInCelsius, 15, 30);
            Assert.Equal("SIMULATED", host.Do("get f71 Probe.ModelNumber"));
            Assert.Equal("3", host.Do("get f71/as/IF71TeslameterDriver ProbeAxes"));
            Assert.Equal("0,\"No error\"", host.Do("call f71/as/IF71TeslameterDriver GetAllErrors"));
            host.Do("set f71 MeasurementMode Ac");
            Assert.Equal("1", host.Do("call f71 GetCrestFactor X"));
            Assert.InRange(Meter.GetPeaks().X.Value.Value, 0.1999, 0.2001);
            // The data feed is published on its own timing, so the setpoint line is polled for up
            // to 8 seconds.
            TestHost.WaitFor(() => host.Do("feed f71").Contains("Field Setpoint = 0.2 T"), 8);
            Assert.Equal("OK", host.Do("get f71/template Status"));

            host.Do("disconnect f71");
            // After disconnect the pane template shows "--" in place of a value.
            Assert.Equal("--", host.Do("get f71/template Value"));
        }

        [Fact]
        public void Measurement_settings_change_live_and_reset_to_the_meter_s_defaults()
        {
            host.Do("add F71Teslameter f71");
            host.Do("connect f71");
            host.Do("call f71 GoToField 0.1T");

            // Taring at 0.1 T makes the baseline equal the field, so the relative field drops to
            // near zero.
            host.Do("call f71 TareRelativeBaseline");
            Assert.InRange(Meter.RelativeBaseline.Value.Value, 0.0999, 0.1001);
            Assert.InRange(Math.Abs(Meter.RelativeField.Value.Value), 0, 1e-5);
            host.Do("call f71 ResetMaximumAndMinimum");
            // After the reset the minimum restarts from the present field, 0.1 T.
            Assert.InRange(Meter.MinimumField.Value.Value, 0.0999, 0.1001);
            host.Do("set f71 FieldUnits Gauss");
            // The 0.1 T field reads 1000 G, and the baseline taken in tesla is converted with it.
            Assert.InRange(Meter.Field.Value.Value, 999, 1001);
            Assert.InRange(Meter.RelativeBaseline.Value.Value, 999, 1001);
            Assert.Throws<InvalidOperationException>(() => host.Do("set f71 FieldUnits Oersted"));

            // The reset puts the units back to tesla and the baseline back to zero.
            host.Do("call f71 ResetMeasurementSettings");
            Assert.Equal("Tesla", host.Do("get f71 FieldUnits"));
            Assert.Equal(PrisaDex.MLInfrastructure.Enums.FieldUnits.Tesla, Meter.Field.Units);
            Assert.Equal(0.0, Meter.RelativeBaseline.Value.Value);
        }

        [Fact]
        public void A_move_ramps_then_settles_blocking_or_not_and_with_a_band_of_its_own()
        {
            host.Do("add F71Teslameter f71");
            host.Do("connect f71");

            // StartGoToField returns at once with the move in Ramping. The two waits follow it
            // through Settling to OK.
            host.Do("call f71 StartGoToField 0.3T");
            Assert.Equal("Ramping", host.Do("get f71 FieldControlState"));
            TestHost.WaitFor(() => host.Do("get f71 FieldControlState") == "Settling", 8);
            TestHost.WaitFor(() => host.Do("get f71 FieldControlState") == "OK", 8);
            Assert.InRange(Meter.Field.Value.Value, 0.2999, 0.3001);

            // The trailing arguments do not change where the move ends: each blocking call returns
            // with the field at its setpoint.
            host.Do("call f71 GoToField 0.1T 0.5");
            Assert.InRange(Meter.Field.Value.Value, 0.0999, 0.1001);
            host.Do("call f71 GoToField 0.15T 5 0.5 3");
            Assert.InRange(Meter.Field.Value.Value, 0.1499, 0.1501);
            Assert.Equal("OK", host.Do("get f71 FieldControlState"));
        }

        [Fact]
        public void Settling_counts_whole_refresh_intervals_of_a_second_or_more()
        {
            host.Do("add F71Teslameter f71 TimeConstantInMilliseconds=1000");
            host.Do("connect f71");

            // The blocking move runs on a task so the fact can bound it; with a 1000 ms time
            // constant it must still finish within 15 seconds.
            var move = Task.Run(() => host.Do("call f71 GoToField 0.05T 5 1 4"));

            Assert.True(move.Wait(TimeSpan.FromSeconds(15)));
        }

        [Fact]
        public void A_cancelled_move_stops_waiting_and_the_next_abort_finds_nothing_to_cancel()
        {
            host.Do("add F71Teslameter f71");
            host.Do("connect f71");
            // The move runs on a task because GoToField blocks; -0.5 T is far enough to still be
            // ramping when the cancel arrives.
            var move = Task.Run(() => host.Do("call f71 GoToField -0.5T"));
            TestHost.WaitFor(() => host.Do("get f71 FieldControlState") == "Ramping", 8);

            host.Do("cancel f71");

            // GetResult rethrows the task's exception unwrapped, so the cancellation surfaces as
            // OperationCanceledException rather than AggregateException.
            Assert.Throws<OperationCanceledException>(() => move.GetAwaiter().GetResult());
            // A second cancel, with no move left to cancel, must return without throwing.
            host.Do("cancel f71");
        }

        [Fact]
        public void A_move_that_fails_on_the_instrument_reports_the_failure()
        {
            host.Do("add F71Teslameter f71");
            host.Do("connect f71");
            ((SimulatorSettings)Meter.Settings.Interfaces[0]).SimulatedCommands.Remove("*ESR?");

            // With the reply to *ESR? removed, the move's status query fails and surfaces as
            // InstrumentCommunicationException.
            Assert.Throws<InstrumentCommunicationException>(() => host.Do("call f71 GoToField 0.1T"));
        }

        [Fact]
        public void Open_loop_drives_the_output_voltage_and_refuses_closed_loop_moves()
        {
            host.Do("add F71Teslameter f71");
            host.Do("connect f71");

            host.Do("set f71 FieldMode OpenLoop");
            host.Do("call f71 GoToOpenLoopVoltage 2");

            Assert.Equal("2", host.Do("get f71 OpenLoopVoltageSetPointInVolts"));
            // On the simulator, 2 V of open-loop output gives 1.5 T, which is 0.75 T a volt.
            Assert.InRange(Meter.Field.Value.Value, 1.49, 1.51);
            Assert.Throws<InvalidOperationException>(() => host.Do("call f71 GoToField 0.1T"));
        }

        [Fact]
        public void A_meter_in_gauss_ramps_and_drives_open_loop_in_gauss()
        {
            host.Do("add F71Teslameter f71 ApplyFieldUnits=true FieldUnits=Gauss");
            host.Do("connect f71");

            // The ramp rate reads in gauss because the meter's units are gauss.
            Assert.Equal("2000", host.Do("get f71 CurrentRampRate"));
            host.Do("call f71 GoToField 0.12T");
            // The target is given as 0.12 T but the field reads 1200 G.
            Assert.InRange(Meter.Field.Value.Value, 1199, 1201);
            host.Do("set f71 FieldMode OpenLoop");
            host.Do("call f71 GoToOpenLoopVoltage 0.4");
            // At 0.75 T a volt, 0.4 V gives 0.3 T, read as 3000 G.
            Assert.InRange(Meter.Field.Value.Value, 2999, 3001);
            // Back in tesla, the noise is the meter's in tesla too.
            host.Do("call f71 ResetMeasurementSettings");
            Assert.InRange(Meter.Field.Value.Value, 0.2999, 0.3001);
        }

        [Fact]
        public void The_finish_operation_ramps_to_the_field_at_finish()
        {
            host.Do("add F71Teslameter f71 ApplyFieldAtFinish=true FieldAtFinish=0.05T");
            host.Do("connect f71");

            // Finish prints its step to the output and ramps to FieldAtFinish.
            host.Do("finish f71");

            Assert.Contains("finish f71: Ramp field to 0.05 T", host.Output);
            Assert.InRange(Meter.Field.Value.Value, 0.0499, 0.0501);
        }
    }
}
