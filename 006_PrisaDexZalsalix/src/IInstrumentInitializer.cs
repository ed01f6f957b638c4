namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// Initializes the 737 as soon as the driver is connected.
    /// </summary>
    public interface IInstrumentInitializer
    {
        void Initialize();

        /// <summary>
        /// Separate from Initialize so the ID can be queried on its own.
        /// </summary>
        void QueryInstrumentId();
    }
}
