using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public class Ls648Settings : MagnetPowerSupplySettings
    {
        public Ls648Settings()
        {
            Model = Ls64XModel.Ls648;
            InstrumentSignature = "GALLEVEL,MODEL648";
            OutputCurrentLimitInAmps = 135;
            OutputCurrentRampRateInAmpsPerSecond = 50;
            OutputCurrentRampRateLimitInAmpsPerSecond = 50;
            // The first segment starts at the model's current limit and ramp rate, and the other
            // four are zeroed, so the array length matches the five segments the driver
            // configures.
            RampSegmentCurrentsInAmps = new[] { OutputCurrentLimitInAmps, 0, 0, 0, 0 };
            RampSegmentRatesInAmpsPerSecond = new[] { OutputCurrentRampRateInAmpsPerSecond, 0, 0, 0, 0 };
            EnableRampSegments = false;
        }

        [DataMember]
        public Ls64XModel Model { get; set; }

        public override bool Equals(object other)
        {
            // Any object that is not Ls648Settings compares unequal, including the other model's
            // settings with identical values.
            if (!(other is Ls648Settings target))
            {
                return false;
            }

            return base.Equals(target) && Model == target.Model;
        }

        /// <summary>
        /// The hash comes from the base per-instance id, so equal settings can still hash
        /// differently; do not rely on these as dictionary keys by value.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode();
    }
}
