// Stand-in for the whereis server, which is not to be had: started by hand as
// WhereisServer.exe PREFIX FOLDER, for example WhereisServer.exe http://+:80/ C:\packages
using System;

namespace Telritor.WhereisServer
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: WhereisServer.exe PREFIX FOLDER, for example WhereisServer.exe http://+:80/ C:\\packages");
                return 1;
            }

            using (var server = new WhereisServer(args[0], args[1]))
            {
                server.Start();
                Console.WriteLine("Serving the packages listed in " + WhereisServer.LISTING_FILE_NAME + " of " + args[1] + " on " + args[0] + ". Press Enter to stop.");
                Console.ReadLine();
            }

            return 0;
        }
    }
}
