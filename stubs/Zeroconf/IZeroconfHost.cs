// Stands in for Zeroconf's IZeroconfHost and IService: one responding host and the services it
// announced, keyed by service type ("_name._tcp.local.").
using System.Collections.Generic;

namespace Zeroconf
{
    public interface IZeroconfHost
    {
        string DisplayName { get; }

        string IPAddress { get; }

        IReadOnlyDictionary<string, IService> Services { get; }
    }

    public interface IService
    {
        string Name { get; }

        int Port { get; }
    }
}
