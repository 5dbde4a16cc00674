/*
 * Sends and receives UDP datagrams over one broadcast-enabled socket bound to an OS-chosen port on
 * all interfaces. The constructor creates the socket and a named background thread; Start sets the
 * listening flag and starts that thread, which blocks in Receive, wraps each datagram in a Packet
 * and raises PacketReceived. KeepAlive builds a PingLogin packet and sends it to the configured
 * address on the service port, and send errors are logged rather than passed to the caller.
 * CloseUdp clears the flag and closes the socket, and Dispose calls it at most once.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using FennoNo.AllaTia.Windows.AllaTia.Library.Extensions;

namespace FennoNo.AllaTia.Library.Service.UdpCaller
{
    public class UdpClientHandler : IDisposable
    {
        /// <summary>
        /// Raised on the receiver thread. Handlers run inside the loop's try, so an exception they
        /// throw is logged and receiving continues.
        /// </summary>
        public event EventHandler<Packet> PacketReceived;
        private UdpClient udpClient;
        private Thread receiver;
        /// <summary>
        /// Set to true by Start and to false by CloseUdp. The receive loop checks it before each
        /// blocking Receive.
        /// </summary>
        private bool listening = false;
        private static readonly ILog log = LogManager.GetLogger(typeof(UdpClientHandler));
        protected bool Disposed { get; private set; }

        public UdpClientHandler(string threadName)
        {
            this.SetupUdp();
            this.SetupReceiverThread(threadName);
        }

        public void Start()
        {
            listening = true;
            // Thread.Start throws if it is called a second time, so Start can succeed only once
            // per handler.
            receiver.Start();
        }

        private void SetupUdp()
        {
            udpClient = new UdpClient
            {
                EnableBroadcast = true,
                DontFragment = true,
                ExclusiveAddressUse = false
            };
            // Port 0 lets the OS pick a free local port, and replies arrive on whatever port it
            // assigned.
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        private void SetupReceiverThread(string threadName)
        {
            receiver = new Thread(ReceiverThreadProc)
            {
                IsBackground = true,
                Name = threadName
            };
        }
        private void ReceiverThreadProc()
        {
            while (listening)
            {
                try
                {
                    byte[] bytes = null;
                    IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

                    // Blocks until a datagram arrives and overwrites endPoint with the sender's
                    // address. Once the socket is closed, this call throws; the exception is
                    // logged and the loop then ends because listening is false.
                    bytes = udpClient.Receive(ref endPoint);
                    if (bytes != null)
                    {
                        Packet p = new Packet(bytes);

                        // raise event
                        PacketReceived?.Invoke(this, p);
                    }
                }
                catch(Exception ex)
                {
                    log.Error("Receiving thread encountered an issue", ex, false);
                }
            }
        }

        public void CloseUdp()
        {
            if(udpClient == null)
                return;

            // Cleared before Close so the receiver exits after its interrupted Receive instead of
            // waiting again.
            listening = false;
            log.Debug("Closing udp client");
            try
            {
                udpClient.Close();
            }
            catch (SocketException ex)
            {
                log.Error("Error closing udp client", ex);
            }
        }

        private void Send(byte[] message)
        {
            try
            {
                IPAddress destAddress;
                if (!(IPAddress.TryParse(UniversalSettings.FennoNoAddress, out destAddress)))
                {
                    var addresses = Dns.GetHostEntry(UniversalSettings.FennoNoAddress).AddressList;
                    IPAddress[] addr = Array.FindAll(addresses, x => x.AddressFamily == AddressFamily.InterNetwork);
                    if (addr.Length > 0)
                    {
                        destAddress = addr[0];
                    }
                    else
                    {
                        // Caught below and logged as a warning, so KeepAlive callers never see it.
                        throw new UdpConnectionException("Could not resolve address");
                    }
                }
                Send(destAddress, Constants.UdpServicePort, message);
            }
            catch (Exception ex)
            {
                log.Warn("Problem sending message", ex);
            }
        }

        private void Send(IPAddress dest, int port, byte[] message)
        {
            // A null or empty message is skipped without any log entry.
            if (message == null || message.Length == 0)
                return;

            if (udpClient == null)
                return;

            try
            {
                udpClient.Send(message, message.Length, new IPEndPoint(dest, port));
            }
            catch (SocketException ex)
            {
                log.Warn("Problem sending message", ex);
            }
        }

        public void KeepAlive(string userName)
        {
            Packet p = new Packet();
            p.PacketType = Packet.MessageTypes.PingLogin;
            p.UserName = userName;
            p.Message = Constants.Hostname;
            // The address is resolved on every send, so each keep-alive may trigger a DNS lookup.
            Send(p.ToByte());
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so the socket is closed only by an explicit Dispose. The
        /// Disposed flag turns repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.Disposed)
            {
                return;
            }
            if (disposing)
            {
                CloseUdp();
            }
            this.Disposed = true;
        }

        ~UdpClientHandler()
        {
            this.Dispose(false);
        }
    }
}
