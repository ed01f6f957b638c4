using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
    /// <summary>
    /// Params used by the simulator driver to vary its simulation behaviors.
    /// Any new params added here must be also added in SimulatorModeParamsUserControl.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SimulatorModeParams : System.IEquatable<SimulatorModeParams>
    {
        /// <summary>
        /// Each access builds a fresh instance, so callers may mutate the result without affecting
        /// later defaults. Fields not listed stay at their type defaults (0, false, first enum
        /// member).
        /// </summary>
        public static SimulatorModeParams Default
        {
            get
            {
                // Zero for the SecondsTo* counters is the value used here for the no-failure
                // baseline.
                return new SimulatorModeParams
                {
                    FieldLagInSeconds = 0.1,
                    FieldNoiseInGauss = 0.5,
                    FieldControlErrorOnGoToTarget = FieldControlError.None,
                    NoProbe = false,
                    SecondsToMaxCurrent = 0,
                    SecondsToThrowExceptionOnRead = 0,
                    SecondsToThrowExceptionOnWrite = 0,
                    SecondsToThrowExceptionOnBytesAvailable = 0,
                };
            }
        }

        [DataMember]
        public int StartupFieldRange { get; set; }

        [DataMember]
        public FieldRangeMode StartupFieldRangeMode { get; set; }

        [DataMember]
        public double StartupSetpointInGauss { get; set; }

        [DataMember]
        public FieldMode StartupFieldMode { get; set; }

        [DataMember]
        public double FieldLagInSeconds { get; set; }

        [DataMember]
        public double FieldNoiseInGauss { get; set; }

        [DataMember]
        public bool NoProbe { get; set; }

        [DataMember]
        public int SecondsToMaxCurrent { get; set; }

        [DataMember]
        public FieldControlError FieldControlErrorOnGoToTarget { get; set; }

        [DataMember]
        public int SecondsToThrowExceptionOnWrite { get; set; }

        [DataMember]
        public int SecondsToThrowExceptionOnRead { get; set; }

        [DataMember]
        public int SecondsToThrowExceptionOnBytesAvailable { get; set; }

        [DataMember]
        public double ProgramVoltage { get; set; }

        [DataMember]
        public double SaturationFieldInGauss { get; set; }

        [DataMember]
        public bool ForceDecryptionErrorOnGetDiagnosticQuery { get; set; }//To Test VsmControllerErrorDetectionStateMachine

        /// <summary>
        /// Shallow copy; every member is a value type or enum, so the copy shares no mutable state
        /// with the source.
        /// </summary>
        public SimulatorModeParams Copy()
        {
            return (SimulatorModeParams)MemberwiseClone();
        }

        /// <summary>
        /// Doubles compare through MathHelper.AreEqual with 5 as the last argument rather than
        /// exact equality; enums, ints and bools compare exactly.
        /// </summary>
        public bool Equals(SimulatorModeParams other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Any new DataMember must be added here and in GetHashCode, or edited params may
            // compare equal to the old ones.
            return StartupFieldRange == other.StartupFieldRange &&
                   StartupFieldRangeMode == other.StartupFieldRangeMode &&
                   MathHelper.AreEqual(StartupSetpointInGauss, other.StartupSetpointInGauss, 5) &&
                   StartupFieldMode == other.StartupFieldMode &&
                   MathHelper.AreEqual(FieldLagInSeconds, other.FieldLagInSeconds, 5) &&
                   MathHelper.AreEqual(FieldNoiseInGauss, other.FieldNoiseInGauss, 5) &&
                   NoProbe == other.NoProbe &&
                   SecondsToMaxCurrent == other.SecondsToMaxCurrent &&
                   FieldControlErrorOnGoToTarget == other.FieldControlErrorOnGoToTarget &&
                   SecondsToThrowExceptionOnWrite == other.SecondsToThrowExceptionOnWrite &&
                   SecondsToThrowExceptionOnRead == other.SecondsToThrowExceptionOnRead &&
                   SecondsToThrowExceptionOnBytesAvailable == other.SecondsToThrowExceptionOnBytesAvailable &&
                   MathHelper.AreEqual(ProgramVoltage, other.ProgramVoltage, 5) &&
                   MathHelper.AreEqual(SaturationFieldInGauss, other.SaturationFieldInGauss, 5) &&
                   ForceDecryptionErrorOnGetDiagnosticQuery == other.ForceDecryptionErrorOnGetDiagnosticQuery;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type match keeps a derived instance from comparing equal to a base instance.
            return obj.GetType() == GetType() && Equals((SimulatorModeParams)obj);
        }

        /// <summary>
        /// Doubles hash by exact bits while Equals compares them with a tolerance, so two instances
        /// that Equals accepts can still hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            // Overflow in the multiply is expected and wraps instead of throwing.
            unchecked
            {
                // Each step multiplies the running value by the prime 397 and XORs in the next
                // member, so member order affects the result.
                var hashCode = StartupFieldRange;
                hashCode = (hashCode * 397) ^ (int)StartupFieldRangeMode;
                hashCode = (hashCode * 397) ^ StartupSetpointInGauss.GetHashCode();
                hashCode = (hashCode * 397) ^ (int)StartupFieldMode;
                hashCode = (hashCode * 397) ^ FieldLagInSeconds.GetHashCode();
                hashCode = (hashCode * 397) ^ FieldNoiseInGauss.GetHashCode();
                hashCode = (hashCode * 397) ^ NoProbe.GetHashCode();
                hashCode = (hashCode * 397) ^ SecondsToMaxCurrent;
                hashCode = (hashCode * 397) ^ (int)FieldControlErrorOnGoToTarget;
                hashCode = (hashCode * 397) ^ SecondsToThrowExceptionOnWrite;
                hashCode = (hashCode * 397) ^ SecondsToThrowExceptionOnRead;
                hashCode = (hashCode * 397) ^ SecondsToThrowExceptionOnBytesAvailable;
                hashCode = (hashCode * 397) ^ ProgramVoltage.GetHashCode();
                hashCode = (hashCode * 397) ^ SaturationFieldInGauss.GetHashCode();
                hashCode = (hashCode * 397) ^ ForceDecryptionErrorOnGetDiagnosticQuery.GetHashCode();
                return hashCode;
            }
        }
    }
}
