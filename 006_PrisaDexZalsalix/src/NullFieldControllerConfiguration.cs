using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Zalsalix
{
    public class NullFieldControllerConfiguration : IFieldControllerConfiguration
    {
        public CollectionOfDouble LinearizationParams => new CollectionOfDouble();
        public CollectionOfDouble SlewRateLimitParams => new CollectionOfDouble();
        public FieldControlParam FieldControlParam => new FieldControlParam();
        /// <summary>
        /// Limits are 40000 G setpoint, 10000 G/s ramp rate and 0.1 s lag time.
        /// </summary>
        public double MaxFieldSetpointInGauss => 40000.0;
        public double MaxRampRateInGaussPerSecond => 10000;
        public double FieldLagTime => 0.100;
        public FieldSettleCriteria FieldSettleCriteria => new FieldSettleCriteria();
        public string Filename => string.Empty;

        public IFieldControllerConfiguration CreateFromFile(string filePath)
        {
            return new NullFieldControllerConfiguration();
        }

        public void SaveToFile(string filePath)
        {
        }
    }
}
