using PrisaDex.Zalsalix;
using PrisaDex.Zalsalix.FieldStateMachine;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

using PrisaDex.MLInfrastructure.Types;

using MCSPlatformCommon;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using System;
using System.Threading;
using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// Creates the driver's field and setpoint data channels, places the driver in a monitor pane
    /// and republishes the driver's values on each refresh tick.
    /// </summary>
    public class Ls737DataChannelProvider : ILs737DataChannelProvider
    {
        private readonly IDataFeedEngine dataFeedEngine;

        private IMonitorPaneTemplate monitorPaneTemplate;

        /// <summary>
        /// Acts as a busy flag between timer ticks and disconnection: it is set while no refresh is
        /// running and reset for the length of one refresh.
        /// </summary>
        private ManualResetEventSlim refreshResetEvent;

        private Ls737Driver ls737Driver;

        private Ls737DriverMonitorViewModel monitorPaneViewModel;

        private const string FieldDataChannelName = "Field";

        private const string SetpointDataChannelName = "Setpoint";

        /// <summary>
        /// Also passed as the channels' average interval, so averaging matches the publishing rate.
        /// </summary>
        private const int DataChannelRefreshInterval = 200; // Milliseconds

        public Ls737DataChannelProvider(IDataFeedEngine dataFeedEngine)
        {
            this.dataFeedEngine = dataFeedEngine;
        }

        public int PreferredFieldDigits
        {
            // Reads and writes the view model, so this is only usable after AddToMonitorPane has
            // run.
            get => this.monitorPaneViewModel.PreferredFieldDigits;
            set => this.monitorPaneViewModel.PreferredFieldDigits = value;
        }

        public void AddToMonitorPane(Ls737Driver driver, IMonitorPaneTemplateService templateService)
        {
            this.ls737Driver = driver;
            // Channels must exist before the view model is built, because its constructor
            // subscribes to FieldDataChannel and SetpointDataChannel.
            this.InstantiateDataChannels();
            string templateName = templateService.AddTemplate(driver);
            this.monitorPaneTemplate = templateService.GetTemplate(templateName);
            this.monitorPaneViewModel = new Ls737DriverMonitorViewModel(driver, this.monitorPaneTemplate);
            var monitorPaneView = new Ls737DriverMonitor(this.monitorPaneViewModel);
            this.monitorPaneTemplate.Header = driver.Description + " (\"" + driver.Name + "\")";
            this.monitorPaneTemplate.EmbeddedView = monitorPaneView;
            this.monitorPaneTemplate.ValueVisible = true;
            this.monitorPaneTemplate.StatusVisible = true;
            this.monitorPaneTemplate.ConnectionSwitchEnabled = true;
            // Starts set, so the first tick can run straight away.
            this.refreshResetEvent = new ManualResetEventSlim(true);
            this.monitorPaneTemplate.RefreshTimer.Interval = TimeSpan.FromMilliseconds(DataChannelRefreshInterval);
            this.monitorPaneTemplate.RefreshTimer.Tick += this.DataChannelTimer_Tick;
        }

        public void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public void DisconnectCallback()
        {
            // Waits at most one refresh interval (200 ms) for an in-flight refresh to finish, then
            // stops the timer whether or not it did.
            this.refreshResetEvent.Wait(DataChannelRefreshInterval);
            this.monitorPaneTemplate.RefreshTimer.Stop();
            this.ls737Driver.OnDisconnectionComplete();
        }

        private void InstantiateDataChannels()
        {
            this.ls737Driver.FieldDataChannel = new DataChannel(
                this.ls737Driver.Name,
                Ls737DataChannelProvider.FieldDataChannelName,
                FieldDataChannelName,
                DataType.Double,
                averageInterval: Ls737DataChannelProvider.DataChannelRefreshInterval);
            // Channels are keyed by channel name; calling this twice for one driver would add a
            // duplicate key.
            this.ls737Driver.DataChannels.Add(
                this.ls737Driver.FieldDataChannel.ChannelName,
                this.ls737Driver.FieldDataChannel);

            this.ls737Driver.SetpointDataChannel = new DataChannel(
                this.ls737Driver.Name,
                Ls737DataChannelProvider.SetpointDataChannelName,
                "Field setpoint",
                DataType.Double,
                averageInterval: Ls737DataChannelProvider.DataChannelRefreshInterval);
            this.ls737Driver.DataChannels.Add(
                this.ls737Driver.SetpointDataChannel.ChannelName,
                this.ls737Driver.SetpointDataChannel);

            // Registers every channel the driver holds with the feed engine, including any added
            // elsewhere before this call.
            this.dataFeedEngine.AddRange(this.ls737Driver.DataChannels.Values);
        }

        private void DataChannelTimer_Tick(object sender, EventArgs e)
        {
            // Skips this tick while an earlier refresh is still running, so refreshes never
            // overlap.
            if (!this.refreshResetEvent.IsSet)
            {
                return;
            }

            this.refreshResetEvent.Reset();
            try
            {
                if (!this.ls737Driver.Connected)
                {
                    return;
                }

                this.RefreshDataChannelValues();
                this.ls737Driver.RefreshPropertyValues();
            }
            catch(System.Exception exception)
            {
                // Errors are reported to the pane and the timer keeps running; the finally block
                // re-arms the flag in every case.
                this.monitorPaneTemplate.ReportMonitorPaneOperationException(exception, "Zalsalix error updating data channels");
            }
            finally
            {
                // Also runs on the early return for a disconnected driver, so the flag is never
                // left reset.
                this.refreshResetEvent.Set();
            }
        }

        private void RefreshDataChannelValues()
        {
            if(!this.ls737Driver.Connected)
            {
                return;
            }

            if (this.ls737Driver.DataChannels == null)
            {
                return;
            }
            // Field and setpoint are read from the instrument here, once per 200 ms tick.
            this.ls737Driver.FieldDataChannel.UpdateCurrentValue(this.ls737Driver.Field);
            this.ls737Driver.SetpointDataChannel.UpdateCurrentValue(this.ls737Driver.FieldSetPoint);
        }
    }
}
