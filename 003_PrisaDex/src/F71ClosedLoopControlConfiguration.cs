using System;
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.Linearization;
using Newtonsoft.Json;

namespace PrisaDex
{
    /// <summary>
    /// Entity for the teslameter specific closed loop control configuration.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class F71ClosedLoopControlConfiguration : ClosedLoopControlConfiguration
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="magnetConfiguration">The configuration of the magnet to which the teslameter belongs.</param>
        [JsonConstructor]
        public F71ClosedLoopControlConfiguration(MagnetConfiguration magnetConfiguration)
            : base(magnetConfiguration)
        {
            // Every instance built through this constructor, including JSON deserialization, marks
            // the magnet configuration as using this teslameter.
            MagnetConfiguration.Teslameter = "F71";
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="other">Other teslameter closed loop configuration.</param>
        public F71ClosedLoopControlConfiguration(F71ClosedLoopControlConfiguration other)
            : base(other)
        {
            if (other.Linearization != null)
            {
                // Clone is shallow: the new array is separate, but its elements are the same
                // references as in other.
                Linearization = (LinearizationDataPoint[])other.Linearization.Clone();
            }
            if (other.RawLinearization != null)
            {
                RawLinearization = (LinearizationData[])other.RawLinearization.Clone();
            }
        }

        /// <summary>
        /// Raw data retrieved from teslameter.
        /// </summary>
        [DataMember]
        public LinearizationData[] RawLinearization { get; set; }

        /// <summary>
        /// Linearization data points.
        /// </summary>
        [DataMember]
        public LinearizationDataPoint[] Linearization { get; set; }

        /// <inheritdoc />
        protected override string FilePrefix
        {
            // Keeps saved files of this configuration apart from other field control
            // configurations.
            get { return "F71_ClosedLoop"; }
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var other = obj as F71ClosedLoopControlConfiguration;
            return other != null && Equals(other);
        }

        /// <inheritdoc />
        public override FieldControlConfiguration Copy()
        {
            // Goes through the copy constructor so the linearization arrays are duplicated rather
            // than shared.
            return new F71ClosedLoopControlConfiguration(this);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hash comes only from the base, so configurations that differ only in linearization
            // share a hash, which stays consistent with Equals.
            return base.GetHashCode();
        }

        private bool Equals(F71ClosedLoopControlConfiguration other)
        {
            var result = base.Equals(other);
            // Both arrays null, or both present with the same length, counts as a match; one null
            // and one not makes the configurations unequal.
            result &= Linearization == null && other.Linearization == null || Linearization != null && other.Linearization != null && Linearization.Length == other.Linearization.Length;
            result &= RawLinearization == null && other.RawLinearization == null || RawLinearization != null && other.RawLinearization != null && RawLinearization.Length == other.RawLinearization.Length;
            if (result && Linearization != null && other.Linearization != null)
            {
                // Compares element by element and stops at the first mismatch; lengths were
                // already checked equal, so indexing other stays in range.
                for (var i = 0; i < Linearization.Length && result; result &= (Linearization[i].Equals(other.Linearization[i])), i++) { }
            }
            if (result && RawLinearization != null && other.RawLinearization != null)
            {
                for (int i = 0; i < RawLinearization.Length && result; result &= (RawLinearization[i].Equals(other.RawLinearization[i])), i++) { }
            }

            return result;
        }
    }
}
