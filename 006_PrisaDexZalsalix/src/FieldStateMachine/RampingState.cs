using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// State in which the power supply is ramping, either to the destination setpoint
    /// or from an overpass to slow down the ramp rate.
    /// </summary>
    public class RampingState : State, IRampingState
    {
        private readonly IRampController rampController;
        private bool disposed;

        /// <summary>
        /// Subscribes in the constructor, so ramp-done events reach the state machine even while
        /// another state is current; Dispose unsubscribes.
        /// </summary>
        public RampingState(IRampController rampController)
        {
            this.rampController = rampController;
            this.rampController.SetpointRampDone += RampController_SetpointRampDone;
            FieldControlState = FieldControlState.Ramping;
        }

        public override void ExecuteEntryAction(StateTransition stateTransition)
        {
            // Requires a transition built with SetpointRampEventArgs; other constructors leave it
            // null.
            rampController.StartRamp(stateTransition.SetpointRampEventArgs);
        }

        public override void StartRamp(double setpoint, double rampRate, FieldRampMode fieldRampMode)
        {
            // Stops the running ramp before re-entering Ramping so two ramps never run at once.
            rampController.StopRamp();
            base.StartRamp(setpoint, rampRate, fieldRampMode);
        }

        public override void TurnOff()
        {
            rampController.StopRamp();
            base.TurnOff();
        }

        public override void Stop()
        {
            rampController.StopRamp();
            base.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // disposed is set only on the disposing path, so a non-disposing call can run again.
            if (disposing)
            {
                rampController.SetpointRampDone -= RampController_SetpointRampDone;
                disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// A finished ramp always moves to Settling, carrying the ramp's args so the settle
        /// detector gets the setpoint.
        /// </summary>
        private void RampController_SetpointRampDone(object sender, SetpointRampEventArgs e)
        {
            StateController.GoToNextState(new StateTransition(FieldControlState.Ramping, FieldControlState.Settling, e));
        }
    }
}
