using System;
using System.Threading;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using PrisaDex.Tests.Host;
using Xunit;

namespace PrisaDex.Tests.Ls625
{
    /// <summary>The dual LS625: two supplies, owned by the dual device, driven as one magnet.</summary>
    public class Ls625DualDriverTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public Ls625DualDriverTests()
        {
            // The dual device creates its two supplies as pair#1 and pair#2 and connects them.
            // Every test starts connected.
            host.Do("add Dual625 pair EnableRampSegments=false");
            host.Do("connect pair");
        }

        private Ls625DualDriver Pair => host.Device<Ls625DualDriver>("pair");

        private Ls625Driver A => host.Device<Ls625Driver>("pair#1");

        private Ls625Driver B => host.Device<Ls625Driver>("pair#2");

        public void Dispose() => host.Dispose();

        [Fact]
        public void Both_supplies_ramp_together_each_carrying_half_the_current()
        {
            Assert.True(A.Connected && B.Connected);

            host.Do("call pair GoToField 0.4T");

            Assert.Equal(0.4, Pair.Field.Value.Value, 3);
            // The pair's current is split evenly, so each supply carries half.
            Assert.Equal(Pair.Current / 2, A.Current, 6);
            Assert.Equal(A.Current, B.Current, 6);
            Assert.Equal(FieldControlState.OK, Pair.FieldControlState);
        }

        [Fact]
        public void A_non_blocking_ramp_reports_ramping_until_both_supplies_finish()
        {
            host.Do("call pair StartGoToField 0.2T");

            Assert.Equal(FieldControlState.Ramping, Pair.FieldControlState);
            Assert.True(SpinWait.SpinUntil(() => !Pair.IsFieldRamping, 10000));
            Assert.Equal(0.2, Pair.Field.Value.Value, 3);
        }

        [Fact]
        public void Setting_the_maximum_ramp_rate_keeps_each_supply_its_own_limits()
        {
            A.SetOutputLimits(15, 1.0, 0.05);
            B.SetOutputLimits(12, 0.8, 0.05);

            // 0.08 A/s for the pair becomes 0.04 A/s on each supply. The current and voltage
            // limits stay as each supply had them.
            Pair.SetMaxCurrentRampRate(0.08);

            Assert.Equal(new[] { 15, 1.0, 0.04 }, A.GetOutputLimits());
            Assert.Equal(new[] { 12, 0.8, 0.04 }, B.GetOutputLimits());
        }

        [Fact]
        public void A_fault_on_either_supply_is_the_pair_s_fault()
        {
            // Only B quenches, yet the pair reports a fault whose message names the faulting
            // supply.
            B.FieldSetPoint = Field.Tesla(-3.141);

            Assert.Equal(FieldControlState.Fault, Pair.FieldControlState);
            Assert.EndsWith("Ls625B: Magnet quench detected", Pair.FieldControlErrorMessage);
        }

        [Fact]
        public void Disconnect_releases_both_supplies_and_a_reconnect_takes_them_again()
        {
            host.Do("disconnect pair");

            // Disconnecting the pair also disconnects both of its child supplies.
            Assert.False(A.Connected || B.Connected);
            Assert.Equal(FieldControlState.Off, Pair.FieldControlState);

            host.Do("connect pair");
            Assert.True(Pair.Connected);
        }

        [Fact]
        public void The_finish_operation_ramps_the_pair_to_the_finish_field()
        {
            ((Ls625DualSettings)Pair.Settings).ApplyGoToFieldAtFinish = true;
            ((Ls625DualSettings)Pair.Settings).FieldAtFinish = Field.Tesla(0.1);

            Pair.GetFinishOperation().Execute(CancellationToken.None);

            Assert.Equal(0.1, Pair.Field.Value.Value, 3);
        }
    }
}
