namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
    /// <summary>The supply's current is off its limit; a reading at the limit starts arming.</summary>
    public class OkState : State, IOkState
    {
        public OkState() => MpsMaxCurrentState = MpsMaxCurrentState.Ok;

        public override void VsmControllerMeasurementUpdated(VsmControllerMeasurement measurement)
        {
            if (measurement.MagnetCurrentAtControlLimit)
            {
                StateController.GoToNextState(new StateTransition(MpsMaxCurrentState.Arming));
            }
        }
    }
}
