// Stands in for the screen-sharing receiver device (see ReceiverDevice.cs): its command line and
// the ports it serves, which carry the same values as the program's Config.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Receiver
{
    public class ReceiverOptions
    {
        /// <summary>The only address listened on: loopback unless the command line names one.</summary>
        public IPAddress Address = IPAddress.Loopback;

        /// <summary>The control channel, Config.hostPort. 0 picks a free port.</summary>
        public int HostPort = 8888;

        /// <summary>UdpBroadcast's port, also the network test's command port. 0 picks a free port.</summary>
        public int DiscoveryPort = 20002;

        /// <summary>Config.hostHttpPort: the network test's download, and screenshots. 0 turns it off.</summary>
        public int HttpPort = 8080;

        /// <summary>The other ports the network test scans (below).</summary>
        public bool Probes = true;

        public string Name = "Receiver stand-in";

        public int ScreenWidth = 1920;

        public int ScreenHeight = 1080;

        public TextWriter Output = Console.Out;

        /// <summary>Config.WebSocketPort, Config.ByomAudioWebSocketPort and Config.ByomVideoWebSocketPort.</summary>
        public static readonly int[] WebSocketPorts = { 6790, 6789, 6791 };

        /// <summary>The network test's connect-only TCP checks: P2P and OverInfra handshakes, touchback, Google Cast.</summary>
        public static readonly int[] TcpProbePorts = { 7236, 7250, 50000, 8008, 8009 };

        /// <summary>Config.webRtcHostMinPort..webRtcHostMaxPort and the Miracast range 9980..9999.</summary>
        public static IEnumerable<int> UdpProbePorts => Enumerable.Range(65435, 101).Concat(Enumerable.Range(9980, 20));

        public const string Usage =
            "usage: Receiver [address] [--host-port N] [--discovery-port N] [--http-port N] [--no-probes] [--name NAME]";

        /// <summary>Reads the command line; throws ArgumentException with the usage on a bad one.</summary>
        public static ReceiverOptions Parse(string[] args)
        {
            var options = new ReceiverOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(Usage);
                int NextPort() => int.TryParse(Next(), out int port) && port >= 0 && port <= 65535 ? port : throw new ArgumentException(Usage);

                switch (arg)
                {
                    case "--host-port":
                        options.HostPort = NextPort();
                        break;
                    case "--discovery-port":
                        options.DiscoveryPort = NextPort();
                        break;
                    case "--http-port":
                        options.HttpPort = NextPort();
                        break;
                    case "--no-probes":
                        options.Probes = false;
                        break;
                    case "--name":
                        options.Name = Next();
                        break;
                    default:
                        if (arg.StartsWith("-") || !IPAddress.TryParse(arg, out options.Address))
                        {
                            throw new ArgumentException(Usage);
                        }
                        break;
                }
            }
            return options;
        }
    }
}
