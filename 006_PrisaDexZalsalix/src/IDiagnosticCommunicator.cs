using MCSPlatformCommon.Communicators;

namespace PrisaDex.Zalsalix
{
    public interface IDiagnosticCommunicator : ICommunicator
    {
        /// <summary>
        /// Returns the raw response to a diagnostic query string.
        /// </summary>
        string DiagnosticQuery(string query);
    }
}
