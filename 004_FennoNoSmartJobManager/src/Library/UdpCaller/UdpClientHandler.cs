using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using FennoNo.AllaTia.Windows.AllaTia.Library.Extensions;

namespace FennoNo.SmartJobManager.Library.UdpCaller
{
    /// <summary>
    /// The program's one UDP socket: keep-alives go to the server's UDP port, and the server's
    /// packets come back to it on a background thread.
    /// </summary>
    public class UdpClientHandler
    {
        private const int UdpServicePort = 11112;
        private static readonly ILog log = LogManager.GetLogger(typeof(UdpClientHandler));
        private readonly UdpClient udpClient;
        private bool listening;

        public static UdpClientHandler Client { get; } = new UdpClientHandler();

        public static event EventHandler<Packet> PacketReceived;

        private UdpClientHandler()
        {
            udpClient = new UdpClient { EnableBroadcast = true, DontFragment = true, ExclusiveAddressUse = false };
            // Port 0 lets the OS choose a free local port; server replies return to it.
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        /// <summary>
        /// Tells the server that the user works at this computer; startReceiving also starts
        /// receiving the server's packets.
        /// </summary>
        public void KeepAlive(string userName, bool startReceiving)
        {
            if (startReceiving && !listening)
            {
                listening = true;
                new Thread(Receive) { IsBackground = true, Name = "SJM UDP" }.Start();
            }

            var packet = new Packet { PacketType = Packet.MessageTypes.PingLogin, UserName = userName, Message = Constants.Hostname };
            var message = packet.ToByte();
            try
            {
                // The setting may be an IP literal or a host name, resolved to its first IPv4 address.
                if (!IPAddress.TryParse(UniversalSettings.FennoNoAddress, out var destination))
                {
                    destination = Dns.GetHostAddresses(UniversalSettings.FennoNoAddress).First(address => address.AddressFamily == AddressFamily.InterNetwork);
                }
                udpClient.Send(message, message.Length, new IPEndPoint(destination, UdpServicePort));
            }
            catch (Exception ex)
            {
                log.Warn("Problem sending message", ex, false);
            }
        }

        private void Receive()
        {
            while (listening)
            {
                try
                {
                    var endPoint = new IPEndPoint(IPAddress.Any, 0);
                    // Closing the socket makes this throw, and the loop ends once listening is false.
                    var bytes = udpClient.Receive(ref endPoint);
                    PacketReceived?.Invoke(this, new Packet(bytes));
                }
                catch (Exception ex)
                {
                    log.Error("Receiving thread encountered an issue", ex, false);
                }
            }
        }

        public void CloseUdp()
        {
            listening = false;
            udpClient.Close();
        }
    }
}
