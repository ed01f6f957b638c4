using System;

namespace PrisaDex.Zalsalix.MpsErrorDetectionStateMachine
{
    /// <summary>
    /// Raises MpsMaxCurrentDetected when the magnet supply reaches maximum current.
    /// </summary>
    public interface IMpsMaxCurrentDetector : IDisposable
    {
        event EventHandler<MpsMaxCurrentEventArgs> MpsMaxCurrentDetected;

        IState CurrentState { get; }

        void Start();
        /// <summary>
        /// Moves to the state named by the transition.
        /// </summary>
        void GoToNextState(StateTransition stateTransition);
    }
}
