using PrisaDex.Zalsalix.FieldStateMachine;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Descriptions hold the user-facing text; keep the members' order stable, since
    /// SimulatorModeParams hashes the cast int.
    /// </summary>
    public enum FieldControlError
    {
        [System.ComponentModel.Description("No error")]
        None,

        [System.ComponentModel.Description("No Hall probe")]
        NoHallProbe,

        [System.ComponentModel.Description("Unreachable field")]
        UnreachableField,

        [System.ComponentModel.Description("Misplaced Hall probe")]
        MisplacedProbe,

        [System.ComponentModel.Description("Noisy field")]
        NoisyField,

        [System.ComponentModel.Description("Power supply at maximum current")]
        MpsMaxCurrent,
        [System.ComponentModel.Description("Disruptive field")]
        DisruptiveField,

        [System.ComponentModel.Description("Unknown error")]
        UnknownError
    }

    public enum FieldControlMode
    {
        NoOvershoot,
        Fast
    }

    /// <summary>
    /// The simulator hashes this by its cast int, so reordering changes stored hashes.
    /// </summary>
    public enum FieldMode
    {
        Disabled,
        OpenLoop,
        ClosedLoop,
        Hold,
        Balance,
        ManualUni
    }

    /// <summary>
    /// Passed through to the ramp and time-constant calculations.
    /// </summary>
    public enum FieldRampMode
    {
        /// <summary>
        /// Overshoots  and returns to the destination setpoint.
        /// </summary>
        Normal,

        /// <summary>
        /// Does not overshoot and returns to the destination setpoint.
        /// </summary>
        NoOvershoot,

        /// <summary>
        /// Uses the mode's own time constant, not an automatic one.
        /// </summary>
        Fast
    }

    /// <summary>
    /// Cast to int in SimulatorModeParams hashing.
    /// </summary>
    public enum FieldRangeMode
    {
        Manual,
        Auto
    }
}
