using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// State in which the field control error caused field to be disabled. 
    /// </summary>
    public class FaultState : State, IFaultState
    {
        private readonly IDisableFieldCommand disableFieldCommand;

        public FaultState(IDisableFieldCommand disableFieldCommand)
        {
            this.disableFieldCommand = disableFieldCommand;
            FieldControlState = FieldControlState.Fault;
        }

        /// <summary>
        /// Entering Fault always disables the field, including Fault-to-Fault transitions.
        /// </summary>
        public override void ExecuteEntryAction(StateTransition stateTransition)
        {
            disableFieldCommand.DisableField();
        }
    }
}
