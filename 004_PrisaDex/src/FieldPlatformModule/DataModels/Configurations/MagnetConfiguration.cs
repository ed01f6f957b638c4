namespace PrisaDex
{
    using FluentValidation;
    using FluentValidation.Results;
    using MLInfrastructure.Models;
    using MLInfrastructure.Services;
    using Newtonsoft.Json;
    using System;
    using System.Runtime.Serialization;
    using System.Text;

    [DataContract(Namespace = "")]
    public class MagnetConfiguration : ModelBase

    {
        // Properties emptystring Defaults
        public const string DefaultPowerSupply = "";
        public const string DefaultMagnet = "";
        public const string DefaultPoleCap = "";
        public const string DefaultAirGap = "";
        public const string DefaultOptimization = "";

        // Parameter property holders
        private readonly MagnetConfigurationValidator validator;
        private string teslameter;
        private string powerSupply;
        private string magnet;
        private string poleCap;
        private string airGap;
        private string optimization;

        /// <summary>
        /// Json.NET builds instances through this constructor, so renaming a parameter changes
        /// which JSON property it binds to.
        /// </summary>
        [JsonConstructor]
        public MagnetConfiguration(
            string teslameter,
            string powerSupply = DefaultPowerSupply,
            string magnet = DefaultMagnet,
            string poleCap = DefaultPoleCap,
            string airGap = DefaultAirGap,
            string optimization = DefaultOptimization)
        {
            {
                this.Teslameter = teslameter;
                this.PowerSupply = powerSupply;
                this.Magnet = magnet;
                this.PoleCap = poleCap;
                this.AirGap = airGap;
                this.Optimization = optimization;

                // The validator is assigned after the property setters have run, so the
                // ValidateModel calls they trigger see a null validator and Validate returns an
                // empty result.
                this.validator = new MagnetConfigurationValidator();
            }
        }

        public MagnetConfiguration(MagnetConfiguration other)
        {
            {
                this.Teslameter = other.Teslameter;
                this.PowerSupply = other.PowerSupply;
                this.Magnet = other.Magnet;
                this.PoleCap = other.PoleCap;
                this.AirGap = other.AirGap;
                this.Optimization = other.Optimization;

                // As in the other constructor, validation does not take effect until the validator
                // exists, which is after every property is copied.
                this.validator = new MagnetConfigurationValidator();
            }
        }

        [DataMember]
        public string Teslameter
        {
            get => this.teslameter;
            set
            {
                // Validation reruns only when the value really changes, which is when SetProperty
                // returns true.
                if (this.SetProperty(ref this.teslameter, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public string PowerSupply
        {
            get => this.powerSupply;
            set
            {
                if (this.SetProperty(ref this.powerSupply, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public string Magnet
        {
            get => this.magnet;
            set
            {
                if (this.SetProperty(ref this.magnet, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public string PoleCap
        {
            get => this.poleCap;
            set
            {
                if (this.SetProperty(ref this.poleCap, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public string AirGap
        {
            get => this.airGap;
            set
            {
                if (this.SetProperty(ref this.airGap, value))
                {
                    this.ValidateModel();
                }
            }
        }

        [DataMember]
        public string Optimization
        {
            get => this.optimization;
            set
            {
                if (this.SetProperty(ref this.optimization, value))
                {
                    this.ValidateModel();
                }
            }
        }

        public MagnetConfiguration Copy()
        {
            // Uses the copy constructor, so the copy is Equal to this one and has the same hash code.
            return new MagnetConfiguration(this);
        }

        /// <summary>
        /// Joins the non-blank parts with underscores, skipping null or whitespace parts, for
        /// example "T1_PS2_M3". Optimization is appended with no trailing underscore.
        /// </summary>
        public override string ToString()
        {
            StringBuilder nameBuilder = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(this.Teslameter))
            {
                nameBuilder.Append(this.Teslameter + "_");
            }

            if (!string.IsNullOrWhiteSpace(this.PowerSupply))
            {
                nameBuilder.Append(this.PowerSupply + "_");
            }

            if (!string.IsNullOrWhiteSpace(this.Magnet))
            {
                nameBuilder.Append(this.Magnet + "_");
            }

            if (!string.IsNullOrWhiteSpace(this.PoleCap))
            {
                nameBuilder.Append(this.PoleCap + "_");
            }

            if (!string.IsNullOrWhiteSpace(this.AirGap))
            {
                nameBuilder.Append(this.AirGap + "_");
            }

            if (!string.IsNullOrWhiteSpace(this.Optimization))
            {
                nameBuilder.Append(this.Optimization);
            }

            // TrimEnd removes whitespace only, so a trailing underscore stays when Optimization is
            // blank, for example "T1_PS2_".
            return nameBuilder.ToString().TrimEnd();
        }

#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
        public override bool Equals(object obj)
#pragma warning restore CS0108 // Member hides inherited member; missing new keyword
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // This calls the private typed overload, which compares all six strings with ordinal
            // equality.
            return obj is MagnetConfiguration other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = (hash * 31) + (this.Teslameter?.GetHashCode() ?? 0);
                hash = (hash * 31) + (this.PowerSupply?.GetHashCode() ?? 0);
                hash = (hash * 31) + (this.Magnet?.GetHashCode() ?? 0);
                hash = (hash * 31) + (this.PoleCap?.GetHashCode() ?? 0);
                hash = (hash * 31) + (this.AirGap?.GetHashCode() ?? 0);
                hash = (hash * 31) + (this.Optimization?.GetHashCode() ?? 0);
                return hash;
            }
        }

        protected override ValidationResult Validate()
        {
            // Returns an empty result, which has no errors, while the validator is still null
            // during construction.
            return this.validator?.Validate(this) ?? new ValidationResult();
        }

        private bool Equals(MagnetConfiguration other)
        {
            return this.Teslameter == other.Teslameter
                && this.PowerSupply == other.PowerSupply
                && this.Magnet == other.Magnet
                && this.PoleCap == other.PoleCap
                && this.AirGap == other.AirGap
                && this.Optimization == other.Optimization;
        }
    }
}
