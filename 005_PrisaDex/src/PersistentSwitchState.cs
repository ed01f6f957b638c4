namespace PrisaDex
{
    /// <summary>
    /// Marked scriptable so scripts can read and set the switch state.
    /// </summary>
    [PrisaDex.MLInfrastructure.Scriptable]
    public enum PersistentSwitchState
    {
        Off,
        On,
        /// <summary>
        /// Warming and Cooling are transition states between Off and On.
        /// </summary>
        Warming,
        Cooling
    }
}
