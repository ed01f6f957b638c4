using System;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// A machine state; transitions go through StateController.
    /// </summary>
    public interface IState : IDisposable
    {
        FieldControlState FieldControlState { get; }

        IStateController StateController { get; set; }

        void ExecuteEntryAction(StateTransition stateTransition);

        void TurnOff();

        void StartRamp(double destinationSetpoint, double rampRate, FieldRampMode fieldRampMode);

        void Stop();
    }
}
