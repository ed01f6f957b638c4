using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Zalsalix
{
    public interface ISlewRateLimitCommand
    {
        /// <summary>
        /// Sent only when changed.
        /// </summary>
        void SetSlewRateLimitParamsIfNecessary(CollectionOfDouble slewRateLimitParams);
    }
}
