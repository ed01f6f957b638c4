using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// State in which the power supply is fully disabled.
    /// </summary>
    public class OffState : State, IOffState
    {
        private readonly IDisableFieldCommand disableFieldCommand;

        public OffState(IDisableFieldCommand disableFieldCommand)
        {
            this.disableFieldCommand = disableFieldCommand;
            FieldControlState = FieldControlState.Off;
        }

        /// <summary>
        /// Entering Off disables the field even when already off, so a repeat TurnOff resends the
        /// command.
        /// </summary>
        public override void ExecuteEntryAction(StateTransition stateTransition)
        {
            disableFieldCommand.DisableField();
        }
    }
}
