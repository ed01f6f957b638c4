/*
 * Tests the LS737 VSM driver against the controller's simulator through a test host. The facts
 * cover streaming measurements on connect, blocking, background and awaited moves, cancelling and
 * turning off the field, and field control errors and settle timeouts. They also cover the manual
 * range, configuration changes, logging, packet waits, supply faults and the simulator's fault
 * modes. The constructor adds a device named vsm for every fact. Facts use its driver directly
 * through Vsm or through host commands, often on the IVsmController path in Api. Many checks read
 * the driver's logs with Log, which opens files the driver may still hold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using PrisaDex.Tests.Host;
using PrisaDex.Zalsalix;
using Xunit;

namespace PrisaDex.Tests.Ls737
{
    /// <summary>The LS737 driver's jobs, run from the host on the controller's own simulator (preferred units: tesla).</summary>
    public class Ls737DriverTests : IDisposable
    {
        /// <summary>
        /// The interface path for host commands, so calls resolve to IVsmController's members.
        /// </summary>
        private const string Api = "vsm/as/IVsmController";
        private readonly TestHost host = new TestHost();

        public Ls737DriverTests()
        {
            // Each fact starts with an unconnected device named vsm; simulator settings must be
            // set before connect.
            host.Do("add Zalsalix vsm");
        }

        private Ls737Driver Vsm => host.Device<Ls737Driver>("vsm");

        public void Dispose() => host.Dispose();

        private string Log(string file)
        {
            var path = Path.Combine(host.DataFolder, "logs", file);
            // FileShare.ReadWrite lets the file open while the driver still has it open for
            // writing; a plain read share would fail on such a file.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        [Fact]
        public void Connect_streams_measurements_into_the_readings_and_channels_and_disconnect_stops()
        {
            // Records, for each update event, whether the driver's current measurement was already
            // the event's one.
            var currentWhenUpdated = new List<bool>();
            Vsm.VsmControllerMeasurementUpdated += (sender, e) =>
            {
                // The handler runs whenever the driver raises the event, so the list is locked
                // both here and where it is checked.
                lock (currentWhenUpdated) currentWhenUpdated.Add(Vsm.CurrentVsmControllerMeasurement == e.VsmControllerMeasurement);
            };
            host.Do("connect vsm");

            var first = Vsm.GetLatestVsmControllerMeasurement();
            // Waiting for a new latest measurement shows that measurements keep arriving after
            // connect.
            TestHost.WaitFor(() => Vsm.GetLatestVsmControllerMeasurement() != first);
            // An Updated handler finds the new measurement already current.
            lock (currentWhenUpdated) Assert.All(currentWhenUpdated, Assert.True);
            Assert.Equal("OK", host.Do("get vsm FieldControlState"));
            Assert.Equal("0 T", host.Do("get vsm FieldSetPoint"));
            Assert.InRange(Vsm.Field.Value.Value, -1e-4, 1e-4);
            TestHost.WaitFor(() => host.Do("feed vsm").Contains("Setpoint = 0 T"));
            Assert.Contains("PrisaDex 737 VSM Controller", host.Do("call vsm Query *IDN?"));

            host.Do("disconnect vsm");
            // After disconnect, queries are refused and the packet log holds the stop command.
            Assert.Throws<InvalidOperationException>(() => host.Do("call vsm Query *IDN?"));
            Assert.Contains("StopCollection", Log("packets.csv"));
        }

        [Fact]
        public void A_blocking_move_returns_after_settling_through_ramping_and_settling()
        {
            host.Do("connect vsm");
            var states = new List<FieldControlState>();
            var rampsDone = 0;
            Vsm.FieldControlStateChanged += (s, e) => states.Add(e.FieldControlState);
            Vsm.SetpointRampDone += (s, e) => rampsDone++;

            // A blocking call. When it returns, the state events have gone through Ramping,
            // Settling and OK in that order, with one ramp-done event.
            var result = Vsm.GoToField(0.03, FieldRampMode.Normal, 0, CancellationToken.None);

            Assert.Equal(new[] { FieldControlState.Ramping, FieldControlState.Settling, FieldControlState.OK }, states);
            Assert.Equal(1, rampsDone);
            Assert.Equal(0.03, result.FinishSetpointInPreferredUnits, 6);
            // Settled: the field is within the configuration's widest settle band (5 G) of the setpoint.
            Assert.InRange(result.FinishFieldInPreferredUnits, 0.0295, 0.0305);
            Assert.Equal("OK", host.Do("get vsm FieldControlState"));
            // The move log holds a header and one result row.
            Assert.Single(Log("gotofield.csv").Trim().Split('\n').Skip(1));
        }

        [Fact]
        public async System.Threading.Tasks.Task A_started_move_runs_in_the_background_and_an_awaited_one_completes_when_settled()
        {
            host.Do("connect vsm");

            host.Do("call vsm StartGoToField 0.02T");
            // StartGoToField returns while the field is still ramping; the state is then polled
            // until OK.
            Assert.Equal("True", host.Do("get vsm IsFieldRamping"));
            TestHost.WaitFor(() => host.Do("get vsm FieldControlState") == "OK");
            Assert.Equal("0.02 T", host.Do("get vsm FieldSetPoint"));

            var result = await Vsm.GoToFieldAsync(-0.01, FieldRampMode.NoOvershoot, 0.2, CancellationToken.None);
            Assert.Equal(-0.01, result.FinishSetpointInPreferredUnits, 6);
            Assert.Equal(FieldRampMode.NoOvershoot, result.FieldRampMode);

            // A move on a token that is already cancelled ends cancelled.
            var cancelled = Vsm.GoToFieldAsync(0.01, FieldRampMode.Normal, 0, new CancellationToken(true));
            // The task is polled rather than awaited so that IsCanceled can be checked without
            // catching.
            TestHost.WaitFor(() => cancelled.IsCompleted);
            Assert.True(cancelled.IsCanceled);
        }

        [Fact]
        public void Cancelling_freezes_the_setpoint_and_logs_no_result_and_turning_off_disables_the_field_and_ends_a_waiting_move()
        {
            host.Do("connect vsm");
            // Started in the background under a cancellation token named "token", so the fact
            // continues while the move runs.
            host.Do("start call vsm/as/IVsmController GoToField 0.2 0.01 Normal 0 token");
            TestHost.WaitFor(() => host.Do("get vsm FieldControlState") == "Ramping");
            // The setpoint has moved at least two ramp steps before the cancel freezes it.
            TestHost.WaitFor(() => Vsm.FieldSetPoint.Value.Value >= 0.0002);

            host.Do("cancel token");

            // The cancelled move fails with OperationCanceledException. The state returns to OK
            // and the setpoint stays where it stopped, between 0.0001 and 0.05 T.
            TestHost.WaitFor(() => host.Output.Contains("[failed] call vsm/as/IVsmController GoToField 0.2 0.01 Normal 0 token: OperationCanceledException"));
            Assert.Equal("OK", host.Do("get vsm FieldControlState"));
            Assert.InRange(Vsm.FieldSetPoint.Value.Value, 0.0001, 0.05);
            // No row with Normal means no result was logged for the cancelled move.
            Assert.DoesNotContain(",Normal,", Log("gotofield.csv"));

            host.Do($"start call {Api} GoToField 0.3 0.01 Normal 0 none");
            TestHost.WaitFor(() => host.Do("get vsm FieldControlState") == "Ramping");
            // Turning the field off while a move waits ends that move as done rather than failed.
            // The state is left Off and the field falls to near zero.
            host.Do($"call {Api} TurnOffField");
            TestHost.WaitFor(() => host.Output.Contains($"[done] call {Api} GoToField 0.3 0.01 Normal 0 none: "));
            Assert.Equal("Off", host.Do("get vsm FieldControlState"));
            Assert.Contains("DisableField", Log("packets.csv"));
            TestHost.WaitFor(() => Math.Abs(Vsm.Field.Value.Value) < 1e-4);
        }

        [Fact]
        public async System.Threading.Tasks.Task A_move_ends_with_what_the_settling_found_a_settle_timeout_or_the_field_control_error()
        {
            // The simulator answers moves with an unreachable field error until the setting goes
            // back to None.
            host.Do("set vsm/deviceSettings SimulatorModeParams.FieldControlErrorOnGoToTarget UnreachableField");
            host.Do("connect vsm");

            // Both the host call and the awaited call raise FieldControlException carrying the
            // error kind.
            var error = Assert.Throws<FieldControlException>(() => host.Do($"call {Api} GoToField 0.02 Fast 0 none"));
            Assert.Equal(FieldControlError.UnreachableField, error.FieldControlError);
            await Assert.ThrowsAsync<FieldControlException>(() => Vsm.GoToFieldAsync(0.01, FieldRampMode.Normal, 0, CancellationToken.None));
            host.Do("set vsm/deviceSettings SimulatorModeParams.FieldControlErrorOnGoToTarget None");
            var criteria = Vsm.FieldControllerConfiguration.FieldSettleCriteria;
            // These change the live configuration's settle criteria: a one-second timeout and
            // 0.0001 G bands. The next move then returns a timeout result rather than throwing.
            criteria.SettleTimeoutTime = 1;
            criteria.FieldSettleBandsInGauss = new FieldSettleBandsInGauss { 0.0001, 0.0001, 0.0001 };

            Assert.True(Vsm.GoToField(0.03, FieldRampMode.Normal, 0, CancellationToken.None).IsTimeout);
            var rows = Log("gotofield.csv").Trim().Split('\n');
            // Row 1 is the failed Fast move with its exception text; row 3 is the timed-out move,
            // flagged True.
            Assert.Contains(",Fast,0,False,PrisaDex.Zalsalix.FieldControlException: Field control error - Unreachable field", rows[1]);
            Assert.EndsWith(",Normal,0,True,", rows[3].TrimEnd());
        }

        [Fact]
        public void A_manual_range_refuses_fields_beyond_it_until_auto_range_is_back()
        {
            host.Do("connect vsm");
            Assert.Equal("True", host.Do($"get {Api} IsFieldAutoRange"));

            // Manual range 2 turns auto range off and limits moves to 0.035 T, so 0.1 T is refused
            // and 0.01 T passes.
            host.Do($"call {Api} SetFieldManualRange 2");

            Assert.Equal("False", host.Do($"get {Api} IsFieldAutoRange"));
            Assert.Equal("2", host.Do($"call {Api} GetCurrentFieldRange"));
            var error = Assert.Throws<InvalidOperationException>(() => host.Do($"call {Api} GoToField 0.1 Normal 0 none"));
            Assert.Contains("beyond the current manual field range (0.035[T])", error.Message);
            host.Do($"call {Api} GoToField 0.01 Normal 0 none");

            // Auto range comes back, and zeroing the probe writes a ZeroHallProbe packet to the
            // log.
            host.Do($"call {Api} SetFieldAutoRange");
            Assert.Equal("True", host.Do($"get {Api} IsFieldAutoRange"));
            host.Do($"call {Api} ZeroHallProbe");
            Assert.Contains(",W,ZeroHallProbe", Log("packets.csv"));
        }

        [Fact]
        public void A_new_configuration_is_written_to_the_controller_only_where_it_changed()
        {
            // The quotes keep the file name with its spaces as one argument.
            host.Do("set vsm/settings SelectedConfiguration \"Zalsalix EM7-CSB LS648 Gap2.json\"");
            host.Do("connect vsm");
            Assert.Equal("1500,1500", host.Do("call vsm Query LimitFunction?"));
            Assert.Equal("1.5 T", host.Do("get vsm MaximumFieldSetpoint"));

            var file = Path.Combine(AppContext.BaseDirectory, "FieldPlatformConfigurations", "Zalsalix EM10-CSB LS648 Gap1.json");
            // Changing the file rewrites the limits and PID parameters held by the controller, and
            // raises the maximum setpoint from 1.5 T to 2 T.
            Vsm.SetFieldControllerConfiguration(file);

            Assert.Equal("1000,1000", host.Do("call vsm Query LimitFunction?"));
            Assert.Equal("0.6,0.1,0,100", host.Do("call vsm Query FieldPidParams?"));
            Assert.Equal("2 T", host.Do("get vsm MaximumFieldSetpoint"));
            // The linearization is the same in both files, so it was written once, at connect.
            Assert.Single(Log("packets.csv").Split('\n'), l => l.Contains(",W,MagnetFunction"));
        }

        [Fact]
        public void Measurements_packets_and_move_results_are_logged()
        {
            host.Do("connect vsm");
            host.Do("call vsm GoToField 0.01T");
            host.Do("disconnect vsm");

            var measurements = Log("measurements.csv").Trim().Split('\n');
            Assert.StartsWith("Timestamp,Control state,Field[G]", measurements[0]);
            Assert.Contains(measurements, l => l.Contains(",Ramping,"));
            // The measurement log has a header, rows in states such as Ramping, and more than 20
            // rows for this short session.
            Assert.True(measurements.Length > 20);
            Assert.Contains(",W,StartRamp ", Log("packets.csv"));
            var result = Log("gotofield.csv").Trim().Split('\n')[1].Split(',');
            // The first column of a move result names the configuration in use, here the default
            // one.
            Assert.Equal("Zalsalix EM4-CSB LS643 Gap1", result[0]);
            Assert.Equal("100", result[6]);
        }

        [Fact]
        public void Waiting_in_instrument_time_counts_the_controller_s_packets()
        {
            host.Do("connect vsm");
            var clock = Stopwatch.StartNew();

            // The wait counts controller packets covering 0.5 s, and the wall-clock time must fall
            // between 0.45 and 2 s.
            host.Do($"call {Api} WaitUsingPacket 0.5 none");

            Assert.InRange(clock.Elapsed.TotalSeconds, 0.45, 2);
        }

        [Fact]
        public async System.Threading.Tasks.Task A_packet_wait_on_a_cancelled_token_is_cancelled()
        {
            host.Do("connect vsm");

            // A token that is already cancelled makes the wait end with OperationCanceledException
            // or a subtype.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Vsm.WaitUsingPacketAsync(0.5, new CancellationToken(true)));
        }

        [Fact]
        public void The_supply_held_at_its_limit_faults_the_controller_and_refuses_moves()
        {
            // The simulated supply reaches its limit after 1 s, and the driver flags the supply
            // once it has been held there for 1 s.
            host.Do("set vsm/deviceSettings SimulatorModeParams.SecondsToMaxCurrent 1");
            host.Do("set vsm/deviceSettings SecondsToFlagMpsMaxCurrent 1");
            host.Do("connect vsm");
            var states = new System.Collections.Concurrent.ConcurrentQueue<FieldControlState>();
            Vsm.FieldControlStateChanged += (s, e) => states.Enqueue(e.FieldControlState);

            TestHost.WaitFor(() => host.Do("get vsm FieldControlState") == "Fault");
            // The state reaches Fault without passing through OK.
            Assert.DoesNotContain(FieldControlState.OK, states);

            Assert.Equal("True", host.Do("get vsm HasFieldControlError"));
            TestHost.WaitFor(() => host.Output.Contains("Magnet power supply current held at +100% output for 1 seconds"));
            // After the fault, moves are refused with the MpsMaxCurrent error, and the field has
            // been disabled.
            var error = Assert.Throws<FieldControlException>(() => host.Do("call vsm GoToField 0.01T"));
            Assert.Equal(FieldControlError.MpsMaxCurrent, error.FieldControlError);
            Assert.Contains("DisableField", Log("packets.csv"));
        }

        [Fact]
        public void The_simulator_s_fault_modes_reach_the_caller()
        {
            host.Do("add Zalsalix noprobe");
            host.Do("set noprobe/deviceSettings SimulatorModeParams.NoProbe true");
            // Without a probe, the connect fails with NoHallProbe.
            var noProbe = Assert.Throws<FieldControlException>(() => host.Do("connect noprobe"));
            Assert.Equal(FieldControlError.NoHallProbe, noProbe.FieldControlError);
            // The refused connect releases the communicator, and a connect with the probe fitted
            // takes fresh measurements.
            TestHost.WaitFor(() => Log("driver.log").Contains("communicator on Simulator is disposed"), 2);
            host.Do("set noprobe/deviceSettings SimulatorModeParams.NoProbe false");
            host.Do("connect noprobe");

            host.Do("set vsm/deviceSettings SimulatorModeParams.SecondsToThrowExceptionOnWrite 1");
            host.Do("connect vsm");
            // Sleeping 1.2 s passes the 1 s after which the simulator throws on writes, so the
            // next move fails with InstrumentCommunicationException.
            Thread.Sleep(1200);
            Assert.Throws<InstrumentCommunicationException>(() => host.Do("call vsm GoToField 0.01T"));

            host.Do("add Zalsalix diag");
            host.Do("set diag/deviceSettings SimulatorModeParams.ForceDecryptionErrorOnGetDiagnosticQuery true");
            host.Do("set diag/deviceSettings ThrowOnPacketCommunicationFailure true");
            host.Do("connect diag");
            host.Do("call diag Write \"GetDiagnostic? FieldProgramVoltage\"");
            var diag = host.Device<Ls737Driver>("diag");
            // With packet failures set to throw, the forced decryption error ends in a field
            // control error or a disconnect, and the wait accepts either.
            TestHost.WaitFor(() => diag.HasFieldControlError || !diag.Connected);
            Assert.Contains("Packet decryption error", diag.FieldControlErrorMessage);
        }

        [Fact]
        public void Setpoints_and_rates_beyond_the_configuration_are_refused()
        {
            host.Do("connect vsm");

            // Setpoints accept -1 and refuse 1.01. Rates accept 0.2 and refuse 0 and 0.21.
            Assert.Throws<ArgumentOutOfRangeException>(() => host.Do($"call {Api} ThrowIfInvalidFieldSetpoint 1.01"));
            host.Do($"call {Api} ThrowIfInvalidFieldSetpoint -1");
            Assert.Throws<ArgumentOutOfRangeException>(() => host.Do($"call {Api} ThrowIfInvalidFieldRampRate 0"));
            Assert.Throws<ArgumentOutOfRangeException>(() => host.Do($"call {Api} ThrowIfInvalidFieldRampRate 0.21"));
            host.Do($"call {Api} ThrowIfInvalidFieldRampRate 0.2");
        }
    }
}
