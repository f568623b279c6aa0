// Stand-in for Nancy's module base class, in Nancy 1.x's shape: Get["/path"] = parameters => ...;
// with only the members that the Telritor Installer's module uses.
using System;
using System.Collections.Generic;

namespace Nancy
{
    public abstract class NancyModule
    {
        protected NancyModule()
        {
            this.Get = new RouteBuilder();
        }

        /// <summary>
        /// The GET routes of this module, by path.
        /// </summary>
        public RouteBuilder Get { get; private set; }

        /// <summary>
        /// The request being answered; the host sets it before a route runs.
        /// </summary>
        public Request Request { get; set; }

        public class RouteBuilder
        {
            private readonly Dictionary<string, Func<dynamic, dynamic>> routes =
                new Dictionary<string, Func<dynamic, dynamic>>(StringComparer.OrdinalIgnoreCase);

            public Func<dynamic, dynamic> this[string path]
            {
                set { this.routes[Normalize(path)] = value; }
            }

            /// <summary>
            /// Paths match without regard to case or a trailing slash, as in Nancy.
            /// </summary>
            internal Func<dynamic, dynamic> Find(string path)
            {
                Func<dynamic, dynamic> action;
                return this.routes.TryGetValue(Normalize(path), out action) ? action : null;
            }

            private static string Normalize(string path)
            {
                return "/" + path.Trim('/');
            }
        }
    }
}
