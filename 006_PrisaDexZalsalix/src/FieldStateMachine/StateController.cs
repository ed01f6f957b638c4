using System;
using System.ComponentModel;
using PrisaDex.Zalsalix.MpsErrorDetectionStateMachine;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// Holds one instance of each state and reuses it, so states keep their subscriptions across
    /// transitions.
    /// </summary>
    public class StateController : IStateController
    {
        private readonly IOffState offState;
        private readonly IRampingState rampingState;
        private readonly ISettlingState settlingState;
        private readonly IOkState okState;
        private readonly IFaultState faultState;
        private readonly IMpsMaxCurrentDetector mpsMaxCurrentDetector;
        private readonly IVsmControllerMonitor vsmControllerMonitor;
        private bool disposed;

        public StateController(IOffState offState, IRampingState rampingState, ISettlingState settlingState, IOkState okState, IFaultState faultState, IMpsMaxCurrentDetector mpsMaxCurrentDetector, IVsmControllerMonitor vsmControllerMonitor)
        {
            this.offState = offState;
            this.rampingState = rampingState;
            this.settlingState = settlingState;
            this.okState = okState;
            this.faultState = faultState;
            this.mpsMaxCurrentDetector = mpsMaxCurrentDetector;
            this.vsmControllerMonitor = vsmControllerMonitor;

            // Back-references wire each state to this controller; states throw on commands until
            // this runs.
            this.offState.StateController = this;
            this.rampingState.StateController = this;
            this.settlingState.StateController = this;
            this.okState.StateController = this;
            this.faultState.StateController = this;
        }

        public event EventHandler<FieldControlStateChangedEventArgs> StateChanged;
        public event EventHandler<FieldSettledEventArgs> FieldSettled;

        public IState CurrentState { get; private set; }

        /// <summary>
        /// Entering initialState as a self-transition runs its entry action, e.g. starting in Off
        /// disables the field.
        /// </summary>
        public void Start(FieldControlState initialState)
        {
            // Enter the starting state
            GoToNextState(new StateTransition(initialState, initialState));

            // Register for VsmController measurement updates so that field control state can be updated.
            vsmControllerMonitor.VsmControllerMeasurementUpdating += VsmControllerMonitor_VsmControllerMeasurementUpdating;
            // Subscribed only after the first state is entered, so CurrentState is never null
            // inside these handlers.
            mpsMaxCurrentDetector.MpsMaxCurrentDetected += MpsMaxCurrentDetector_MpsMaxCurrentDetected;
        }

        /// <summary>
        /// TurnOff and StartRamp throw NullReferenceException before Start, since CurrentState is
        /// null until then; Stop does nothing then, so a driver whose start failed can be torn down.
        /// </summary>
        public void TurnOff()
        {
            CurrentState.TurnOff();
        }

        public void StartRamp(double destinationSetpoint, double rampRate, FieldRampMode fieldRampMode)
        {
            CurrentState.StartRamp(destinationSetpoint, rampRate, fieldRampMode);
        }

        public void Stop()
        {
            CurrentState?.Stop();
        }

        /// <summary>
        /// Entry action runs before CurrentState changes; if it throws, the state stays as it was
        /// and no event is raised.
        /// </summary>
        public void GoToNextState(StateTransition stateTransition)
        {
            // Get next state, does not initialize it
            IState nextState;
            switch (stateTransition.NextState)
            {
                case FieldControlState.Off:
                    nextState = offState;
                    break;
                case FieldControlState.Ramping:
                    nextState = rampingState;
                    break;
                case FieldControlState.Settling:
                    nextState = settlingState;
                    break;
                case FieldControlState.OK:
                    nextState = okState;
                    break;
                case FieldControlState.Fault:
                    nextState = faultState;
                    break;
                default:
                    // Only the five known states are accepted; an unknown value throws before any
                    // entry action runs.
                    throw new System.ComponentModel.InvalidEnumArgumentException("NextState", (int) stateTransition.NextState, typeof(FieldControlState));
            }

            // Initialize the next state
            nextState.ExecuteEntryAction(stateTransition);

            // Change current state
            CurrentState = nextState;

            // Notify listeners of the state change
            OnStateChanged(new FieldControlStateChangedEventArgs(CurrentState.FieldControlState, stateTransition.Exception));

            // Raise the field settled event if the state transition required it.
            // The controller object may need it to update the current setpoint.
            if (CurrentState == okState && stateTransition.FieldSettledEventArgs != null)
            {
                // FieldSettled is raised only on entry to Ok with settle args, after StateChanged.
                OnFieldSettled(stateTransition.FieldSettledEventArgs);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Only the measurement handler is unsubscribed here; the max-current handler stays
                // attached.
                vsmControllerMonitor.VsmControllerMeasurementUpdating -= VsmControllerMonitor_VsmControllerMeasurementUpdating;
                disposed = true;
            }
        }

        protected virtual void OnStateChanged(FieldControlStateChangedEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }

        protected virtual void OnFieldSettled(FieldSettledEventArgs e)
        {
            FieldSettled?.Invoke(this, e);
        }

        private void VsmControllerMonitor_VsmControllerMeasurementUpdating(object sender, VsmControllerMeasurementEventArgs e)
        {
            // The state controller updates the field control state before the measurement is updated with
            // new data
            e.VsmControllerMeasurement.FieldControlState = CurrentState.FieldControlState;
        }

        private void MpsMaxCurrentDetector_MpsMaxCurrentDetected(object sender, MpsMaxCurrentEventArgs e)
        {
            // Ensure that the settling state has timed out, so it can't trigger ok state
            // after it detects field is at final setpoint.
            FieldControlState previousState = CurrentState.FieldControlState;
            if (CurrentState == settlingState)
            {
                settlingState.Stop();
            }

            // Allow transition from fault state to fault state even, so that the most recent
            // exception can be pushed to clients
            FieldControlException exception = e.GetException();
            // Fault-to-Fault is allowed on purpose so the newest exception reaches clients.
            GoToNextState(new StateTransition(previousState, FieldControlState.Fault, exception));
        }
    }
}
