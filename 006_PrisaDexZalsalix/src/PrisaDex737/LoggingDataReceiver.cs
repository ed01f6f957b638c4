using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using MCSPlatformCommon.Communicators;

namespace PrisaDex.Zalsalix.PrisaDex737 {
    using System;
    using System.Threading;

    /// <summary>
    /// Provides data receiving method for the data logging system.
    /// </summary>
    public class LoggingDataReceiver : AsyncTaskBase, ILoggingDataReceiver {
        /// <summary>
        /// Represents exception message that swallows exception.
        /// </summary>
        public const string ExceptionOccurred =
            "Exception occurred in LineReader.ReadLine(). " +
            "This message was put into the QueryResponseQueue to prevent LoggingCommunicator from waiting for the " +
            "data forever.";

        private readonly PacketStreamQueue packetStreamQueue;
        private readonly QueryResponseQueue queryResponseQueue;
        private readonly ILoggingCommunicator loggingCommunicator;
        private readonly IDecryptedResponseFactory decryptedResponseFactory;
        private readonly IVsmControllerConfiguration vsmControllerConfiguration;
        private readonly IPacketLogger packetLogger;
        private readonly ILogger logger;
        private readonly ILineReader lineReader;
        /// <summary>
        /// Starts at -1 so that a first stream packet with hardware timestamp 0 counts as
        /// contiguous (-1 + 1 = 0); any other first value is reported as a skip.
        /// </summary>
        private long previousHardwareTimestampIn10Milliseconds = -1;
        private bool isFirstProcess;
        private DateTime startStreamingDateTime;
        private DateTime previousDataReceivedDateTime;
        private TimeSpan maxLatency;
        private int maxCharsReadInLowLevelBuffer;
        private int unprocessedPacketsInPacketBuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingDataReceiver" /> class.
        /// </summary>
        /// <param name="packetStreamQueue">The packet stream queue.</param>
        /// <param name="queryResponseQueue">The query response queue.</param>
        /// <param name="loggingCommunicator">The logging communicator.</param>
        /// <param name="decryptedResponseFactory">The decrypted response factory.</param>
        /// <param name="vsmControllerConfiguration">The VSM controller configuration.</param>
        /// <param name="packetLogger">The packet logger.</param>
        /// <param name="lineReader">The line reader.</param>
        /// <param name="logger">The logger.</param>
        public LoggingDataReceiver(
            PacketStreamQueue packetStreamQueue,
            QueryResponseQueue queryResponseQueue,
            ILoggingCommunicator loggingCommunicator,
            IDecryptedResponseFactory decryptedResponseFactory,
            IVsmControllerConfiguration vsmControllerConfiguration,
            IPacketLogger packetLogger,
            ILineReader lineReader,
            ILogger logger)
        {
            this.packetStreamQueue = packetStreamQueue;
            this.queryResponseQueue = queryResponseQueue;
            this.loggingCommunicator = loggingCommunicator;
            this.decryptedResponseFactory = decryptedResponseFactory;
            this.vsmControllerConfiguration = vsmControllerConfiguration;
            this.packetLogger = packetLogger;
            this.lineReader = lineReader;
            this.logger = logger;
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public override void Start()
        {
            // The line reader is started before StartCollection is written, so the first streamed
            // lines are not missed.
            lineReader.Start();
            // StartCollection is sent with a literal 0 argument.
            var value = 0;
            loggingCommunicator.Write($"StartCollection {value}");
            base.Start();
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public override void Stop()
        {
            // StopCollection is written before the base loop is stopped, so lines already in
            // flight can still be read until cancellation takes effect.
            loggingCommunicator.Write("StopCollection");
            base.Stop();
        }

        /// <summary>
        /// Starts receiving logging data.
        /// </summary>
        protected override void DoStart()
        {
            // Only the first Process call captures the streaming start time and seeds the latency
            // baseline; every later call reuses them.
            isFirstProcess = true;
            while (!CancellationToken.IsCancellationRequested) {
                Process();
                isFirstProcess = false;
            }
        }

        private void Process()
        {
            Line line;
            try {
                line = lineReader.ReadLine(CancellationToken);
            }
            catch (InstrumentCommunicationException) {
                queryResponseQueue.Add(ExceptionOccurred);
                throw;
            }

            if (isFirstProcess) {
                // Every decoded timestamp is an offset from this first line's arrival time.
                startStreamingDateTime = line.DataReceivedDateTime;
            }

            var packet = new Packet
                         {
                             NumberOfCharsReadInLowLevelBuffer = line.NumberOfCharsReadInLowLevelBuffer,
                             NumberOfPacketsLeftInPacketBuffer = packetStreamQueue.Count,
                             DecryptedResponse = decryptedResponseFactory.Create(line, startStreamingDateTime)
                         };

            packetLogger.LogIncomingPacket(packet);
            // Statistics are updated before the error check, so packets that fail to decrypt still
            // count toward latency and buffer peaks.
            MaintainBufferStatistics(packet);

            if (packet.DecryptedResponse.Error != null) {
                string message = LogDecryptionError(packet);
                if (vsmControllerConfiguration.ThrowOnPacketCommunicationFailure) {
                    throw new InstrumentCommunicationException("PrisaDex737", message);
                }
                else {
                    // With throwing disabled a bad packet is dropped; it is never queued.
                    return;
                }
            }

            if (packet.DecryptedResponse.IsStreamData) {
                long hardwareTimestampIn10Milliseconds =
                    packet.DecryptedResponse.DecryptedPacketStream.HardwareTimestampIn10Milliseconds;
                long previousCopy = previousHardwareTimestampIn10Milliseconds;
                // The previous value is replaced before the check, so after a gap the next packet
                // is compared with the new value, and a single gap is reported once.
                previousHardwareTimestampIn10Milliseconds = hardwareTimestampIn10Milliseconds;

                // Consecutive packets must differ by exactly one 10 ms tick; for example, 499
                // followed by 501 is reported as a skip of one packet.
                if (hardwareTimestampIn10Milliseconds != previousCopy + 1) {
                    string message = LogTimestampSkippedError(hardwareTimestampIn10Milliseconds, previousCopy);
                    if (vsmControllerConfiguration.ThrowOnPacketCommunicationFailure) {
                        throw new InstrumentCommunicationException("PrisaDex737", message);
                    }
                }

                // Checked before Add, so the queue never grows beyond PacketBufferSize; it fails
                // rather than blocking the reader.
                ThrowIfPacketStreamBufferFull();
                packetStreamQueue.Add(packet.DecryptedResponse.DecryptedPacketStream, CancellationToken);
            }
            else {
                // Only one query response may be outstanding at a time; a second one arriving
                // before the first is taken is treated as a protocol failure.
                ThrowIfExtraQueryResponsesReceived();
                queryResponseQueue.Add(packet.DecryptedResponse.DecryptedText, CancellationToken);
            }
        }

        private string LogDecryptionError(Packet packet)
        {
            var message = $"Packet decryption error. {packet.DecryptedResponse.Error}";
            logger.Fatal(message);
            return message;
        }

        private void ThrowIfPacketStreamBufferFull()
        {
            // For example, with PacketBufferSize 1000 this throws when the 1001st packet would be
            // queued.
            if (packetStreamQueue.Count >= vsmControllerConfiguration.PacketBufferSize) {
                var message = $"Packet buffer (size = {vsmControllerConfiguration.PacketBufferSize}) " +
                              $"full at {DateTime.Now:G}.";
                logger.Fatal(message);
                throw new InstrumentCommunicationException("PrisaDex737", message);
            }
        }

        private void ThrowIfExtraQueryResponsesReceived()
        {
            if (queryResponseQueue.Count > 0) {
                logger.Fatal("A new query response was received before previous one was taken from the query response buffer.");
                throw new InstrumentCommunicationException(
                    "PrisaDex737",
                    "A new query response was received before previous one was taken from the query response buffer.");
            }
        }

        private void MaintainBufferStatistics(Packet packet)
        {
            if (isFirstProcess) {
                // The first latency is therefore zero, not the time since an unset DateTime.
                previousDataReceivedDateTime = packet.DecryptedResponse.DepartureArrivalDateTime;
            }

            // Latency is the gap between successive packet arrivals, and maxLatency keeps the
            // largest gap seen.
            var latency =
                packet.DecryptedResponse.DepartureArrivalDateTime - previousDataReceivedDateTime;
            previousDataReceivedDateTime = packet.DecryptedResponse.DepartureArrivalDateTime;

            if (latency > maxLatency) {
                maxLatency = latency;
            }

            if (packet.NumberOfCharsReadInLowLevelBuffer > maxCharsReadInLowLevelBuffer) {
                maxCharsReadInLowLevelBuffer = packet.NumberOfCharsReadInLowLevelBuffer;
            }

            if (packetStreamQueue.Count > unprocessedPacketsInPacketBuffer) {
                unprocessedPacketsInPacketBuffer = packetStreamQueue.Count;
            }
        }

        private string LogTimestampSkippedError(long currentTimestamp, long previousTimeStamp)
        {
            // One tick is 10 ms, so 12345 ticks prints as 123.45 seconds.
            var previous = previousTimeStamp * 0.01; // i.e. times 0.01 seconds
            var current = currentTimestamp * 0.01; // i.e. times 0.01 seconds
            var message = $"{nameof(LoggingDataReceiver)} Timestamp skipped. " +
                          $"Previous = {previous:F2}," +
                          $"Current = {current:F2}.";
            logger.Fatal(message);
            return message;
        }
    }
}
