using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex
{
    /// <summary>
    /// FieldControlParam defines the PID of the magnet coil and the controller's
    /// feedback-loop bandwidth.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FieldControlParam
    {

        [DataMember]
        public double P { get; set; }

        [DataMember]
        public double I { get; set; }

        [DataMember]
        public double D { get; set; }

        [DataMember]
        public double BandWidth { get; set; }

        #region Equals
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is FieldControlParam fieldControlParam &&
                   Equals(fieldControlParam);
        }

        public override int GetHashCode()
        {
            // ReSharper disable once NonReadonlyMemberInGetHashCode
            unchecked
            {
                // ReSharper disable once NonReadonlyMemberInGetHashCode
                int hash = P.GetHashCode();
                // ReSharper disable once NonReadonlyMemberInGetHashCode
                hash = (hash * 397) ^ I.GetHashCode();
                // ReSharper disable once NonReadonlyMemberInGetHashCode
                hash = (hash * 397) ^ D.GetHashCode();
                // ReSharper disable once NonReadonlyMemberInGetHashCode
                hash = (hash * 397) ^ BandWidth.GetHashCode();
                return hash;
            }
        }

        private bool Equals(FieldControlParam other)
        {
            // Exact double comparison is used here, unlike the tolerant AreEqual in the other
            // models, so values that differ by rounding are not equal.
            return P == other.P
            && I == other.I
            && D == other.D
            && BandWidth == other.BandWidth;
        }
        #endregion
    }
}
