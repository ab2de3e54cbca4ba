/*
 * Runs a set of network checks against the IP typed by the user and marks each one "O" for pass or
 * "X" for fail, after resetting all marks to "-". A test click first finds a local IPv4 address on
 * a wired or wireless adapter that has a gateway. It then starts two TCP listeners on configured
 * ports, makes an outgoing TCP connection that sends a test string, and sends an mDNS query. A
 * connection to the first listener carries a UDP port number, and UdpTest uses it for a
 * send-and-reply exchange with the peer. The listeners and the mDNS service are created once,
 * reused on later clicks, and shut down when the window closes.
 */
using Makaretu.Dns;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using WebRtc.NET.Utils;

namespace LormeLix.View
{
    public partial class MiracastDialog : Window
    {
        private IPAddress _ip;
        private TcpListener _listener7236;
        private TcpListener _listener50000;
        private MulticastService _mdns;
        /// <summary>
        /// These flags keep the two accept loops running; Window_Closed clears them.
        /// </summary>
        private bool _isReceive7236;
        private bool _isReceive50000;

        public MiracastDialog()
        {
            InitializeComponent();
        }

        private bool Ipv4Test()
        {
            try
            {
                // When no adapter qualifies, GetPhysicalIPAdress throws, so the check logs the
                // message, shows "X" and returns false, and ButtonTest_Click then runs no further
                // checks.
                _ip = GetPhysicalIPAdress();
                TB_Ipv4.Text = "O";
                return true;
            }
            catch (Exception e)
            {
                Log.srvlog.Error(e.Message);
                TB_Ipv4.Text = "X";
                return false;
            }
        }

        private async Task TcpSend()
        {
            try
            {
                using TcpClient client = new();
                // Refused connections and unresolvable hosts land in the catch and mark "X".
                await client.ConnectAsync(TextBoxIP.Text, Config.miracastHostTcpPort);
                TB_TcpSend.Text = client.Connected ? "O" : "X";
                BinaryWriter writer = new(client.GetStream(), Encoding.UTF8);
                // BinaryWriter writes the string with a length prefix ahead of its UTF-8 bytes.
                writer.Write("0AMiracastTest");
            }
            catch (Exception e)
            {
                Log.srvlog.Error(e.Message);
                TB_TcpSend.Text = "X";
            }
        }

