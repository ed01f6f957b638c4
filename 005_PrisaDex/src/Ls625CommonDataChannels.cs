using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PrisaDex
{
    /// <summary>
    /// Class containing the DataChannels common to both the Ls625 and Ls625VirtualDevice drivers.
    /// </summary>
    public sealed class Ls625CommonDataChannels
    {
        #region Constants

        private const string CurrentDataChannelName = "Current";
        private const string FieldDataChannelName = "Field";
        private const string RampRateFieldDataChannelName = "Field Ramp Rate";
        private const string FieldControlStateDataChannelName = "Field Control State";
        private const string FieldSetPointDataChannelName = "Set Point Field";

        private const int RefreshFrequency = 500;  // Monitor pane update frequency in ms.

        #endregion

        private readonly ManualResetEventSlim refreshResetEvent;  // Signals when it is time for the DataChannel values to be refreshed.
        private readonly List<DataChannel> channels;
        private ITimer _timer;
        private IFieldController supply;  // The driver to provide data to update the DataChannels.

        private readonly ILoggerFacade logger;

        private bool connected;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ls625CommonDataChannels"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public Ls625CommonDataChannels(ILoggerFacade logger)
        {
            this.logger = logger;
            // Created already set so the first tick can run; the event is cleared only while a
            // tick is updating values and is set again in its finally block.
            refreshResetEvent = new ManualResetEventSlim(true);
            // Capacity matches the five channels made in InstantiateDataChannels.
            channels = new List<DataChannel>(5);
        }


        #region Public Fields

        public DataChannel CurrentDataChannel { get; private set; }
        public DataChannel FieldDataChannel { get; private set; }
        public DataChannel RampRateFieldDataChannel { get; private set; }
        public DataChannel FieldSetPointDataChannel { get; private set; }
        public DataChannel FieldControlStateDataChannel { get; private set; }

        #endregion

        /// <summary>
        /// Runs at the end of every refresh tick, after the five channels here, so the owning
        /// driver can update its own channels on the same schedule and under the same exception
        /// handling.
        /// </summary>
        public System.Action OtherChannelUpdateAction { get; set; }

        /// <summary>
        /// Signals the data channels about the connected state of the instrument.
        /// </summary>
        /// <param name="state">Connected state of the instrument if true, otherwise false.</param>
        public void SetConnected(bool state)
        {
            // If not yet set up return to avoid race condition with set up.
            if(_timer == null)
                return;

            // Stored before the timer is touched so a tick already queued sees the new state; a
            // tick that finds this false skips the instrument reads.
            connected = state;
            if (state)
            {
                _timer.Interval = System.TimeSpan.FromMilliseconds(RefreshFrequency);
                // Each true call adds the handler again, so calling with true twice without a
                // false in between makes every tick run the update twice.
                _timer.Tick += Timer_OnTick;
                _timer.Start();
            }
            else
            {
                // Immediately stop the timer.
                _timer.Stop();
                // Unhooking as well as stopping matters because the timer comes from the monitor
                // pane template and may keep running for other subscribers.
                _timer.Tick -= Timer_OnTick;

                // Wait for last timer attempt to complete before disconnecting.
                refreshResetEvent.Wait(RefreshFrequency + 250);

                // Set all data channel states to inactive.
                foreach (var e in channels)
                {
                    // Runs only after the wait, so a tick still in progress cannot write a value
                    // back into a channel that was just cleared.
                    e.SetInactiveAndClearValue();
                }
            }
        }

        /// <summary>
        /// Sets up data channels to be used by CryoFreeMagnetControl.
        /// </summary>
        /// <param name="template">The MonitorPaneTemplate where the data channels are added.</param>
        /// <param name="dataFeedEngine">The data feed engine where the data channels are added for use in the data feed.</param>
        /// <param name="fieldController">The IFieldController that provides access to the instrument values monitored by the data channels.</param>
        public void SetUpDataChannels(IMonitorPaneTemplate template, IDataFeedEngine dataFeedEngine, IFieldController fieldController, string instrumentName)
        {
            // Setting _timer here is what allows SetConnected to act; before this runs,
            // SetConnected returns without doing anything.
            _timer = template.RefreshTimer;
            supply = fieldController;
            InstantiateDataChannels(instrumentName);

            // Only the five channels in this class are added; the driver adds its
            // persistent-switch channel to the feed itself.
            dataFeedEngine.AddRange(channels);
        }

        /// <summary>
        /// Create the DataChannel objects representing the various data points and metadata use by the monitor pane and data feed.
        /// </summary>
        /// <param name="instrumentName">The name of the driver.</param>
        private void InstantiateDataChannels(string instrumentName)
        {
            //NOTE: Channel names must be unique (across instrument and within instrument) for named channel MCS.
            CurrentDataChannel = new DataChannel(instrumentName, CurrentDataChannelName, "Current (I) output in amps", DataType.Double, RefreshFrequency);
            // The order of additions sets the order of the list passed to the data feed and of the
            // clearing loop on disconnect.
            channels.Add(CurrentDataChannel);

            FieldDataChannel = new DataChannel(instrumentName, FieldDataChannelName, "Output field in instrument units", DataType.Float, RefreshFrequency);
            channels.Add(FieldDataChannel);

            RampRateFieldDataChannel = new DataChannel(instrumentName, RampRateFieldDataChannelName, "Field ramp rate in instrument units/s", DataType.Double, RefreshFrequency);
            channels.Add(RampRateFieldDataChannel);

            FieldSetPointDataChannel = new DataChannel(instrumentName, FieldSetPointDataChannelName, "Field setpoint in instrument units", DataType.Float, RefreshFrequency);
            channels.Add(FieldSetPointDataChannel);

            // The numbers in this description must match the integer values of FieldControlState,
            // since UpdateChannelValues stores the enum cast to int.
            FieldControlStateDataChannel = new DataChannel(instrumentName, FieldControlStateDataChannelName, "Present field control state 0=Off, 1=Ramping, 2=Settling, 3=OK, 4=Fault", DataType.Int32, RefreshFrequency);
            channels.Add(FieldControlStateDataChannel);
        }

        /// <summary>
        /// Updates the channels' values with the Field Controller values
        /// </summary>
        private void UpdateChannelValues()
        {
            // Every one of these reads goes to the instrument; one failing read stops the rest of
            // this tick, including OtherChannelUpdateAction, and Timer_OnTick logs the exception.
            CurrentDataChannel.UpdateCurrentValue(supply.FieldControlCurrentInAmps);
            FieldDataChannel.UpdateCurrentValue(supply.Field);
            RampRateFieldDataChannel.UpdateCurrentValue(supply.CurrentRampRate);
            FieldSetPointDataChannel.UpdateCurrentValue(supply.FieldSetPoint);
            FieldControlStateDataChannel.UpdateCurrentValue((int)supply.FieldControlState);
            OtherChannelUpdateAction?.Invoke();
        }

        /// <summary>
        /// Event handler to update the channel values when the timer triggers the elapsed event.
        /// </summary>
        /// <param name="sender">Timer</param>
        /// <param name="e">Event Args</param>
        private void Timer_OnTick(object sender, System.EventArgs e)
        {
            // Skips a tick that arrives while the previous one is still reading, so slow
            // instrument I/O never stacks updates on top of each other.
            if (!refreshResetEvent.IsSet)
                return;
            
            // Cleared before the work so SetConnected(false) can wait on the event until this tick
            // has finished.
            refreshResetEvent.Reset();
            try
            {
                if(connected)
                    UpdateChannelValues();
            }
            catch (System.Exception x)
            {
                // First() is used only to get the instrument name; channels is always filled
                // before the timer handler is attached, because SetConnected does nothing until
                // SetUpDataChannels has run.
                logger.Log($"Ls625 '{channels.First().InstrumentName}' exception during monitor pane update.  Error: {x}",
                                                        Category.Exception);
            }
            finally
            {
                // Must always run; if the event stayed cleared, every later tick would return
                // early and SetConnected(false) would wait the full timeout.
                refreshResetEvent.Set();
            }
        }
    }
}
