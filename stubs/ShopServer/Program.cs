// Stands in for the shop's server (and its licence server, which always refuses): runs the
// stand-in until killed. Data folder: the first argument, else the project's data folder.
using System;
using System.Threading;

namespace ShopServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = Server.Start(args.Length > 0 ? args[0] : Server.DefaultDataDirectory);
            Console.WriteLine("ShopServer listening on https://127.0.0.1:443 (shop.example, files.example, updates.example, notify.example)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
