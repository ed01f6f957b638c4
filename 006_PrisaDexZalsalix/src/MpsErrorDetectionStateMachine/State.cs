namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
    /// <summary>A state of the magnet power supply's maximum-current detection.</summary>
    public abstract class State : IState
    {
        public MpsMaxCurrentState MpsMaxCurrentState { get; protected set; }

        public IMpsMaxCurrentDetector StateController { get; set; }

        public virtual void ExecuteEntryAction(StateTransition stateTransition)
        {
            // No entry action by default.
        }

        public abstract void VsmControllerMeasurementUpdated(VsmControllerMeasurement measurement);
    }
}
