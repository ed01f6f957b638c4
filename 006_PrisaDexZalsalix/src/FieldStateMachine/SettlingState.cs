using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// State in which the power supply is settling at the final setpoint or overpass point.
    /// </summary>
    public class SettlingState : State, ISettlingState
    {
        private readonly ISettleDetector settleDetector;

        /// <summary>
        /// Subscribes for its whole lifetime; a FieldSettled event moves to Ok whatever the current
        /// state is.
        /// </summary>
        public SettlingState(ISettleDetector settleDetector)
        {
            this.settleDetector = settleDetector;
            this.settleDetector.FieldSettled += SettleDetector_FieldSettled;
            FieldControlState = FieldControlState.Settling;
        }

        public override void ExecuteEntryAction(StateTransition stateTransition)
        {
            // Requires SetpointRampEventArgs on the transition, as set by RampingState's done
            // handler.
            settleDetector.Start(stateTransition.SetpointRampEventArgs.Setpoint);
        }

        public override void StartRamp(double setpoint, double rampRate, FieldRampMode fieldRampMode)
        {
            // The detector is stopped before leaving so a late settle cannot jump the machine to
            // Ok.
            settleDetector.Stop();
            base.StartRamp(setpoint, rampRate, fieldRampMode);
        }

        public override void Stop()
        {
            settleDetector.Stop();
            base.Stop();
        }

        public override void TurnOff()
        {
            settleDetector.Stop();
            base.TurnOff();
        }

        private void SettleDetector_FieldSettled(object sender, FieldSettledEventArgs e)
        {
            StateController.GoToNextState(new StateTransition(FieldControlState.Settling, FieldControlState.OK, e));
        }
    }
}
