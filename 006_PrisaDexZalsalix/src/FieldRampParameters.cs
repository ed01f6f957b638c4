using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Defines the field ramp parameters (time constant and alpha).
    /// </summary>
    [DataContract(Namespace = "")]
    public class FieldRampParameter
    {
        public override int GetHashCode() { return typeof(FieldRampParameter).GetHashCode(); }

        /// <summary>
        /// Gets or sets the time constant.
        /// </summary>
        [DataMember]
        public double TimeConstant { get; set; }

        /// <summary>
        /// Gets or sets alpha.
        /// </summary>
        [DataMember]
        public double Alpha { get; set; }

        /// <summary>
        /// Creates a deep copy.
        /// </summary>
        public FieldRampParameter Copy()
        {
            // Both members are doubles, so copying them field by field gives a fully independent
            // copy.
            return new FieldRampParameter { Alpha = this.Alpha, TimeConstant = this.TimeConstant };
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            // Exact type match is required, so an instance of a derived type is never equal to a
            // base instance.
            if (other.GetType() != this.GetType())
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return this.Equals((FieldRampParameter)other);
        }

        /// <summary>
        /// Implement bespoke comparison of important members.
        /// </summary>
        /// <returns>
        /// True if equal.
        /// </returns>
        private bool Equals(FieldRampParameter other)
        {
            // Comparison goes through MathHelper.AreEqual rather than ==, so both values are
            // compared through that helper on each side.
            return MathHelper.AreEqual(this.Alpha, other.Alpha)
                && MathHelper.AreEqual(this.TimeConstant, other.TimeConstant);
        }
    }

    /// <summary>
    /// A dictionary associating <see cref="FieldRampMode"/>s with <see cref="FieldRampParameter"/>s.
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "FieldRampParameter")]
    public class FieldRampParameters : Dictionary<FieldRampMode, FieldRampParameter>
    {
        public static FieldRampParameters Default
        {
            get
            {
                // A new dictionary is built on every access, so callers can change the result
                // without affecting later reads of Default.
                return new FieldRampParameters
                {
                    { FieldRampMode.Normal, new FieldRampParameter { TimeConstant = 0.001, Alpha = 1.0 } },
                    { FieldRampMode.Fast, new FieldRampParameter { TimeConstant = 0.001, Alpha = 1.0 } },
                    { FieldRampMode.NoOvershoot, new FieldRampParameter { TimeConstant = 0.3, Alpha = 1.0 } }
                };
            }
        }

        /// <summary>
        /// Equals compares contents, so all instances share one hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return typeof(FieldRampParameters).GetHashCode();
        }

        /// <summary>
        /// Make a deep copy of the given instance
        /// </summary>
        public FieldRampParameters Copy()
        {
            FieldRampParameters copy = new FieldRampParameters();

            foreach (KeyValuePair<FieldRampMode, FieldRampParameter> pair in this)
            {
                // Each value is copied as well, so editing a copied parameter never changes the
                // source dictionary.
                copy[pair.Key] = pair.Value.Copy();
            }

            return copy;
        }

        public override bool Equals(object other)
        {
            if (other == null) { return false; }
            if (other.GetType() != this.GetType()) { return false; }
            if (ReferenceEquals(this, other)) { return true; }
            return Equals((FieldRampParameters)other);
        }

        private bool Equals(FieldRampParameters other)
        {
            // Equal counts plus every key of this instance being found in the other means the two
            // key sets match. An empty pair of dictionaries is equal.
            bool areEqual = this.Count == other.Count;
            foreach (KeyValuePair<FieldRampMode, FieldRampParameter> pair in this)
            {
                if (areEqual && other.ContainsKey(pair.Key))
                {
                    // The cast to object makes this call the public override, which checks for
                    // null and type before comparing values.
                    areEqual = ((object)pair.Value).Equals(other[pair.Key]);
                }
                else { return false; }
            }
            return areEqual;
        }
    }
}
