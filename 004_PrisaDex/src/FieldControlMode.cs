using System.ComponentModel;

namespace PrisaDex
{
    /// <summary>
    /// The Description text is what users see for each mode.
    /// </summary>
    public enum FieldControlMode
    {
        [Description("No Overshoot")]
        NoOvershoot = 0,
        [Description("Fast")]
        Fast = 1,
        [Description("PID Control")]
        PidControl = 2
    }
}
