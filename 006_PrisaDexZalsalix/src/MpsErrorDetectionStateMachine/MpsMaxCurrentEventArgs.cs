using System;

namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
  /// <summary>
  /// Carries Magnet Power Supply Maximum Current event information in the MpsMaxCurrentDetected event.
  /// </summary>
  public class MpsMaxCurrentEventArgs : EventArgs
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="fullPowerDuration">
    /// The latest number of seconds for which the magnet power supply current control limit has been reached.
    /// </param>
    /// <param name="outputVoltage">
    /// The latest diagnostics output voltage.
    /// </param>
    public MpsMaxCurrentEventArgs(int fullPowerDuration, double outputVoltage)
    {
      FullPowerDuration = fullPowerDuration;
      OutputVoltage = outputVoltage;
      // Local time is captured at construction, so the message reports when the fault was
      // detected, not when the exception is created.
      DateTime = DateTime.Now;
    }

    public DateTime DateTime { get; set; }
    /// <summary>
    /// The latest number of seconds for which the magnet power supply current control limit has been reached.
    /// </summary>
    public int FullPowerDuration { get; }
    /// <summary>
    /// The latest diagnostics output voltage.
    /// </summary>
    public double OutputVoltage { get; }

    /// <summary>
    /// FullPowerDuration is the configured threshold passed in at detection, not a measured
    /// duration.
    /// </summary>
    public FieldControlException GetException()
    {
      // Only the sign of the voltage matters; zero is reported as -100%.
      var percentage = OutputVoltage > 0 ? "+100%" : "-100%";
      return new FieldControlException($"Magnet power supply current held at {percentage} output " +
                                       $"for {FullPowerDuration} seconds at {DateTime:G}.", FieldControlError.MpsMaxCurrent);
    }
  }
}
