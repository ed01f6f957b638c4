namespace PrisaDex
{
    /// <summary>
    /// Front panel display modes that Ls625Settings.DisplayMode holds (0 shows current, 1 shows
    /// field); Undefined leaves the choice unmade.
    /// </summary>
    public static class PrisaDexDisplayMode
    {
        public const int Undefined = -1;
    }
}
