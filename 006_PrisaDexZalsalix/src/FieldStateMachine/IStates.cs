namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// Marker interfaces, one for each state of the field state machine; they add nothing to
    /// IState.
    /// </summary>
    public interface IOffState : IState
    {
    }

    public interface IRampingState : IState
    {
    }

    public interface ISettlingState : IState
    {
    }

    public interface IOkState : IState
    {
    }

    public interface IFaultState : IState
    {
    }
}
