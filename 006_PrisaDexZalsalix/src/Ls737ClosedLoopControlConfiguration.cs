using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Specifies the configuration of a teslameter.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class Ls737ClosedLoopControlConfiguration : ClosedLoopControlConfiguration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Ls737ClosedLoopControlConfiguration"/> class.
        /// </summary>
        /// <param name="magnetConfiguration">
        /// The magnet configuration.
        /// </param>
        [JsonConstructor]
        public Ls737ClosedLoopControlConfiguration(MagnetConfiguration magnetConfiguration) : base(magnetConfiguration)
        {
            // Building through this constructor always overwrites the teslameter name on the
            // magnet configuration it is given.
            this.MagnetConfiguration.Teslameter = "Zalsalix";

            // This starts as an empty collection, not null, so a new configuration always has a
            // list to add coefficients to.
            this.Linearization = new CollectionOfDouble();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Ls737ClosedLoopControlConfiguration"/> class.
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        public Ls737ClosedLoopControlConfiguration(Ls737ClosedLoopControlConfiguration other) : base(other)
        {
            // A null Linearization in the source leaves this copy's value unset.
            if (other.Linearization != null)
            {
                this.Linearization = new CollectionOfDouble(); 
                // The coefficients go into a new collection, so the copy and the original do not
                // share one list.
                this.Linearization.AddRange(other.Linearization);
            }
        }

        /// <summary>
        /// Gets or sets the coefficients required to linearize the output signal.
        /// </summary>
        [DataMember]
        public CollectionOfDouble Linearization { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null) { return false; }
            if (ReferenceEquals(this, obj)) { return true; }
            // Because of the pattern match, this also accepts any type that derives from this
            // class. The class is sealed, so only exact instances can match.
            if (!(obj is Ls737ClosedLoopControlConfiguration other)) { return false; }
            return this.Equals(other);
        }

        public override FieldControlConfiguration Copy()
        {
            return new Ls737ClosedLoopControlConfiguration(this);
        }

        public override int GetHashCode()
        {
            // Hashing comes only from the base class, so Linearization never affects the hash.
            return base.GetHashCode();
        }

        private bool Equals(Ls737ClosedLoopControlConfiguration other)
        {
            bool areEqual = base.Equals(other);

            if (areEqual)
            {
                // When this instance's Linearization is null, the two are equal only if the
                // other's is also null.
                areEqual = this.Linearization?.AreEqual(other.Linearization) ?? null == other.Linearization;
            }

            return areEqual;
        }
    }
}
