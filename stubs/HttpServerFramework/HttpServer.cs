// Stands in for Ralvotia.HttpServerFramework.HttpServer: a small HTTP/1.1 server on a TcpListener.
// Each connection carries one request, which goes to the registered handlers in the order they
// were registered; the first that returns true has answered it, and 404 follows when none does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralvotia.HttpServerFramework.Domain;
using Ralvotia.HttpServerFramework.Internal;

namespace Ralvotia.HttpServerFramework
{
    public sealed class HttpServer
    {
        private const int MaxHeaderSize = 64 * 1024;
        private static readonly byte[] HeaderEnd = { 13, 10, 13, 10 };

        private readonly HttpServerConfiguration _configuration;
        private readonly List<IRequestHandler> _handlers = new List<IRequestHandler>();
        private TcpListener _listener;
        private CancellationTokenSource _stopSource;

        public HttpServer(HttpServerConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void RegisterHandler(IRequestHandler handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }
        }

        /// <summary>
        /// Checks the configuration, then listens and accepts clients in the background.
        /// </summary>
        public void Start()
        {
            ConfigurationValidator.ValidateAndTrhowExceptions(_configuration);
            _stopSource = new CancellationTokenSource();
            _listener = new TcpListener(_configuration.ListenAddress, _configuration.Port);
            _listener.Start();
            _ = AcceptClientsAsync(_listener, new SemaphoreSlim(_configuration.MaxClients), _stopSource.Token);
        }

        public void Stop()
        {
            _stopSource?.Cancel();
            _listener?.Stop();
            _listener = null;
        }

        private async Task AcceptClientsAsync(TcpListener listener, SemaphoreSlim clientSlots, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    await clientSlots.WaitAsync(token);
                    client = await listener.AcceptTcpClientAsync(token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    clientSlots.Release();
                    continue;
                }
                _ = Task.Run(() => ServeClientAsync(client, clientSlots));
            }
        }

        private async Task ServeClientAsync(TcpClient client, SemaphoreSlim clientSlots)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var response = new HttpResponse(stream);
                    HttpRequest request;
                    try
                    {
                        request = await ReadRequestAsync(stream);
                    }
                    catch (RequestException e)
                    {
                        response.ResponseCode = e.Code;
                        await response.WriteStatusAsync();
                        return;
                    }
                    if (request == null)
                    {
                        return;
                    }

                    IRequestHandler[] handlers;
                    lock (_handlers)
                    {
                        handlers = _handlers.ToArray();
                    }
                    bool handled = false;
                    try
                    {
                        foreach (IRequestHandler handler in handlers)
                        {
                            if (await handler.Handle(request, response))
                            {
                                handled = true;
                                break;
                            }
                        }
                    }
                    catch (Exception) when (!response.HeadersSent)
                    {
                        response.ResponseCode = HttpResponseCode.InternalServerError;
                        await response.WriteStatusAsync();
                        return;
                    }

                    if (!handled)
                    {
                        response.ResponseCode = HttpResponseCode.NotFound;
                        await response.WriteStatusAsync();
                    }
                    else if (!response.HeadersSent)
                    {
                        await response.WriteHeadersAsync(0, null);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
                // The client went away; there is no one left to answer.
            }
            finally
            {
                clientSlots.Release();
            }
        }

        /// <summary>
        /// Reads the request line, the headers and a Content-Length body. Returns null when the
        /// client closes the connection before sending a request.
        /// </summary>
        private async Task<HttpRequest> ReadRequestAsync(Stream stream)
        {
            var received = new List<byte>();
            byte[] buffer = new byte[8192];
            int headerLength = -1;
            while (headerLength < 0)
            {
                int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    if (received.Count == 0)
                    {
                        return null;
                    }
                    throw new RequestException(HttpResponseCode.BadRequest);
                }
                received.AddRange(buffer.Take(read));
                headerLength = IndexOf(received, HeaderEnd);
                if (headerLength < 0 && received.Count > MaxHeaderSize)
                {
                    throw new RequestException(HttpResponseCode.BadRequest);
                }
            }

            string[] lines = Encoding.ASCII.GetString(received.ToArray(), 0, headerLength).Split("\r\n");
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/"))
            {
                throw new RequestException(HttpResponseCode.BadRequest);
            }
            if (!Enum.GetNames(typeof(RequestMethod)).Contains(requestLine[0]))
            {
                throw new RequestException(HttpResponseCode.NotImplemented);
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    throw new RequestException(HttpResponseCode.BadRequest);
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                headers[name] = headers.TryGetValue(name, out string earlier) ? earlier + ", " + value : value;
            }

            byte[] content = new byte[0];
            if (headers.TryGetValue("Content-Length", out string lengthText))
            {
                if (!int.TryParse(lengthText, out int length) || length < 0)
                {
                    throw new RequestException(HttpResponseCode.BadRequest);
                }
                if (length > _configuration.MaxPostSize)
                {
                    throw new RequestException(HttpResponseCode.PayloadTooLarge);
                }
                content = new byte[length];
                int have = Math.Min(length, received.Count - headerLength - HeaderEnd.Length);
                received.CopyTo(headerLength + HeaderEnd.Length, content, 0, have);
                while (have < length)
                {
                    int read = await stream.ReadAsync(content, have, length - have);
                    if (read == 0)
                    {
                        throw new RequestException(HttpResponseCode.BadRequest);
                    }
                    have += read;
                }
            }

            string target = requestLine[1];
            int query = target.IndexOf('?');
            return new HttpRequest
            {
                Method = Enum.Parse<RequestMethod>(requestLine[0]),
                Url = Uri.UnescapeDataString(query < 0 ? target : target.Substring(0, query)),
                Parameters = query < 0 ? new Dictionary<string, string>() : ParseQuery(target.Substring(query + 1)),
                Version = requestLine[2],
                RequestSize = content.Length,
                RequestContent = content,
                Headers = headers
            };
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var parameters = new Dictionary<string, string>();
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                parameters[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return parameters;
        }

        private static int IndexOf(List<byte> data, byte[] pattern)
        {
            for (int i = 0; i <= data.Count - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private sealed class RequestException : Exception
        {
            public HttpResponseCode Code { get; }

            public RequestException(HttpResponseCode code)
            {
                Code = code;
            }
        }
    }
}
