using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Holds one field reading per axis plus the overall magnitude, exposed to scripting.
    /// </summary>
    [Scriptable]
    public class AllAxesFields
    {
        [Scriptable]
        public Field Magnitude { get; set; }
        
        [Scriptable]
        public Field X { get; set; }

        [Scriptable]
        public Field Y { get; set; }

        [Scriptable]
        public Field Z { get; set; }
    }
}
