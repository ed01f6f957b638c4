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

    public interface ICommunicator
    {
        ICommunicationLogger CommunicationLogger { get; set; }

        /// <summary>Opens the interface, sends the identification query and checks the reply against the signature.</summary>
        /// <returns>The identification reply.</returns>
        string Connect(InterfaceSettings interfaceSettings, string idQuery, string instrumentSignature);

        void Disconnect();

        string Query(string query);

        string Query(string query, int timeoutInMilliseconds);

        string Read();

        void Write(string command);
    }

    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}

namespace MCSPlatformCommon.Drivers
{
    public interface IDataChannel : INotifyPropertyChanged
    {
        string InstrumentName { get; }

        string ChannelName { get; }

        object Value { get; }

        bool IsActive { get; }
    }
}

namespace MCSPlatformCommon.DataFeed
{
    using MCSPlatformCommon.Drivers;

    /// <summary>One named value of an instrument, refreshed by its driver and read by the host's data feed.</summary>
    public class DataChannel : IDataChannel
    {
        private object value;

        public DataChannel(string instrumentName, string channelName, string description, DataType dataType, double refreshIntervalInMilliseconds)
        {
            InstrumentName = instrumentName;
            ChannelName = channelName;
            Description = description;
            DataType = dataType;
            RefreshIntervalInMilliseconds = refreshIntervalInMilliseconds;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string InstrumentName { get; }

        public string ChannelName { get; }

        public string Description { get; }

        public DataType DataType { get; }

        public double RefreshIntervalInMilliseconds { get; }

        public bool IsActive { get; private set; }

        public DateTime LastUpdated { get; private set; }

        public object Value => value;

        public void UpdateCurrentValue(object newValue)
        {
            value = newValue;
            IsActive = true;
            LastUpdated = DateTime.Now;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }

        public void SetInactive()
        {
            IsActive = false;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
        }

        public void SetInactiveAndClearValue()
        {
            value = null;
            SetInactive();
        }
    }

    public interface IDataFeedEngine
    {
        void AddRange(IEnumerable<DataChannel> channels);
    }
}
