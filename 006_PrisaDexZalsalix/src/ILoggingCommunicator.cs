namespace PrisaDex.Zalsalix
{
    /// <summary>
    /// A communicator that can log the messages it sends internally.  It is expected to wrap
    /// another communicator and simply decorate it with the logging functionality.
    /// </summary>
    public interface ILoggingCommunicator
    {
        void Write(string command);

        /// <summary>
        /// Returns the response to the query.
        /// </summary>
        string Query(string query);
    }
}
