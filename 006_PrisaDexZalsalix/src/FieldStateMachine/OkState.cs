using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix.FieldStateMachine
{
    /// <summary>
    /// State in which the field is stable at the destination setpoint, and is
    /// ready to perform measurements.
    /// </summary>
    public class OkState : State, IOkState
    {
        /// <summary>
        /// Ok has no entry action; the field is left as the previous state had it.
        /// </summary>
        public OkState()
        {
            FieldControlState = FieldControlState.OK;
        }
    }
}
