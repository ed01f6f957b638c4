namespace PrisaDex.Linearization
{
	/// <summary>
	/// Step carries the number of readings collected so far, not the sweep step number.
	/// </summary>
	public sealed class LinearizationProgress
	{
		public LinearizationProgress(int percentComplete, string status, int step)
		{
			this.PercentComplete = percentComplete;
			this.Status = status;
			this.Step = step;
		}

		public int PercentComplete { get; }
		public string Status { get; }
		public int Step { get; }
	}
}
