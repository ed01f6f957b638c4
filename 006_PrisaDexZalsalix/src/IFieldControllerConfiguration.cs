using PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Zalsalix
{
    public interface IFieldControllerConfiguration
    {
        CollectionOfDouble LinearizationParams { get; }

        /// <summary>
        /// Params sent through ISlewRateLimitCommand.
        /// </summary>
        CollectionOfDouble SlewRateLimitParams { get; }

        FieldControlParam FieldControlParam { get; }

        /// <summary>
        /// Setpoint and ramp-rate limits are in gauss, whatever the preferred units.
        /// </summary>
        double MaxFieldSetpointInGauss { get; }

        double MaxRampRateInGaussPerSecond { get; }

        double FieldLagTime { get; }

        FieldSettleCriteria FieldSettleCriteria { get; }

        string Filename { get; }

        /// <summary>
        /// Returns a new configuration instead of changing this one.
        /// </summary>
        IFieldControllerConfiguration CreateFromFile(string filePath);

        void SaveToFile(string filePath);
    }
}
