using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using System;
using System.Diagnostics;

namespace PrisaDex.Zalsalix
{
  /// <summary>
  /// Turns each stream packet into a VsmControllerMeasurement, raises Updating, logs it, stores it
  /// as CurrentVsmControllerMeasurement, then raises Updated.
  /// </summary>
  public class VsmControllerMonitor : IVsmControllerMonitor
  {
    private readonly IPacketRetriever packetRetriever;
    private readonly ILogger logger;
    private readonly ITimestamp timestamp;
    private readonly IVsmControllerMeasurementLogger measurementLogger;
    private readonly IVsmControllerConfiguration vsmControllerConfiguration;
    private long maxTotalMonitorElapsed = default;
    private bool disposed = false;

    public VsmControllerMonitor(IPacketRetriever packetRetriever, ILogger logger
      , ITimestamp timestamp, IVsmControllerMeasurementLogger measurementLogger
      , IVsmControllerConfiguration vsmControllerConfiguration)
    {
      this.packetRetriever = packetRetriever;
      this.logger = logger;
      this.timestamp = timestamp;
      this.measurementLogger = measurementLogger;
      this.vsmControllerConfiguration = vsmControllerConfiguration;

      PreferredUnits = FieldUnits.Kilooersted;

      // Subscribes for the whole lifetime of the object; only Dispose removes this handler from
      // the packet retriever.
      this.packetRetriever.StreamPacketRetrieved += PacketRetriever_StreamPacketRetrieved;
    }

    /// <summary>
    /// Raised before the CurrentVsmControllerMeasurement is updated with a new VsmControllerMeasurement. 
    /// Allows complete control over the process, avoids the need for a Lock object.
    /// </summary>
    public event EventHandler<VsmControllerMeasurementEventArgs> VsmControllerMeasurementUpdating;

    /// <summary>
    /// Raised after the CurrentVsmControllerMeasurement has been updated with a new VsmControllerMeasurement. 
    /// </summary>
    public event EventHandler<VsmControllerMeasurementEventArgs> VsmControllerMeasurementUpdated;

    public FieldUnits PreferredUnits { get; set; }

    public VsmControllerMeasurement CurrentVsmControllerMeasurement { get; private set; }

    #region implementation of IDisposable

    public void Dispose()
    {
      // Dispose of unmanaged resources.
      Dispose(true);

      // Suppress finalization.
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposed)
      {
        return;
      }

      // If disposing equals true, dispose all managed and unmanaged resources.
      if (disposing)
      {
        // Unsubscribing here stops further packets reaching this monitor after disposal.
        packetRetriever.StreamPacketRetrieved -= PacketRetriever_StreamPacketRetrieved;
        // Dispose managed resources which implement IDisposable here, if any. 
        disposed = true;
      }
    }

    #endregion

    protected virtual void OnVsmControllerMeasurementUpdating(VsmControllerMeasurementEventArgs e)
    {
      VsmControllerMeasurementUpdating?.Invoke(this, e);
    }

    protected virtual void OnVsmControllerMeasurementUpdated(VsmControllerMeasurementEventArgs e)
    {
      VsmControllerMeasurementUpdated?.Invoke(this, e);
    }

    /// <summary>
    /// Once we've exchange connect commands with the instrument we subscribe to this event. 
    /// For each measurement packet.
    /// </summary>
    private void PacketRetriever_StreamPacketRetrieved(object sender, StreamPacketEventArgs e)
    {
      var swTotal = Stopwatch.StartNew();
      // Creates and initializes a measurement from retrieved packet stream.
      var retrievedVsmControllerMeasurement = VsmControllerMeasurement
        .CreateFromPacket(e.PacketStream, PreferredUnits, timestamp, logger);

      // Updating handlers run before the measurement is logged or stored, so they still see the
      // previous CurrentVsmControllerMeasurement.
      OnVsmControllerMeasurementUpdating(new VsmControllerMeasurementEventArgs(retrievedVsmControllerMeasurement));
      var updatingEventElapsed = swTotal.ElapsedMilliseconds;

      // Both readings are taken with no work between them, so this value is normally zero and does
      // not measure the log call below.
      var logEventElapsed = swTotal.ElapsedMilliseconds - updatingEventElapsed;
      measurementLogger.Log(retrievedVsmControllerMeasurement);

      // Assigned before Updated, so Updated handlers read this measurement as the current one.
      CurrentVsmControllerMeasurement = retrievedVsmControllerMeasurement;
      OnVsmControllerMeasurementUpdated(new VsmControllerMeasurementEventArgs(retrievedVsmControllerMeasurement));
      var totalElapsed = swTotal.ElapsedMilliseconds;
      // Only a new maximum is logged, so the debug log grows only when a packet takes longer than
      // every earlier one.
      if (totalElapsed > maxTotalMonitorElapsed)
      {
        maxTotalMonitorElapsed = totalElapsed;
        logger.Debug($"Total monitor event elapsed = {totalElapsed}ms " +
                     $"(Updating event = {updatingEventElapsed}, Updated event = {logEventElapsed}).");
      }
    }
  }
}