        private async void TcpReceive7236()
        {
            try
            {
                // The null check means a second click reuses the loop already running instead of
                // binding the port again. The method is async void and is not awaited, so the
                // accept loop keeps running after the click handler moves on.
                if (_listener7236 == null)
                {
                    _listener7236 = new(IPAddress.Any, Config.miracastClientTcpPort);
                    _listener7236.Start();
                    _isReceive7236 = true;
                    while (_isReceive7236)
                    {
                        using TcpClient client = await _listener7236.AcceptTcpClientAsync();
                        if (client.Connected)
                        {
                            TB_TcpReceive_7236.Text = "O";
                            NetworkStream stream = client.GetStream();
                            // The buffer is sized from the client's receive buffer setting, so one
                            // read takes at most that many bytes.
                            byte[] buffer = new byte[client.ReceiveBufferSize];
                            await stream.ReadAsync(buffer, 0, buffer.Length);
                            // One read fills the buffer, the unused part stays zero, and only the
                            // text before the first newline is treated as the UDP port; text that is
                            // not a number gives -1, which UdpTest reports as a parse failure.
                            string message = Encoding.UTF8.GetString(buffer).Split('\n').First();
                            Log.srvlog.Debug($"TCP Test Socket Receive: {message}");
                            int port = int.TryParse(message, out int parsed) ? parsed : -1;
                            // UdpTest is async void, so the loop returns at once to accept the
                            // next connection while the UDP exchange runs.
                            UdpTest(port);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.srvlog.Error(e.Message);
                TB_TcpReceive_7236.Text = "X";
            }
        }

        private async void TcpReceive50000()
        {
            try
            {
                if (_listener50000 == null)
                {
                    _listener50000 = new(IPAddress.Any, Config.miracastClientTcpTouchPort);
                    _listener50000.Start();
                    _isReceive50000 = true;
                    while (_isReceive50000)
                    {
                        // This listener only checks that a connection arrives; the client is
                        // closed without anything being read from it.
                        TcpClient client = await _listener50000.AcceptTcpClientAsync();
                        if (client.Connected)
                        {
                            TB_TcpReceive_50000.Text = "O";
                            client.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.srvlog.Error(e.Message);
                TB_TcpReceive_50000.Text = "X";
            }
        }

        private IPAddress GetPhysicalIPAdress()
        {
            foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                GatewayIPAddressInformation gateway = iface.GetIPProperties().GatewayAddresses.FirstOrDefault();
                if (gateway != null && !gateway.Address.ToString().Equals("0.0.0.0"))
                {
                    if (iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        foreach (UnicastIPAddressInformation ip in iface.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // The first IPv4 unicast address of the first qualifying adapter
                                // wins; IPv6 addresses are passed over.
                                return ip.Address;
                            }
                        }
                    }
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }

        private void MdsnBroadCast()
        {
            var query = new Makaretu.Dns.Message();
            query.Questions.Add(new Question { Name = Config.miracastTestService, Type = DnsType.ANY, Class = DnsClass.IN });
            // On the first call, the service sends the captured query each time it discovers a
            // network interface after Start. Later calls send a new query with the same content
            // directly.
            if (_mdns == null)
            {
                _mdns = new MulticastService { UseIpv6 = false };
                _mdns.NetworkInterfaceDiscovered += (object o, NetworkInterfaceEventArgs e) => _mdns.SendQuery(query);
                _mdns.AnswerReceived += (object o, MessageEventArgs e) =>
                {
                    Console.WriteLine($"[AnswerReceived] {e.Message}");
                    // Answers arrive off the UI thread, so the mark is set through the dispatcher.
                    // Only an answer named exactly after the test service sets "O"; if no answer
                    // comes, the mark stays "-".
                    if (e.Message.Answers.Any(ans => ans.Name == Config.miracastTestService))
                    {
                        Application.Current.Dispatcher.Invoke(() => TB_Mdns.Text = "O");
                    }
                };
                _mdns.Start();
            }
            else
            {
                _mdns.SendQuery(query);
            }
        }

        private async void UdpTest(int port)
        {
            // -1 is the value TcpReceive7236 passes when the received text is not a number.
            if (port == -1)
            {
                Log.srvlog.Error("Parse UDP port fail.");
                TB_Udp.Text = "X";
                return;
            }
            using UdpClient client = new();
            try
            {
                client.Connect(TextBoxIP.Text, port);
                var sendData = Encoding.UTF8.GetBytes("123");
                client.Send(sendData, sendData.Length);
                // The reply is awaited with no timeout in this code, so the mark stays "-" until a
                // datagram comes back. Only a reply of exactly "456" counts as a pass.
                var result = await client.ReceiveAsync();
                TB_Udp.Text = Encoding.UTF8.GetString(result.Buffer) == "456" ? "O" : "X";
                client.Close();
            }
            catch (Exception e)
            {
                Log.srvlog.Error(e.Message);
                TB_Udp.Text = "X";
            }
        }

        private async void ButtonTest_Click(object sender, RoutedEventArgs e)
        {
            TB_Ipv4.Text = "-";
            TB_TcpSend.Text = "-";
            TB_TcpReceive_7236.Text = "-";
            TB_TcpReceive_50000.Text = "-";
            TB_Mdns.Text = "-";
            TB_Udp.Text = "-";
            if (Ipv4Test())
            {
                // Both listeners are started before the outgoing test connection, and the mDNS
                // query is sent only after TcpSend has finished.
                TcpReceive7236();
                TcpReceive50000();
                await TcpSend();
                MdsnBroadCast();
            }
        }

        private void TextBoxIP_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            ButtonTest.IsEnabled = IPAddress.TryParse(TextBoxIP.Text, out IPAddress _) && TextBoxIP.Text.Split('.').Count() == 4;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Clearing the flags and stopping the listeners ends both accept loops; a pending
            // accept on a stopped listener ends with an exception that the loop's catch handles.
            _isReceive7236 = false;
            _isReceive50000 = false;
            _listener7236?.Stop();
            _listener50000?.Stop();
            _mdns?.Dispose();
        }
    }
}
