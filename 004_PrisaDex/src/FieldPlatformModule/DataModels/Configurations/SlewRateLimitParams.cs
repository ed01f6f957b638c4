namespace PrisaDex
{
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;

    /// <summary>
    /// Each value is written as its own SlewRateLimitParam element, in collection order, with no
    /// XML namespace.
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "SlewRateLimitParam")]
    public class SlewRateLimitParams : Collection<double>
    {
    }
}
