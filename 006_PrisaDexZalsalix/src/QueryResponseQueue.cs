using System.Collections.Concurrent;

namespace PrisaDex.Zalsalix
{
    public class QueryResponseQueue : BlockingCollection<string>
    {
        public QueryResponseQueue()
        {

        }
    }
}
