namespace PrisaDex.Zalsalix
{
    public interface IQueryHeaderRemover
    {
        /// <summary>
        /// Strips the echoed query header from the response.
        /// </summary>
        string RemoveHeaderFromResponse(string query, string response);
    }
}
