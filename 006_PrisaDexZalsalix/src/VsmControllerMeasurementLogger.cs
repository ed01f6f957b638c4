using log4net;
using PrisaDex.Zalsalix;
using System;
using System.Collections.Generic;
using log4net.Appender;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Writes measurement rows, with a header, to the log4net measurement log.
    /// </summary>
    public class VsmControllerMeasurementLogger : IVsmControllerMeasurementLogger
    {
        private readonly ILog log;

        public VsmControllerMeasurementLogger(ILog log)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            // The layout is replaced before the header is logged, so the appender uses the new
            // layout from its first entry.
            ChangeLayoutToEnableWriteHeaderOnRolling();
            this.log.Info(VsmControllerMeasurement.HeaderText);
        }

        public void Log(VsmControllerMeasurement measurement)
        {
            log.Info(measurement.ToString());
        }

        private void ChangeLayoutToEnableWriteHeaderOnRolling()
        {
            // Only an appender named "MeasurementAppender" that is a RollingFileAppender receives
            // the layout that writes the header on roll-over; any other appender is left
            // unchanged.
            IEnumerable<IAppender> iterator = global::log4net.LogManager.GetRepository().GetAppenders();
            foreach (IAppender log4NetMeasurementLoggerAppender in iterator)
            {
                if (log4NetMeasurementLoggerAppender.Name == "MeasurementAppender")
                {
                    RollingFileAppender rollingFileAppender = log4NetMeasurementLoggerAppender as RollingFileAppender;
                    if (rollingFileAppender != null)
                    {
                        rollingFileAppender.Layout = new MeasurementLogPatternLayout("%message%newline");
                    }
                }
            }
        }
    }
}
