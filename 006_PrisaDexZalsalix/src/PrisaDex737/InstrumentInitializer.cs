using static PrisaDex.Zalsalix.PrisaDex737.Constants;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Prepares the controller before the data receiver starts (so it only writes: a stream left
    /// running is stopped), and asks it who it is.
    /// </summary>
    public class InstrumentInitializer : IInstrumentInitializer
    {
        private readonly IDiagnosticCommunicator communicator;

        public InstrumentInitializer(IDiagnosticCommunicator communicator) => this.communicator = communicator;

        public void Initialize() => communicator.Write(ScpiCommands.StopCollection);

        public void QueryInstrumentId() =>
            communicator.InstrumentSignature = communicator.Query(ScpiCommands.StarIdn + ScpiCommands.QuestionMark);
    }
}
