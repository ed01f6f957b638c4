using System;
using log4net;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Logs results of a <see cref="GoToFieldResult"/>.
    /// </summary>
    public class GoToFieldResultLogger : IGoToFieldResultLogger
    {
        #region Instance Fields

        private readonly ILog log;

        #endregion

        public GoToFieldResultLogger(ILog log)
        {
            // Failing here means a missing logger is reported when the object is built, not when
            // the first result is logged.
            if (log == null) { throw new ArgumentNullException(nameof(log)); }
            this.log = log;
        }

        #region Methods

        public void Log(GoToFieldResult goToFieldResult)
        {
            // Each result becomes one info line. The column header comes from the layout and is
            // not written here.
            this.log.Info(goToFieldResult.ToString());
        }

        #endregion
    }
}
