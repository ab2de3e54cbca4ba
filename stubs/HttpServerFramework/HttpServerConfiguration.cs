// Stands in for Ralvotia.HttpServerFramework.HttpServerConfiguration. The program sets nothing on
// it, so the server listens on port 80 of every address, as Config.HttpServerPort says by default.
using System.Net;

namespace Ralvotia.HttpServerFramework
{
    public sealed class HttpServerConfiguration
    {
        public int Port { get; } = 80;

        public IPAddress ListenAddress { get; } = IPAddress.Any;

        /// <summary>
        /// How many connections are served at once; further clients wait to be accepted.
        /// </summary>
        public int MaxClients { get; } = 10;

        /// <summary>
        /// The largest request body, in bytes, that the server reads.
        /// </summary>
        public int MaxPostSize { get; } = 25 * 1024 * 1024;
    }
}
