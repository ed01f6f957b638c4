using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// The link to the controller: commands are encrypted and written, and each is logged as an
    /// outgoing packet; a query waits for the answer that the data receiver puts into the query
    /// response queue and returns it without its echoed header.
    /// </summary>
    public class LoggingCommunicator : IDiagnosticCommunicator, ILoggingCommunicator
    {
        private readonly IStringWriter writer;
        private readonly IEncryptor encryptor;
        private readonly QueryResponseQueue queryResponseQueue;
        private readonly IQueryHeaderRemover queryHeaderRemover;
        private readonly IPacketLogger packetLogger;
        private readonly ITimestamp timestamp;
        private readonly IVsmControllerConfiguration vsmControllerConfiguration;
        /// <summary>
        /// Serialises queries, so two callers cannot take each other's answers from the shared
        /// response queue.
        /// </summary>
        private readonly object queryLock = new object();

        public LoggingCommunicator(
            IStringWriter writer,
            IEncryptor encryptor,
            QueryResponseQueue queryResponseQueue,
            IQueryHeaderRemover queryHeaderRemover,
            IPacketLogger packetLogger,
            ITimestamp timestamp,
            IVsmControllerConfiguration vsmControllerConfiguration)
        {
            this.writer = writer;
            this.encryptor = encryptor;
            this.queryResponseQueue = queryResponseQueue;
            this.queryHeaderRemover = queryHeaderRemover;
            this.packetLogger = packetLogger;
            this.timestamp = timestamp;
            this.vsmControllerConfiguration = vsmControllerConfiguration;
        }

        public ICommunicationLogger CommunicationLogger { get; set; }

        public string ActualResource => writer.ActualResource;

        public bool IsSimulator => writer.IsSimulator;

        public string InstrumentSignature { get; set; }

        public string Connect(InterfaceSettings interfaceSettings, string idQuery, string instrumentSignature)
        {
            writer.Connect();
            return InstrumentSignature = Query(idQuery);
        }

        public void Disconnect() => writer.Disconnect();

        public void Write(string command)
        {
            // The plain command is logged, not the encrypted text, and only after the write
            // succeeds; a write that throws leaves no log entry.
            writer.Write(encryptor.Encrypt(command));
            packetLogger.LogOutgoingPacket(new Packet
            {
                DecryptedResponse = new DecryptedResponse { DecryptedText = command, DepartureArrivalDateTime = timestamp.SystemTimestamp }
            });
        }

        public string Query(string query) => Query(query, vsmControllerConfiguration.CommunicationTimeoutMilliseconds);

        public string Query(string query, int timeoutInMilliseconds)
        {
            // The write and the read happen under one lock, so the answer taken belongs to this
            // query.
            lock (queryLock)
            {
                Write(query);
                // The header is stripped using the query just sent.
                return queryHeaderRemover.RemoveHeaderFromResponse(query, Read(timeoutInMilliseconds));
            }
        }

        /// <summary>The next query answer, as it came.</summary>
        public string Read() => Read(vsmControllerConfiguration.CommunicationTimeoutMilliseconds);

        public string DiagnosticQuery(string query) => Query(query);

        public void Dispose() => writer.Dispose();

        private string Read(int timeoutInMilliseconds)
        {
            // The timeout is in milliseconds. -1 waits without limit, and any other negative value
            // makes TryTake throw ArgumentOutOfRangeException.
            if (!queryResponseQueue.TryTake(out var response, timeoutInMilliseconds))
            {
                throw new InstrumentCommunicationException(SerialPortCommunicator.InstrumentName, $"No response from {ActualResource} within {timeoutInMilliseconds} ms.");
            }

            // The data receiver reports its own failure by queueing this marker. The comparison is
            // by string value, so an answer that happens to equal the marker is also treated as a
            // failure.
            if (response == LoggingDataReceiver.ExceptionOccurred)
            {
                throw new InstrumentCommunicationException(SerialPortCommunicator.InstrumentName, response);
            }

            return response;
        }
    }
}
