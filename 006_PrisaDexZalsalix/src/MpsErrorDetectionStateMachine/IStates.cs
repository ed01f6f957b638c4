namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
    /// <summary>
    /// Marker interfaces, one for each state of the MPS error detection machine; they add nothing
    /// to IState.
    /// </summary>
    public interface IOkState : IState
    {
    }

    public interface IArmingState : IState
    {
    }

    public interface IFaultState : IState
    {
    }
}
