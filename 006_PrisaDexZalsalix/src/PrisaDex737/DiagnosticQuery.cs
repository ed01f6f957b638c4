using System.Globalization;
using static PrisaDex.Zalsalix.PrisaDex737.Constants;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>Reads one of the controller's diagnostic values.</summary>
    public class DiagnosticQuery : IDiagnosticQuery
    {
        private readonly IDiagnosticCommunicator communicator;

        public DiagnosticQuery(IDiagnosticCommunicator communicator) => this.communicator = communicator;

        /// <summary>
        /// The answer is parsed with the invariant culture, so a decimal point is read the same on
        /// every locale; an answer that is not a number throws FormatException.
        /// </summary>
        public double GetDiagnostic(Diagnostics param) =>
            double.Parse(communicator.DiagnosticQuery($"{ScpiCommands.GetDiagnostic}{ScpiCommands.QuestionMark} {param}"), CultureInfo.InvariantCulture);
    }
}
