using PrisaDex.Zalsalix.PrisaDex737;
using System;
using System.ComponentModel;

namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
  /// <summary>
  /// Drives the Ok, Arming and Fault states from measurement updates and raises
  /// MpsMaxCurrentDetected when Fault is entered.
  /// </summary>
  public class MpsMaxCurrentDetector : IMpsMaxCurrentDetector
  {
    private readonly IOkState okState;
    private readonly IArmingState armingState;
    private readonly IFaultState faultState;
    private readonly IVsmControllerConfiguration vsmControllerConfiguration;
    private readonly IDiagnosticQuery diagnosticQuery;
    private readonly IVsmControllerMonitor vsmControllerMonitor;
    private bool disposed = false;

    public MpsMaxCurrentDetector(IOkState okState, IArmingState armingState, IFaultState faultState
      , IVsmControllerConfiguration vsmControllerConfiguration, IDiagnosticQuery diagnosticQuery
      , IVsmControllerMonitor vsmControllerMonitor)
    {
      this.okState = okState;
      this.armingState = armingState;
      this.faultState = faultState;
      this.vsmControllerConfiguration = vsmControllerConfiguration;
      this.diagnosticQuery = diagnosticQuery;
      this.vsmControllerMonitor = vsmControllerMonitor;

      // Each state calls back into this detector to change state, so the controller must be set
      // before any measurement arrives.
      this.okState.StateController = this;
      this.armingState.StateController = this;
      this.faultState.StateController = this;
    }

    /// <summary>
    /// Raised when the MPS maximum current fault is detected. Allows complete control over the process.
    /// </summary>
    public event EventHandler<MpsMaxCurrentEventArgs> MpsMaxCurrentDetected;

    #region implementation of IMpsMaxCurrentDetector

    public IState CurrentState { get; private set; }

    public void Start()
    {
      // The state is set before subscribing, so the first measurement never finds CurrentState
      // null.
      GoToNextState(new StateTransition(MpsMaxCurrentState.Ok));

      vsmControllerMonitor.VsmControllerMeasurementUpdated += VsmControllerMonitor_VsmControllerMeasurementUpdated;
    }

    public void GoToNextState(StateTransition stateTransition)
    {
      IState state;
      switch (stateTransition.NextState)
      {
        case MpsMaxCurrentState.Ok:
          state = okState;
          break;
        case MpsMaxCurrentState.Arming:
          state = armingState;
          break;
        case MpsMaxCurrentState.Fault:
          state = faultState;
          break;
        default:
          throw new InvalidEnumArgumentException(nameof(stateTransition.NextState), (int)stateTransition.NextState
            , typeof(MpsMaxCurrentState));
      }

      // The entry action runs before CurrentState changes, so the state is fully prepared when it
      // becomes current.
      state.ExecuteEntryAction(stateTransition);
      CurrentState = state;

      // The event is raised on every transition into Fault, including one requested while already
      // in Fault.
      if (stateTransition.NextState == MpsMaxCurrentState.Fault)
      {
        // The diagnostic is queried at the moment of the fault so its sign reflects the output at
        // that time.
        var fieldProgramVoltage = diagnosticQuery.GetDiagnostic(Diagnostics.FieldProgramVoltage);
        OnMpsMaxCurrentDetected(new MpsMaxCurrentEventArgs(vsmControllerConfiguration.SecondsToFlagMpsMaxCurrent
          , fieldProgramVoltage));
      }
    }

    #endregion

    #region implementation of IDisposable

    public void Dispose()
    {
      Dispose(true);

      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposed)
      {
        return;
      }

      if (disposing)
      {
        vsmControllerMonitor.VsmControllerMeasurementUpdated -= VsmControllerMonitor_VsmControllerMeasurementUpdated;
        disposed = true;
      }
    }

    #endregion

    protected virtual void OnMpsMaxCurrentDetected(MpsMaxCurrentEventArgs e)
    {
      MpsMaxCurrentDetected?.Invoke(this, e);
    }

    /// <summary>
    /// Runs on whatever thread raises the monitor's Updated event; Start must have been called
    /// first, or CurrentState is null.
    /// </summary>
    private void VsmControllerMonitor_VsmControllerMeasurementUpdated(object sender, VsmControllerMeasurementEventArgs e)
    {
      CurrentState.VsmControllerMeasurementUpdated(e.VsmControllerMeasurement);
    }
  }
}
