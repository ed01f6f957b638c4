using System.Runtime.Serialization;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public class Ls643Settings : MagnetPowerSupplySettings
    {
        public Ls643Settings()
        {
            Model = Ls64XModel.Ls643;
            InstrumentSignature = "GALLEVEL,MODEL643";
            OutputCurrentLimitInAmps = 70;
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
            // Any object that is not Ls643Settings compares unequal, including the other model's
            // settings with identical values.
            if (!(other is Ls643Settings target))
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
