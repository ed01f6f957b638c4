using System;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    public interface IStateController : IDisposable
    {
        event EventHandler<FieldControlStateChangedEventArgs> StateChanged;

        event EventHandler<FieldSettledEventArgs> FieldSettled;

        /// <summary>
        /// Gets the current field control state.
        /// </summary>
        IState CurrentState { get; }

        void Start(FieldControlState initialState);

        void TurnOff();

        void StartRamp(double destinationSetpoint, double rampRate, FieldRampMode fieldRampMode);

        void Stop();

        /// <summary>
        /// Runs the entry action, then switches state and raises events.
        /// </summary>
        void GoToNextState(StateTransition stateTransition);
    }
}
