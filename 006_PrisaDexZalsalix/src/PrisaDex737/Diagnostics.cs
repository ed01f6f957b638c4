using System.ComponentModel;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Member order fixes each reading's numeric value, starting at zero, so inserting or
    /// reordering entries shifts every value after the change.
    /// </summary>
    public enum Diagnostics
    {
        /// <summary>
        /// The Description text is the display label with its unit in brackets, so renaming a
        /// member leaves the shown label unchanged.
        /// </summary>
        [Description("Raw Hall Voltage [V]")]
        RawHallVoltage = 0,

        [Description("Unfiltered Field Reading [G]")]
        UnfilteredFieldReading,

        [Description("Hall Temperature Sensor Resistance [Ohm]")]
        HallTemperatureSensorResistance,

        [Description("Hall Temperature [C]")]
        HallTemperatureInCelsius,

        [Description("Hall Probe Offset [V]")]
        HallProbeOffsetVoltage,

        [Description("Phase Between Sample Drive Voltage and Position [deg]")]
        PhaseBetweenSampleDriveVoltageAndPositionInDegrees,

        [Description("X In-Phase Voltage [V]")]
        XInPhaseVoltage,

        [Description("X Out-of-Phase Voltage [V]")]
        XOutOfPhaseVoltage,

        [Description("Y In-Phase Voltage [V]")]
        YInPhaseVoltage,

        [Description("Y Out-of-Phase Volatage[V]")]
        YOutOfPhaseVoltage,

        [Description("Head DC Counts")]
        HeadDcCounts,

        [Description("Head Vibration Amplitude [mm]")]
        HeadVibrationAmplitudeInMillimeter,

        [Description("Sample Drive Voltage [V]")]
        SampleDriveVoltage,

        [Description("Field Program Voltage [V]")]
        FieldProgramVoltage,

        [Description("Average Accelerometer Voltage [V]")]
        AverageAccelerometerVoltage,

        [Description("Head Vibration Set Point [mm]")]
        HeadVibrationSetpointInMillimeter,
    }
}
