using System.Collections.Generic;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.InstrumentDriverCore;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Communicators;

namespace PrisaDex.Zalsalix.PrisaDex737
{
	/// <summary>
	/// Sends the slew-rate limit to the instrument, but only when it differs from the last value
	/// this instance sent.
	/// </summary>
	public class SlewRateLimitCommand : ISlewRateLimitCommand
	{
		private readonly ICommunicator communicator;
		private readonly ILogger logger;
		private CollectionOfDouble currentSlewRateLimitParams = new CollectionOfDouble();

		public SlewRateLimitCommand(ICommunicator communicator, ILogger logger)
		{
			this.communicator = communicator;
			this.logger = logger;
		}

		public void SetSlewRateLimitParamsIfNecessary(CollectionOfDouble slewRateLimitParams)
		{
			ThrowIfInvalid(slewRateLimitParams);

			// A repeated identical value is skipped, so the instrument sees one write per change.
			// The cache starts empty, so the first call with any non-empty collection always
			// writes.
			if (currentSlewRateLimitParams
				.AreEqual(slewRateLimitParams))
			{
				return;
			}

			communicator.Write($"{Constants.ScpiCommands.LimitFunction} {slewRateLimitParams}");
			// The cache is updated only after Write returns, so a write that throws leaves the old
			// value and the next call retries.
			currentSlewRateLimitParams = slewRateLimitParams;
		}

		private void ThrowIfInvalid(ICollection<double> slewRateLimitParams)
		{
			if (slewRateLimitParams == null)
			{
				logger.Error("Slew rate limit parameter cannot be null.");
				throw new System.ArgumentNullException(nameof(slewRateLimitParams));
			}
		}
	}
}
