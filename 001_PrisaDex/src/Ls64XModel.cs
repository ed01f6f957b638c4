namespace PrisaDex
{
    /// <summary>
    /// Various models of the 64X family of power supplies.
    /// </summary>
    public enum Ls64XModel
    {
        /// <summary>
        /// Listed with the display names in the settings view model's model choices.
        /// </summary>
        Ls643,
        Ls648
    }
}
