using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Plain holder for one crest-factor reading per axis, exposed to scripting.
    /// </summary>
    [Scriptable]
    public class AllAxesCrestFactors
    {
        [Scriptable]
        public double X { get; set; }

        [Scriptable]
        public double Y { get; set; }

        [Scriptable]
        public double Z { get; set; }
    }
}
