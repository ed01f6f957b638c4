namespace PrisaDex.Linearization
{
    /// <summary>
    /// The possible states the utility can be in.
    /// </summary>
    public enum LinearizationUtilityState
    {
        /// <summary>
        /// Indicates the utility is waiting for the sweep to start.
        /// </summary>
        Idle,

        /// <summary>
        /// Indicates the utility is running the sweep.
        /// </summary>
        Running,

        /// <summary>
        /// Indicates the utility is canceling the sweep.
        /// </summary>
        Canceled,

        /// <summary>
        /// Indicates the utility encountered an error while running the sweep.
        /// </summary>
        Error,

        /// <summary>
        /// Indicates the utility is done running the sweep.
        /// </summary>
        Complete
    }
}
