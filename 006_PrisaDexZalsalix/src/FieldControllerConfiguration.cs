using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// The empty namespace keeps the serialized names free of a namespace prefix.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FieldControllerConfiguration : IFieldControllerConfiguration
    {
        [DataMember]
        public CollectionOfDouble LinearizationParams { get; set; }

        [DataMember]
        public CollectionOfDouble SlewRateLimitParams { get; set; }

        [DataMember]
        public FieldControlParam FieldControlParam { get; set; }

        [DataMember]
        public double MaxFieldSetpointInGauss { get; set; }
        [DataMember]
        public double MaxRampRateInGaussPerSecond { get; set; }
        [DataMember]
        public double FieldLagTime { get; set; }
        [DataMember]
        public FieldSettleCriteria FieldSettleCriteria { get; set; }

        /// <summary>
        /// Filename is not a DataMember, so it is not saved to or loaded from the file.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// This returns a new instance and leaves this one unchanged; the new one keeps the file path as its Filename.
        /// </summary>
        public IFieldControllerConfiguration CreateFromFile(string filePath)
        {
            var configuration = JsonSerializer<FieldControllerConfiguration>.CreateFromFile(filePath);
            configuration.Filename = filePath;
            return configuration;
        }

        public void SaveToFile(string filePath)
        {
            JsonSerializer<FieldControllerConfiguration>.SaveToFile(this, filePath);
        }
    }
}
