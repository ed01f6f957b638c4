using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Marked for script access, so renaming members may break scripts.
    /// </summary>
    [Scriptable]
    public enum FieldMode
    {
        [Description("Disabled")]
        Disabled = 0,
        [Description("Open Loop")]
        OpenLoop = 1,
        [Description("Closed Loop")]
        ClosedLoop = 2,
        [Description("Manual")]
        Manual = 3
    }
}
