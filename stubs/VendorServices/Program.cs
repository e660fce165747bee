// Console host of the vendor services stand-in (see VendorServer.cs).
// Usage: VendorServices.exe <port> <patches folder> <reports folder>
using System;

namespace VendorServices
{
    class Program
    {
        static void Main(string[] args)
        {
            var server = new VendorServer(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine("Vendor services on port " + args[0] + ". Ctrl+C stops them.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
