using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// The field values and the setpoint are in PreferredUnits. ProgramVoltage is in volts.
    /// </summary>
    public class FieldMeasurement
    {
        public bool NoHallProbe { get; set; }
        public FieldUnits PreferredUnits { get; set; }
        public double FieldInPreferredUnits { get; set; }
        public ReadingStatus FieldReadingStatus { get; set; }
        public int FieldRange { get; set; }
        public double FieldSetpointInPreferredUnits { get; set; }
        public bool FieldSetpointRampInProgress { get; set; }
        public double ProgramVoltage { get; set; }
        public bool RampDone { get; set; }
    }
}
