using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Zalsalix
{
    public interface IBiCurveLinearizationCommand
    {
        /// <summary>
        /// The IfNecessary suffix suggests a send only when the params differ from the current
        /// ones.
        /// </summary>
        void SetBiCurveLinearizationParamsIfNecessary(CollectionOfDouble linearizationParams);
    }
}
