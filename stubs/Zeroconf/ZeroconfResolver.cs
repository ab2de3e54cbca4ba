// Stands in for Zeroconf's ZeroconfResolver: sends an mDNS PTR query with Makaretu.Dns.Multicast,
// collects the answers for a scan time and turns them into hosts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    public static class ZeroconfResolver
    {
        private const string ServiceTypesName = "_services._dns-sd._udp.local.";
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Asks for every service type announced on the network; the result maps each type to the
        /// addresses of the hosts that announced it.
        /// </summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync(CancellationToken cancellationToken = default)
        {
            var found = new List<KeyValuePair<string, string>>();
            await QueryAsync(ServiceTypesName, cancellationToken, (records, sender) =>
            {
                foreach (PTRRecord ptr in records.OfType<PTRRecord>().Where(p => SameName(p.Name, ServiceTypesName)))
                {
                    var pair = new KeyValuePair<string, string>(Normalize(ptr.DomainName), sender);
                    if (!found.Contains(pair))
                    {
                        found.Add(pair);
                    }
                }
            });
            return found.ToLookup(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Finds the hosts that announce the service type <paramref name="protocol"/>, each with
        /// its instance name, IPv4 address and the service's port from its SRV record.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, CancellationToken cancellationToken = default)
        {
            string serviceType = Normalize(protocol);
            var hosts = new List<ZeroconfHost>();
            await QueryAsync(serviceType, cancellationToken, (records, sender) =>
            {
                foreach (PTRRecord ptr in records.OfType<PTRRecord>().Where(p => SameName(p.Name, serviceType)))
                {
                    SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault(s => SameName(s.Name, Normalize(ptr.DomainName)));
                    if (srv == null)
                    {
                        continue;
                    }
                    var ipv4 = records.OfType<ARecord>().Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
                    ARecord address = ipv4.FirstOrDefault(a => SameName(a.Name, Normalize(srv.Target))) ?? ipv4.FirstOrDefault();
                    string ip = address != null ? address.Address.ToString() : sender;

                    ZeroconfHost host = hosts.FirstOrDefault(h => h.IPAddress == ip);
                    if (host == null)
                    {
                        host = new ZeroconfHost(ptr.DomainName.Labels.First(), ip);
                        hosts.Add(host);
                    }
                    host.ServiceTable[serviceType] = new ZeroconfService(serviceType, srv.Port);
                }
            });
            return hosts;
        }

        /// <summary>
        /// Sends a PTR query for <paramref name="name"/> on every interface that comes up, and
        /// hands each answer's records with the sender's address to <paramref name="onAnswer"/>
        /// (one at a time) until the scan time is over.
        /// </summary>
        private static async Task QueryAsync(string name, CancellationToken cancellationToken, Action<List<ResourceRecord>, string> onAnswer)
        {
            var gate = new object();
            using (var mdns = new MulticastService())
            {
                mdns.UseIpv6 = false;
                mdns.NetworkInterfaceDiscovered += (s, e) => mdns.SendQuery(name, DnsClass.IN, DnsType.PTR);
                mdns.AnswerReceived += (s, e) =>
                {
                    var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
                    lock (gate)
                    {
                        onAnswer(records, e.RemoteEndPoint.Address.ToString());
                    }
                };
                mdns.Start();
                try
                {
                    await Task.Delay(ScanTime, cancellationToken);
                }
                finally
                {
                    mdns.Stop();
                }
            }
        }

        private static string Normalize(DomainName name)
        {
            return Normalize(name.ToString());
        }

        private static string Normalize(string name)
        {
            return name.TrimEnd('.') + ".";
        }

        private static bool SameName(DomainName name, string normalized)
        {
            return string.Equals(Normalize(name), normalized, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class ZeroconfHost : IZeroconfHost
        {
            public ZeroconfHost(string displayName, string ipAddress)
            {
                DisplayName = displayName;
                IPAddress = ipAddress;
            }

            public string DisplayName { get; }

            public string IPAddress { get; }

            public Dictionary<string, IService> ServiceTable { get; } = new Dictionary<string, IService>();

            public IReadOnlyDictionary<string, IService> Services => ServiceTable;

            public override string ToString()
            {
                return $"{DisplayName} {IPAddress} " + string.Join(", ", ServiceTable.Values.Select(s => $"{s.Name}:{s.Port}"));
            }
        }

        private sealed class ZeroconfService : IService
        {
            public ZeroconfService(string name, int port)
            {
                Name = name;
                Port = port;
            }

            public string Name { get; }

            public int Port { get; }
        }
    }
}
