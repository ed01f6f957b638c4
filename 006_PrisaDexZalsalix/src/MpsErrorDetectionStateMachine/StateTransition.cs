namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
    /// <summary>
    /// Names the state to move to; it carries nothing else and cannot change once built.
    /// </summary>
    public class StateTransition
    {
        public StateTransition(MpsMaxCurrentState nextState) => NextState = nextState;

        public MpsMaxCurrentState NextState { get; }
    }
}
