using System;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// Carries the new state and, for fault transitions, the exception that caused it; Exception is
    /// null otherwise.
    /// </summary>
    public class FieldControlStateChangedEventArgs : EventArgs
    {
        public FieldControlStateChangedEventArgs(FieldControlState fieldControlState, Exception exception = null)
        {
            FieldControlState = fieldControlState;
            Exception = exception;
        }

        public FieldControlState FieldControlState { get; }

        public Exception Exception { get; }
    }
}
