using System.ComponentModel;

using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// The programming modes for an Ls64X power supply
    /// </summary>
    [Scriptable]
    public enum ProgrammingMode
    {
        /// <summary>
        /// Description texts are shown as the choice labels in the settings screen.
        /// </summary>
        [Description("Internal")]
        Internal,
        [Description("External")]
        External,
        [Description("Sum")]
        Sum,
    }
}
