using log4net.Layout;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// A pattern layout whose header is the <see cref="GoToFieldResult"/> header text.
    /// </summary>
    public class GoToFieldResultLogPatternLayout : PatternLayout
    {
        #region Properties

        public override string Header
        {
            get
            {
                // The trailing CRLF puts the header on its own row above the first data line.
                return GoToFieldResult.HeaderText + "\r\n";
            }
        }

        #endregion Properties
    }
}
