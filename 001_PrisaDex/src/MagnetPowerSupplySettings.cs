using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public abstract class MagnetPowerSupplySettings
    {
        protected MagnetPowerSupplySettings()
        {
        }

        [DataMember]
        public double OutputCurrentLimitInAmps { get; set; }

        [DataMember]
        public bool ApplyOutputLimits { get; set; }

        [DataMember]
        public double OutputCurrentRampRateLimitInAmpsPerSecond { get; set; }

        [DataMember]
        public double OutputCurrentRampRateInAmpsPerSecond { get; set; }

        [DataMember]
        public bool ApplyOutputCurrentRampRateInAmpsPerSecond { get; set; }

        [DataMember]
        public ProgrammingMode ProgrammingMode { get; set; }

        [DataMember]
        public bool ApplyProgrammingMode { get; set; }

        [DataMember]
        public double[] RampSegmentCurrentsInAmps { get; set; }

        [DataMember]
        public double[] RampSegmentRatesInAmpsPerSecond { get; set; }

        [DataMember]
        public bool EnableRampSegments { get; set; }

        [DataMember]
        public bool ApplyEnableRampSegments { get; set; }

        /// <summary>
        /// InstrumentSignature has no DataMember attribute, so it is not serialized; it is set by
        /// the model constructors and by CopyFrom.
        /// </summary>
        public string InstrumentSignature { get; protected set; }

        // Equality compares mutable values, so all instances share one hash code.
        public override int GetHashCode() => typeof(MagnetPowerSupplySettings).GetHashCode();

        public override bool Equals(object other)
        {
            if (!(other is MagnetPowerSupplySettings target))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Doubles are compared with AreEqual rather than ==, and the segment arrays are
            // compared element by element. InstrumentSignature takes no part in equality.
            return OutputCurrentLimitInAmps.AreEqual(target.OutputCurrentLimitInAmps) &&
                   ApplyOutputLimits == target.ApplyOutputLimits && OutputCurrentRampRateLimitInAmpsPerSecond
                       .AreEqual(target.OutputCurrentRampRateLimitInAmpsPerSecond) && OutputCurrentRampRateInAmpsPerSecond
                       .AreEqual(target.OutputCurrentRampRateInAmpsPerSecond) &&
                   ApplyOutputCurrentRampRateInAmpsPerSecond == target.ApplyOutputCurrentRampRateInAmpsPerSecond &&
                   ProgrammingMode == target.ProgrammingMode &&
                   ApplyProgrammingMode == target.ApplyProgrammingMode && RampSegmentCurrentsInAmps.SequenceEqual(target
                       .RampSegmentCurrentsInAmps) && RampSegmentRatesInAmpsPerSecond.SequenceEqual(target
                       .RampSegmentRatesInAmpsPerSecond) && EnableRampSegments == target.EnableRampSegments &&
                   ApplyEnableRampSegments == target.ApplyEnableRampSegments;
        }

        /// <summary>
        /// Copies values in place. Segment arrays are copied into this object's existing arrays, so
        /// both arrays must already be at least as long as the source arrays, or CopyTo throws.
        /// </summary>
        public void CopyFrom(MagnetPowerSupplySettings target)
        {
            OutputCurrentLimitInAmps = target.OutputCurrentLimitInAmps;
            OutputCurrentRampRateLimitInAmpsPerSecond = target.OutputCurrentRampRateLimitInAmpsPerSecond;
            OutputCurrentRampRateInAmpsPerSecond = target.OutputCurrentRampRateInAmpsPerSecond;
            ApplyOutputLimits = target.ApplyOutputLimits;
            ApplyOutputCurrentRampRateInAmpsPerSecond = target.ApplyOutputCurrentRampRateInAmpsPerSecond;
            ProgrammingMode = target.ProgrammingMode;
            ApplyProgrammingMode = target.ApplyProgrammingMode;
            EnableRampSegments = target.EnableRampSegments;
            ApplyEnableRampSegments = target.ApplyEnableRampSegments;
            InstrumentSignature = target.InstrumentSignature;
            target.RampSegmentCurrentsInAmps.CopyTo(RampSegmentCurrentsInAmps, 0);
            target.RampSegmentRatesInAmpsPerSecond.CopyTo(RampSegmentRatesInAmpsPerSecond, 0);
        }
    }
}
