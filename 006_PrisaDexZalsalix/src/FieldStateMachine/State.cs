using System;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// Base state: every command routes back through StateController, so that property must be set
    /// before any call.
    /// </summary>
    public class State : IState
    {
        public FieldControlState FieldControlState { get; protected set; }

        public IStateController StateController { get; set; }

        public virtual void ExecuteEntryAction(StateTransition stateTransition)
        {
            // No entry action by default.
        }

        public virtual void TurnOff()
        {
            // PreviousState is the current state's own value, here and in the other defaults.
            StateController.GoToNextState(new StateTransition(FieldControlState, FieldControlState.Off));
        }

        public virtual void StartRamp(double setpoint, double rampRate, FieldRampMode fieldRampMode)
        {
            var c = new SetpointRampEventArgs(setpoint, rampRate, fieldRampMode);
            StateController.GoToNextState(new StateTransition(FieldControlState, FieldControlState.Ramping, c));
        }

        /// <summary>
        /// By default Stop goes straight to Ok without touching the instrument.
        /// </summary>
        public virtual void Stop()
        {
            StateController.GoToNextState(new StateTransition(FieldControlState, FieldControlState.OK));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Nothing to dispose by default.
        }
    }
}
