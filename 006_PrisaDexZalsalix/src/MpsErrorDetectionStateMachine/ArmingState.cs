using System;
using System.Diagnostics;

namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
  /// <summary>
  /// Represents control logic as an object when magnet power supply current is at its control limit.
  /// </summary>
  public class ArmingState : State, IArmingState
  {
    private readonly int secondsToFlagMpsMaxCurrent;
    private Stopwatch stopwatch;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="vsmControllerConfiguration">
    /// The persistable user settings of the instrument.
    /// </param>
    public ArmingState(IVsmControllerConfiguration vsmControllerConfiguration)
    {
      this.secondsToFlagMpsMaxCurrent = vsmControllerConfiguration.SecondsToFlagMpsMaxCurrent;
      this.MpsMaxCurrentState = MpsMaxCurrentState.Arming;
    }

    /// <summary>
    /// Executes the entry action of a specific state object.
    /// </summary>
    public override void ExecuteEntryAction(StateTransition stateTransition)
    {
      // Restarted on every entry so each Arming period is timed on its own.
      stopwatch = Stopwatch.StartNew();
    }

    /// <summary>
    /// Executes the active state control logic with current measurement.
    /// </summary>
    public override void VsmControllerMeasurementUpdated(VsmControllerMeasurement measurement)
    {
      // Any reading off the limit returns to Ok, so the timer restarts from zero on the next
      // Arming entry.
      if (!measurement.MagnetCurrentAtControlLimit)
      {
        StateController.GoToNextState(new StateTransition(MpsMaxCurrentState.Ok));
      }
      else if (stopwatch.Elapsed > TimeSpan.FromSeconds(secondsToFlagMpsMaxCurrent))
      {
        StateController.GoToNextState(new StateTransition(MpsMaxCurrentState.Fault));
      }
    }
  }
}
