namespace PrisaDex.Zalsalix
{
    public interface IGoToFieldResultLogger
    {
        /// <summary>
        /// Records one GoToField result.
        /// </summary>
        void Log(GoToFieldResult goToFieldResult);
    }
}
