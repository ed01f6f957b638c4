using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// Field Settle Bands In Gauss collection, see <see cref="FieldSettleCriteria.FieldSettleBandsInGauss"/>
    /// for details.
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "SettleBandInGauss")]
    public class FieldSettleBandsInGauss : MLInfrastructure.Types.CollectionOfDouble
    {
    }
}
