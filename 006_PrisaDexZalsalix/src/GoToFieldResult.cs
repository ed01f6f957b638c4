using System;
using System.IO;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Defines the result of going to a field.
    /// </summary>
    public class GoToFieldResult
    {
        #region Static Fields and Constants

        /// <summary>
        /// Values are joined without quoting, so a value that contains a comma would shift the
        /// later columns.
        /// </summary>
        private const string Delimiter = ",";

        /// <summary>
        /// Gets a header text suitable for comma-separated files.
        /// </summary>
        public static string HeaderText => "Configuration file,Start,Finish,Actual[s],Start setpoint[G],Start field[G],Finish setpoint[G],Finish field[G],Ramp rate[G/s],Ramp mode,Dwell time[s],Timeout,Field excursion error";

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the magnet configuration filename.
        /// </summary>
        public string ConfigurationFilename { get; set; }

        /// <summary>
        /// Gets or sets the start date time.
        /// </summary>
        public DateTime StartDateTime { get; set; }

        /// <summary>
        /// Gets or sets the finish date time.
        /// </summary>
        public DateTime FinishDateTime { get; set; }

        /// <summary>
        /// Gets or sets the actual duration.
        /// </summary>
        public TimeSpan ActualDuration { get; set; }

        /// <summary>
        /// Gets or sets the preferred units.
        /// </summary>
        public FieldUnits PreferredUnits { get; set; }

        /// <summary>
        /// Gets or sets the start setpoint.
        /// </summary>
        public double StartSetpointInPreferredUnits { get; set; }

        /// <summary>
        /// Gets or sets the start field.
        /// </summary>
        public double StartFieldInPreferredUnits { get; set; }

        /// <summary>
        /// Gets or sets the finish setpoint.
        /// </summary>
        public double FinishSetpointInPreferredUnits { get; set; }

        /// <summary>
        /// Gets or sets the finish field.
        /// </summary>
        public double FinishFieldInPreferredUnits { get; set; }

        /// <summary>
        /// Gets or sets the ramp rate.
        /// </summary>
        public double FieldRampRateInPreferredUnitsPerSecond { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="FieldRampMode"/>.
        /// </summary>
        public FieldRampMode FieldRampMode { get; set; }

        /// <summary>
        /// Gets or sets the dwell time.
        /// </summary>
        public double DwellTime { get; set; }

        /// <summary>
        /// Gets or sets the timeout flag.
        /// </summary>
        public bool IsTimeout { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="FieldControlException"/>.
        /// </summary>
        public FieldControlException FieldControlException { get; set; }

        #endregion

        #region Methods

        public override string ToString()
        {
            // string.Empty at the front makes this a string concatenation from the first term. The
            // date and number formats follow the current culture.
            return
                // Configuration file
                string.Empty + Path.GetFileNameWithoutExtension(this.ConfigurationFilename) + Delimiter
                // Start
                + this.StartDateTime.ToString("G") + Delimiter
                // Finish
                + this.FinishDateTime.ToString("G") + Delimiter
                // Actual[s]
                + this.ActualDuration.TotalSeconds.ToString("F3") + Delimiter
                // Start setpoint [G]
                + this.PreferredUnits.ConvertTo(FieldUnits.Gauss, this.StartSetpointInPreferredUnits) + Delimiter
                // Start field [G]
                + this.PreferredUnits.ConvertTo(FieldUnits.Gauss, this.StartFieldInPreferredUnits) + Delimiter
                // Finish setpoint [G]
                + this.PreferredUnits.ConvertTo(FieldUnits.Gauss, this.FinishSetpointInPreferredUnits) + Delimiter
                // Finish field [G]
                + this.PreferredUnits.ConvertTo(FieldUnits.Gauss, this.FinishFieldInPreferredUnits) + Delimiter
                // Ramp rate [G/s]
                + this.PreferredUnits.ConvertTo(FieldUnits.Gauss, this.FieldRampRateInPreferredUnitsPerSecond) + Delimiter
                // Ramp mode
                + this.FieldRampMode.GetDescription() + Delimiter
                // Dwell time [s]
                + this.DwellTime.ToString() + Delimiter
                // Timeout
                + this.IsTimeout.ToString() + Delimiter
                // Field excursion error
                + this.FieldControlException;
        }

        #endregion
    }
}
