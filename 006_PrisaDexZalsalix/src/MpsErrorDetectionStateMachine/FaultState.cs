namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
  /// <summary>
  /// Represents control logic as an object when magnet power supply current is held at its control limit for a specified time.
  /// </summary>
  public class FaultState : State, IFaultState
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    public FaultState()
    {
      MpsMaxCurrentState = MpsMaxCurrentState.Fault;
    }

    /// <summary>
    /// Executes the active state control logic with current measurement.
    /// </summary>
    public override void VsmControllerMeasurementUpdated(VsmControllerMeasurement measurement)
    {
      // Fault holds until the current leaves its limit; it never goes back to Arming directly.
      if (!measurement.MagnetCurrentAtControlLimit)
      {
        StateController.GoToNextState(new StateTransition(MpsMaxCurrentState.Ok));
      }
    }
  }
}
