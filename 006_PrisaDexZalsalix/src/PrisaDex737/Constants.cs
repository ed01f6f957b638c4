namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// The controller's protocol: what ends each line it sends, its field ranges and the names of
    /// its commands and queries (a query is the name followed by the question mark).
    /// </summary>
    public static class Constants
    {
        /// <summary>Each reply and packet line ends with these.</summary>
        public static readonly char[] IncomingTerminators = { '\r', '\n' };

        /// <summary>The field ranges by range number, widest first.</summary>
        public static readonly double[] FieldRangesInGauss = { 35000, 3500, 350 };

        public static class ScpiCommands
        {
            public const string StartRampCommand = "StartRamp";
            public const string StopRamp = "StopRamp";
            public const string StartCollection = "StartCollection";
            public const string StopCollection = "StopCollection";
            public const string MagnetFunction = "MagnetFunction";
            public const string LimitFunction = "LimitFunction";
            public const string FieldPidParams = "FieldPidParams";
            public const string FieldRangeMode = "FieldRangeMode";
            public const string FieldRange = "FieldRange";
            public const string DisableField = "DisableField";
            public const string SaturationPointForSimulationCommand = "SaturationPoint";
            public const string StarIdn = "*IDN";
            public const string QuestionMark = "?";
            public const string GetDiagnostic = "GetDiagnostic";
            public const string FieldMode = "FieldMode";
            public const string ZeroHallProbe = "ZeroHallProbe";
        }
    }
}
