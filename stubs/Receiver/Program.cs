// Stands in for the screen-sharing receiver device (see ReceiverDevice.cs): the console entry.
using System;
using System.Net.Sockets;
using System.Threading;

namespace Receiver
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            ReceiverOptions options;
            try
            {
                options = ReceiverOptions.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            using (var device = new ReceiverDevice(options))
            {
                try
                {
                    device.Start();
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine($"control channel port {options.HostPort}: {e.Message}");
                    return 1;
                }

                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                Console.WriteLine($"Receiver \"{options.Name}\" ready; Ctrl+C stops it.");
                stop.Wait();
            }
            return 0;
        }
    }
}
