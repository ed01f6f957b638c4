using PrisaDex.Zalsalix.PrisaDex737;

namespace PrisaDex.Zalsalix
{
    public interface IDiagnosticQuery
    {
        /// <summary>
        /// Returns one diagnostic value as a double.
        /// </summary>
        double GetDiagnostic(Diagnostics param);
    }
}
