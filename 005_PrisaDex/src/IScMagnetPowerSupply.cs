namespace PrisaDex
{
    /// <summary>
    /// Instrument-level contract that the factory returns, carrying the persistent switch and
    /// quench members but no field ramp commands.
    /// </summary>
    public interface IScMagnetPowerSupply
        : MCSPlatformCommon.Drivers.IInstrument
    {
        PrisaDex.MLInfrastructure.Field FieldSetPoint { get; set; }
        PrisaDex.MLInfrastructure.Field Field { get; }
        double FieldConstantInTeslaPerAmp { get; set; }
        double MaxFieldControlCurrentInAmps { get; }
        double Current { get; set; }
        double CurrentRampRate { get; set; }
        double LastCurrentSetting { get; }
        bool PersistentSwitchEnabled { get; }
        bool EnableRampSegments { set; }
        PersistentSwitchState PersistentSwitchState { get; set; }
        double ComplianceVoltage { get; set; }

        void SetRampSegment(int segment, double current, double currentRampRate);

        void SetOutputLimits(double current, double voltage, double currentRampRate);

        double[] GetOutputLimits();

        /// <summary>
        /// One call sets whether the switch is used, its current, delay, ramp rate and quench
        /// detect rate together.
        /// </summary>
        void ConfigurePersistentSwitch(bool enabled, double current, double delay, double currentRampRate, double quenchDetectRate);

        bool QueryCurrentRampDone();

        bool QueryPersistentSwitchStable();

        void ConfigureOutput(bool onOff);

        void ClearError();

        int[] QueryErrorCodes();

        void SetQuenchDetection(bool enabled, double currentStepLimit);

        void SetDisplayMode(int mode);
    }
}
