using System;

namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Updates the field reading over a period of time to provide a longer
    /// term average.
    /// </summary>
    public interface IFieldAverager : IDisposable
    {
        /// <summary>
        /// Delivers the averaged reading once averaging completes.
        /// </summary>
        event EventHandler<FieldAveragingDoneEventArgs> FieldAveragingDone;

        /// <summary>
        /// Raised when the reading overloads during averaging.
        /// </summary>
        event EventHandler FieldOverload;

        IFieldControllerConfiguration FieldControllerConfiguration { get; set; }

        void Start();

        void Stop();
    }
}
