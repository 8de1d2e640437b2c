// Starts the usbmuxd stand-in (see StandInServer.cs) with the devices named on its command line.
using MobileConnector.Apple.USBMUXD;
using System;
using System.Threading;

namespace Usbmuxd
{
    public static class Program
    {
        /// <summary>
        /// Serves until stopped.
        /// </summary>
        /// <param name="args">One a device: SERIAL,NAME,USB or SERIAL,NAME,Network.</param>
        public static void Main(string[] args)
        {
            var server = new StandInServer(MuxProtocol.Endpoint(), args);
            server.Start();
            Console.WriteLine($"usbmuxd stand-in on port {server.Port} with {args.Length} device(s)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
