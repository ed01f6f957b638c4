using System.ComponentModel;

namespace PrisaDex
{
    /// <summary>
    /// The values match the sign of the target field, but the code picks that sign from a switch
    /// and never casts from this enum.
    /// </summary>
    public enum PermanentMagnetFieldState
    {
        [Description("Normal field")]
        Normal = 1,
        [Description("No field")]
        Zero = 0,
        [Description("Reversed field")]
        Reversed = -1
    }
}
