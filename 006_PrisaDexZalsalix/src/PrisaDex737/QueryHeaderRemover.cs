namespace PrisaDex.Zalsalix.PrisaDex737 {
    using System;

    using PrisaDex.MLInfrastructure.InstrumentDriverCore;

    /// <summary>
    /// Provides a query header removing method.
    /// </summary>
    public class QueryHeaderRemover : IQueryHeaderRemover {
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueryHeaderRemover" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public QueryHeaderRemover(ILogger logger) {
            this.logger = logger;
        }

        /// <summary>
        /// Trims the header from response.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="response">The response.</param>
        /// <returns>A response with the header trimmed</returns>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="response"/> does not contain the string(header) that was
        /// taken from <paramref name="query"/>.
        /// </exception>
        public string RemoveHeaderFromResponse(string query, string response)
        {
            string header = ExtractHeader(query);
            // Matching is case-insensitive and finds the first occurrence, so any text before the
            // echoed header is dropped along with the header itself.
            int index = response.IndexOf(header, StringComparison.OrdinalIgnoreCase);

            if (index < 0) {
                var message = "Response (" + response + ") does not contain the expected query header (" + header + ").";
                logger.Error(message);
                throw new ArgumentException(message, nameof(response));
            }

            // Only the text after the header and its trailing space is returned.
            return response.Substring(index + header.Length);
        }

        private string ExtractHeader(string query)
        {
            // The '?' must appear after at least one character; a query that starts with '?' or
            // has no '?' is rejected.
            int index = query.IndexOf("?", StringComparison.Ordinal);

            if (index <= 0) {
                var message = "Query (" + query + ") does not contain a query.";
                logger.Error(message);
                throw new ArgumentException(message, nameof(query));
            }

            // The header is the query name with every '*' removed and a single space appended; for
            // example, "*FIELD? 1" gives "FIELD ".
            return $"{query.Substring(0, index).Replace("*", string.Empty)} ";
        }
    }
}
