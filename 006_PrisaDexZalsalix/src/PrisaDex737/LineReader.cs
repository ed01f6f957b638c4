using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using MCSPlatformCommon.Communicators;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Reads what the port has whenever it says data arrived, splits it into lines at the
    /// terminators and hands the lines out in order; a port failure ends the reading.
    /// </summary>
    public class LineReader : ILineReader
    {
        private readonly IByteArrayReader reader;
        private readonly ITimestamp timestamp;
        private readonly BlockingCollection<Line> lines = new BlockingCollection<Line>();
        private readonly StringBuilder pending = new StringBuilder();
        private InstrumentCommunicationException failure;

        public LineReader(IByteArrayReader reader, ITimestamp timestamp)
        {
            this.reader = reader;
            this.timestamp = timestamp;
        }

        /// <summary>
        /// Only subscribes. Bytes that came before Start are picked up at the next DataReceived,
        /// because the handler reads everything available.
        /// </summary>
        public void Start() => reader.DataReceived += Reader_DataReceived;

        /// <summary>The next line, waiting for one; throws the port's failure once reading has ended.</summary>
        public Line ReadLine(CancellationToken cancellationToken)
        {
            // TryTake returns false only once adding has completed and the queue is empty, after
            // Dispose or a port failure. Cancellation throws OperationCanceledException instead.
            if (lines.TryTake(out var line, Timeout.Infinite, cancellationToken))
            {
                return line;
            }

            // After Dispose, failure is still null, so the reader gets a generic "stopped" error.
            throw failure ?? new InstrumentCommunicationException(SerialPortCommunicator.InstrumentName, "The line reader has stopped.");
        }

        public void Dispose()
        {
            reader.DataReceived -= Reader_DataReceived;
            lines.CompleteAdding();
        }

        private void Reader_DataReceived(object sender, EventArgs e)
        {
            // Once adding is complete, adding would throw InvalidOperationException, so later
            // events are ignored.
            if (lines.IsAddingCompleted)
            {
                return;
            }

            try
            {
                var count = reader.BytesAvailable;
                if (count == 0)
                {
                    return;
                }

                pending.Append(Encoding.ASCII.GetString(reader.ReadByteArray(count).ToArray()));
                var text = pending.ToString();
                // Only the text up to the last terminator is split. The tail stays pending for the
                // next read to complete. For example, with ';' as a terminator, "a;b;c" hands out
                // "a" and "b" and keeps "c".
                var end = text.LastIndexOfAny(Constants.IncomingTerminators);
                if (end < 0)
                {
                    return;
                }

                pending.Remove(0, end + 1);
                var arrived = timestamp.SystemTimestamp;
                // RemoveEmptyEntries drops the empty pieces that adjacent terminators leave
                // between them.
                foreach (var part in text.Substring(0, end).Split(Constants.IncomingTerminators, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Every line from one read shares that read's arrival time and its whole byte
                    // count, not the line's own length.
                    lines.TryAdd(new Line(part, arrived, count));
                }
            }
            catch (InstrumentCommunicationException ex)
            {
                // The failure is stored before completion, so a reader woken by CompleteAdding
                // finds it and throws it.
                failure = ex;
                lines.CompleteAdding();
                // Rethrown to whoever raised DataReceived.
                throw;
            }
        }
    }
}
