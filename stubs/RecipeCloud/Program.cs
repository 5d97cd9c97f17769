// Stand-in for the recipe cloud service: starts the server on the address and ports given on the
// command line and runs until the process is ended.
using System;
using System.Threading;

namespace RecipeCloud
{
    internal static class Program
    {
        /// <summary>
        /// RecipeCloud.exe ADDRESS PORT [SOCKET-PORT [UPDATE-FEED-FILE]]; the socket port is PORT + 1
        /// unless given.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: RecipeCloud.exe ADDRESS PORT [SOCKET-PORT [UPDATE-FEED-FILE]]");
                return 2;
            }
            var port = Int32.Parse(args[1]);
            var socketPort = args.Length > 2 ? Int32.Parse(args[2]) : port + 1;
            var server = new RecipeCloudServer(args[0], port, socketPort, args.Length > 3 ? args[3] : null);
            server.Start();
            Console.WriteLine("Recipe cloud stand-in: API {0}  socket {1}  update feed {0}api/v1/update/", server.BaseUrl, server.SocketUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
