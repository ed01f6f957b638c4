using System;

namespace PrisaDex.Zalsalix
{
    public class FieldAveragingDoneEventArgs : EventArgs
    {
        /// <summary>
        /// AveragedField is in oersted. FieldRange and the timestamp come from the newest reading
        /// in the window.
        /// </summary>
        public FieldAveragingDoneEventArgs(double averagedField, int fieldRange, DateTime dateTime)
        {
            AveragedField = averagedField;
            DateTime = dateTime;
            FieldRange = fieldRange;
        }

        public double AveragedField { get; }
        public int FieldRange { get; }
        public DateTime DateTime { get; }
    }
}
