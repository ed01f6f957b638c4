namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
    /// <summary>
    /// Ok, Arming and Fault are the detector's states.
    /// </summary>
    public enum MpsMaxCurrentState
    {
        Ok,
        Arming,
        Fault
    }

    public interface IState
    {
        MpsMaxCurrentState MpsMaxCurrentState { get; }
        /// <summary>
        /// Set by the detector so that a state can request the next transition.
        /// </summary>
        IMpsMaxCurrentDetector StateController { get; set; }

        void ExecuteEntryAction(StateTransition stateTransition);
        void VsmControllerMeasurementUpdated(VsmControllerMeasurement measurement);
    }
}
