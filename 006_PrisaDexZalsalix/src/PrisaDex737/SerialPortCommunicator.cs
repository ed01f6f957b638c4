using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using MCSPlatformCommon.Communicators;

namespace PrisaDex.Zalsalix.PrisaDex737 {
    using PrisaDex.MLInfrastructure.InstrumentDriverCore;

    /// <summary>
    /// Provides method to wrap <see cref="SerialPort"/> (Accesses the serial port).
    /// </summary>
    public class SerialPortCommunicator : IStringWriter, IByteArrayReader {
        /// <summary>
        /// Represents name of this instrument.
        /// </summary>
        public const string InstrumentName = "PrisaDex737";

        private readonly object lockObject = new object();
        private readonly int lowLevelBufferSize;
        private readonly ITimestamp timestamp;
        private readonly ILogger logger;
        private SerialPort port;
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialPortCommunicator" /> class.
        /// </summary>
        /// <param name="resource">Name of the resource (e.g. "COM5").</param>
        /// <param name="lowLevelBufferSize">The low level buffer size.</param>
        /// <param name="timestamp">The timestamp.</param>
        /// <param name="logger">The logger.</param>
        public SerialPortCommunicator(
            string resource,
            int lowLevelBufferSize,
            ITimestamp timestamp,
            ILogger logger)
        {
            ActualResource = resource;
            this.lowLevelBufferSize = lowLevelBufferSize;
            this.timestamp = timestamp;
            this.logger = logger;

            // The constructor opens the port and writes an empty line, so constructing an instance
            // needs the device present and throws InstrumentCommunicationException if it is not.
            Initialize();
            this.logger.Info($"VSM controller communicator on {ActualResource} is created.");
        }

        /// <summary>
        /// Occurs when [data received].
        /// </summary>
        public event EventHandler DataReceived;

        /// <summary>
        /// Gets or sets the data received queue generator.
        /// </summary>
        public DataReceivedEventGenerator DataReceivedEventGenerator { get; set; }

