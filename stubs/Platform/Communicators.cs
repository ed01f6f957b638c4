// Stand-in for the host program's MCSPlatformCommon.Communicators and .DataFeed (not to be had):
// the instrument communicator contract, its exception, and the data channels that the drivers
// publish to the host's data feed.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Types;

namespace MCSPlatformCommon.Communicators
{
    /// <summary>Where a communicator writes the traffic it carries.</summary>
    public interface ICommunicationLogger
    {
        void Log(string message);
    }

    public interface ICommunicator : IDisposable
    {
        ICommunicationLogger CommunicationLogger { get; set; }

        /// <summary>The resource the communicator is open on (a port name, or "Simulator").</summary>
        string ActualResource { get; }

        bool IsSimulator { get; }

        /// <summary>What the instrument answered to its identification query.</summary>
        string InstrumentSignature { get; set; }

        /// <summary>Opens the interface, sends the identification query and checks the reply against the signature.</summary>
        /// <returns>The identification reply.</returns>
        string Connect(InterfaceSettings interfaceSettings, string idQuery, string instrumentSignature);

        void Disconnect();

        string Query(string query);

        string Query(string query, int timeoutInMilliseconds);

        string Read();

        void Write(string command);
    }

    /// <summary>A communicator for instruments that speak SCPI.</summary>
    public interface IScpiCommunicator : ICommunicator
    {
    }

    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        public InstrumentCommunicationException(string instrumentName, string message, Exception innerException = null)
            : base(message, innerException) => InstrumentName = instrumentName;

        public string InstrumentName { get; }
    }

    /// <summary>Which way a logged exchange went.</summary>
    public enum InstrumentAccessMode
    {
        [System.ComponentModel.Description("R")]
        Read,

        [System.ComponentModel.Description("W")]
        Write
    }

    /// <summary>An <see cref="ICommunicationLogger"/> that writes to a log4net logger.</summary>
    public class CommunicationLogger : ICommunicationLogger
    {
        private readonly log4net.ILog log;

        public CommunicationLogger(log4net.ILog log) => this.log = log;

        public void Log(string message) => log.Info(message);
    }
}

namespace MCSPlatformCommon.Drivers
{
    public interface IDataChannel : INotifyPropertyChanged
    {
        string InstrumentName { get; }

        string ChannelName { get; }

        object Value { get; }
    }
}

namespace MCSPlatformCommon.DataFeed
{
    using MCSPlatformCommon.Drivers;

    /// <summary>One named value of an instrument, refreshed by its driver and read by the host's data feed.</summary>
    public class DataChannel : IDataChannel
    {
        private object value;

        public DataChannel(string instrumentName, string channelName, string description, DataType dataType, double averageInterval)
        {
            InstrumentName = instrumentName;
            ChannelName = channelName;
            Description = description;
            DataType = dataType;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string InstrumentName { get; }

        public string ChannelName { get; }

        public string Description { get; }

        public DataType DataType { get; }

        public object Value => value;

        public void UpdateCurrentValue(object newValue)
        {
            value = newValue;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }

        /// <summary>Marks the channel inactive in the host's data feed, which shows only its value here.</summary>
        public void SetInactive()
        {
        }

        public void SetInactiveAndClearValue() => value = null;
    }

    public interface IDataFeedEngine
    {
        void AddRange(IEnumerable<DataChannel> channels);
    }
}
