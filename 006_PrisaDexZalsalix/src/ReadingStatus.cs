using System.ComponentModel;

namespace PrisaDex.Zalsalix
{
    public enum ReadingStatus
    {
        /// <summary>
        /// Description text gives the short label shown for each status.
        /// </summary>
        [Description("Ok")]
        Good,

        [Description("SIP")]
        SettleInProgress,

        [Description("OL")]
        Overload
    }
}