        /// <summary>
        /// Gets the actual resource (port name).
        /// </summary>
        public string ActualResource { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is simulator.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is simulator; otherwise, <c>false</c>.
        /// </value>
        public bool IsSimulator { get => false; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is streaming.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is streaming; otherwise, <c>false</c>.
        /// </value>
        public bool IsStreaming { get; set; }

        /// <summary>
        /// Gets the number of bytes available.
        /// </summary>
        /// <exception cref="InstrumentCommunicationException">
        /// Thrown when an <see cref="InvalidOperationException"/> is thrown by <see cref="SerialPort.BytesToRead"/>
        /// .
        /// </exception>
        public int BytesAvailable
        {
            get {
                var result = 0;

                try {
                    lock (lockObject) {
                        // BytesToRead throws InvalidOperationException once the port is closed;
                        // event generation is stopped before rethrowing.
                        result = port.BytesToRead;
                    }
                }
                catch (InvalidOperationException ex) {
                    DataReceivedEventGenerator.Stop();
                    LogAndThrow(string.Empty, ex);
                }

                return result;
            }
        }

        /// <summary>
        /// Opens the <see cref="port"/> with the data described by this instance.
        /// </summary>
        public void Connect() {
            lock (lockObject) {
                // Calling Connect on an already open port does nothing.
                if (!port.IsOpen) {
                    OpenPort();
                }
            }
        }

        /// <summary>
        /// Closes the <see cref="port"/>.
        /// </summary>
        public void Disconnect() {
            lock (lockObject) {
                if (port.IsOpen) {
                    // Event generation is stopped before Close, so no reads run against a closing
                    // port.
                    StopDataReceivedEventGenerator();
                    port.Close();
                }
            }
        }

        /// <summary>
        /// Writes the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <exception cref="InstrumentCommunicationException">
        /// Thrown when an <see cref="TimeoutException"/>, <see cref="ObjectDisposedException"/>,
        /// <see cref="InvalidOperationException"/>, or <see cref="System.IO.IOException"/> is thrown by
        /// <see cref="SerialPort.WriteLine(string)"/>
        /// </exception>
        public void Write(string message) {
            try {
                lock (lockObject) {
                    port.WriteLine(message);
                }
            }
            catch (TimeoutException ex) when (IsStreaming) {
                DataReceivedEventGenerator.Stop();
                LogAndThrow(message, ex);
            }
            catch (ObjectDisposedException ex) {
                DataReceivedEventGenerator?.Stop();
                LogAndThrow(message, ex);
            }
            catch (InvalidOperationException ex) {
                DataReceivedEventGenerator?.Stop();
                LogAndThrow(message, ex);
            }
            catch (System.IO.IOException ex) {
                DataReceivedEventGenerator?.Stop();
                LogAndThrow(message, ex);
            }
        }

        /// <summary>
        /// Reads the byte array.
        /// </summary>
        /// <param name="count">Number of bytes to be read.</param>
        /// <returns>A byte array</returns>
        /// <exception cref="InstrumentCommunicationException">
        /// Thrown when an <see cref="TimeoutException"/>, <see cref="ObjectDisposedException"/>,
        /// <see cref="InvalidOperationException"/>, or <see cref="System.IO.IOException"/> is thrown by
        /// <see cref="SerialPort.BaseStream"/> 's <see cref="System.IO.Stream.Read"/> method.
        /// </exception>
        public IEnumerable<byte> ReadByteArray(int count)
        {
            var buffer = new byte[count];
            var message = $"{count}";

            try {
                lock (lockObject) {
                    // Stream.Read may return fewer bytes than requested, so it is called until
                    // count bytes have arrived; if the stream ends early only the bytes read are returned.
                    var offset = 0;
                    while (offset < count) {
                        var read = port.BaseStream.Read(buffer, offset, count - offset);
                        if (read == 0) {
                            break;
                        }

                        offset += read;
                    }

                    if (offset < count) {
                        Array.Resize(ref buffer, offset);
                    }
                }
            }
            catch (TimeoutException ex) {
                LogAndThrow(message, ex);
            }
            catch (ObjectDisposedException ex) {
                LogAndThrow(message, ex);
            }
            catch (InvalidOperationException ex) {
                LogAndThrow(message, ex);
            }
            catch (System.IO.IOException ex) {
                LogAndThrow(message, ex);
            }

            return buffer;
        }

        /// <summary>
        /// Discards the in buffer.
        /// </summary>
        /// <exception cref="InstrumentCommunicationException">
        /// Thrown when an <see cref="TimeoutException"/>, <see cref="ObjectDisposedException"/>,
        /// <see cref="InvalidOperationException"/>, or <see cref="System.IO.IOException"/> is thrown by
        /// <see cref="SerialPort.DiscardInBuffer"/>.
        /// </exception>
        public void FlushInputBuffer() {
            try {
                lock (lockObject) {
                    port.DiscardInBuffer();
                }
            }
            catch (TimeoutException ex) {
                LogAndThrow(string.Empty, ex);
            }
            catch (ObjectDisposedException ex) {
                LogAndThrow(string.Empty, ex);
            }
            catch (InvalidOperationException ex) {
                LogAndThrow(string.Empty, ex);
            }
            catch (System.IO.IOException ex) {
                LogAndThrow(string.Empty, ex);
            }
        }

        /// <summary>
        /// Starts the data received event generator.
        /// </summary>
        public void StartDataReceivedEventGenerator() {
            DataReceivedEventGenerator.DataReceived += DataReceivedEventGenerator_DataReceived;
            DataReceivedEventGenerator.TaskCompleted += DataReceivedEventGenerator_TaskCompleted;
            DataReceivedEventGenerator.Start();
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        ///     <c>true</c> to release both managed and unmanaged resources;
        ///     <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Disposal happens once, and only on the explicit path; finalization releases nothing
            // here.
            if (disposed || !disposing) {
                return;
            }

            StopDataReceivedEventGenerator();
            lock (lockObject) {
                port.Dispose();
            }

            logger.Info($"VSM controller communicator on {ActualResource} is disposed.");

            disposed = true;
        }

        /// <summary>
        /// Raises the <see cref="DataReceived"/> event.
        /// </summary>
        protected virtual void OnDataReceived() {
            DataReceived?.Invoke(this, EventArgs.Empty);
        }

        private void DataReceivedEventGenerator_DataReceived(object sender, EventArgs e)
        {
            try {
                OnDataReceived();
            }
            catch (InstrumentCommunicationException) {
                DataReceivedEventGenerator.Stop();
            }
        }

        private void Initialize() {
            lock (lockObject) {
                port = new SerialPort {
                    PortName = ActualResource,
                    BaudRate = 921600,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Parity = Parity.None,
                    Handshake = Handshake.RequestToSend,
                    NewLine = "\r\n",
                    ReadBufferSize = lowLevelBufferSize,
                    ReadTimeout = 200,
                    WriteTimeout = 200
                };
            }

            OpenPort();

            // An empty line (just CR LF) is sent once right after the port opens.
            try {
                Write(string.Empty);
            }
            catch {
                lock (lockObject) {
                    port.Dispose();
                }

                throw;
            }
        }

        private void StopDataReceivedEventGenerator() {
            DataReceivedEventGenerator.DataReceived -= DataReceivedEventGenerator_DataReceived;
            DataReceivedEventGenerator.Stop();
        }

        private void OpenPort()
        {
            try {
                lock (lockObject) {
                    port.Open();
                }
            }
            catch (UnauthorizedAccessException ex) {
                LogAndThrow(string.Empty, ex);
            }
            catch (ArgumentOutOfRangeException ex) {
                LogAndThrow(string.Empty, ex);
            }
            catch (ArgumentException ex) {
                LogAndThrow(string.Empty, ex);
            }
            catch (System.IO.IOException ex) {
                LogAndThrow(string.Empty, ex);
            }
            catch (InvalidOperationException ex) {
                LogAndThrow(string.Empty, ex);
            }
        }

        /// <summary>
        /// Always throws; the caller name and the command text are put into the message.
        /// </summary>
        private void LogAndThrow(string command, Exception ex, [CallerMemberName] string caller = null) {
            var message =
                $"{ex.GetType()} in {caller}({command}) at {timestamp.SystemTimestampText}.\n" + ex;
            logger.Fatal(message);
            throw new InstrumentCommunicationException(InstrumentName, message, ex);
        }

        private void DataReceivedEventGenerator_TaskCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The generator is disposed once its task completes, so
            // StartDataReceivedEventGenerator cannot be reused on the same generator instance.
            DataReceivedEventGenerator.TaskCompleted -= DataReceivedEventGenerator_TaskCompleted;
            DataReceivedEventGenerator.Dispose();
        }
    }
}
