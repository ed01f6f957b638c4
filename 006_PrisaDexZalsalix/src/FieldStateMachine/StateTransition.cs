using System;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// Only one payload is set, depending on the constructor used; the other payload properties
    /// stay null.
    /// </summary>
    public class StateTransition
    {
        public StateTransition(FieldControlState previousState, FieldControlState nextState)
        {
            PreviousState = previousState;
            NextState = nextState;
        }

        public StateTransition(FieldControlState previousState, FieldControlState nextState, SetpointRampEventArgs setpointRampEventArgs) : this(previousState, nextState)
        {
            SetpointRampEventArgs = setpointRampEventArgs;
        }

        public StateTransition(FieldControlState previousState, FieldControlState nextState, Exception exception) : this(previousState, nextState)
        {
            Exception = exception;
        }

        /// <summary>
        /// Payload used for Settling to Ok, which makes the controller raise FieldSettled.
        /// </summary>
        public StateTransition(FieldControlState previousState, FieldControlState nextState, FieldSettledEventArgs e) : this(previousState, nextState)
        {
            FieldSettledEventArgs = e;
        }

        public FieldControlState PreviousState { get; }

        public FieldControlState NextState { get; }

        public FieldSettledEventArgs FieldSettledEventArgs { get; }

        public SetpointRampEventArgs SetpointRampEventArgs { get; }

        public Exception Exception { get; }
    }
}
