using System;

namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
    /// <summary>
    /// Raises ShortIntervalElapsed repeatedly at the interval given to Start.
    /// </summary>
    public interface IShortIntervalTimer : IDisposable
    {
        event EventHandler<ShortIntervalElapsedEventArgs> ShortIntervalElapsed;

        void Start(int intervalMilliseconds);
        void Stop();
    }
}
