namespace PrisaDex.Zalsalix
{
    public interface IFieldRangeCommandQuery
    {
        bool IsAutoRange { get; }

        int CurrentRange { get; }

        void SetFieldManualRange(int range);

        void SetFieldAutoRange();

        int GetCurrentFieldRange();

        /// <summary>
        /// Maps a field in gauss to the range index auto range would pick.
        /// </summary>
        int GetExpectedRange(double fieldInGauss);

        int GetCurrentFieldRangeMode();
    }
}
