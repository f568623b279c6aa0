// Stand-in for Nancy's request: only the member that the Telritor Installer's module uses.
using System.Collections.Specialized;

namespace Nancy
{
    public class Request
    {
        public Request(NameValueCollection query)
        {
            this.Query = query;
        }

        /// <summary>
        /// The query string values by name; a missing name gives null.
        /// </summary>
        public dynamic Query { get; private set; }
    }
}
