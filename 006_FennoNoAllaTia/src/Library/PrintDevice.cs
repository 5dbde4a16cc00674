/*
 * Describes a network printer and sends a print stream to it over one of three transports. Print
 * chooses the transport from the requested protocol: raw TCP to the address and port, IPP or IPPS
 * over HTTP to either an explicit IppAddress or a URL built from the template, or LPR with a small
 * control file to a queue. The constructors store SupportedProtocols, but Print does not check it.
 * StaticExtensions adds the DNS helper used by the LPR path and two registry value readers.
 */
using FennoNo.CSharp.Library.IPP;
using FennoNo.CSharp.Library.LPR;

using FennoNo.CSharp.Library.LPR.Shared;

using FennoNo.AllaTia.Windows.AllaTia.Library.Utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace FennoNo.AllaTia.Library
{
    public class PrintDevice
    {
        /// <summary>
        /// Used only when IppAddress is empty; PrinterUtils.BuildIppUrl combines it with the
        /// protocol, the address and the port.
        /// </summary>
        private string _ippAddressTemplate = "http://host:631/ipp";        // {PROTOCOL}://{ADDRESS}:{PORT}/ipp

        private string _queue;

        /// <summary>
        /// The members have these values: RAW 1, IPP 2, IPPS 3, Unknown 4, LPR 5, MPP 6, MPPS 7.
        /// Inserting a member shifts the values of the ones after it.
        /// </summary>
        public enum PrintingProtocols
        {
            RAW = 1,
            IPP,
            IPPS,
            Unknown,
            LPR,
            MPP,
            MPPS
        }

        public string Address { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// When set, this address is used for IPP and IPPS instead of the URL built from the
        /// template.
        /// </summary>
        public string IppAddress { get; set; }

        public string IppAddressTemplate
        {
            get
            {
                return _ippAddressTemplate;
            }
            set
            {
                _ippAddressTemplate = value;
            }
        }

        public string Queue
        {
            get
            {
                // Never returns null; an unset or empty queue reads as an empty string.
                return string.IsNullOrEmpty(_queue) ? string.Empty : _queue;
            }
            set
            {
                _queue = value;
            }
        }

        public virtual List<PrintingProtocols> SupportedProtocols { get; private set; }


        /// <summary>
        /// Leaves SupportedProtocols null; the other constructors chain through this one.
        /// </summary>
        public PrintDevice()
        {
        }

        public PrintDevice(string address, params PrintingProtocols[] supportedProtocols) : this()
        {
            this.Address = address;
            // Copies the params array into a new list, so a call with no protocols gets an empty
            // list.
            this.SupportedProtocols = supportedProtocols.ToList();
        }

        public PrintDevice(string address, int port, params PrintingProtocols[] supportedProtocols) : this(address, supportedProtocols)
        {
            this.Port = port;
        }

        public PrintDevice(string address, int port, string queue, params PrintingProtocols[] supportedProtocols) : this(address, port, supportedProtocols)
        {
            this.Queue = queue;
        }

        /// <summary>
        /// Unknown, MPP and MPPS fall to the default case and return without sending anything. The
        /// stream is read from its current position.
        /// </summary>
        public void Print(PrintingProtocols protocol, Stream prnFile)
        {
            switch (protocol)
            {
                case PrintingProtocols.RAW:
                    SendRawJob(this.Address, this.Port, prnFile);
                    break;

                case PrintingProtocols.IPP:
                case PrintingProtocols.IPPS:
                    if (string.IsNullOrEmpty(this.IppAddress))
                    {
                        SendIppJob(PrinterUtils.BuildIppUrl(protocol, IppAddressTemplate, this.Address, this.Port), prnFile);
                    }
                    else
                    {
                        SendIppJob(this.IppAddress, prnFile);
                    }
                    break;
                case PrintingProtocols.LPR:
                    SendLprJob(this.Address, this.Port, this.Queue, prnFile);
                    break;
                default: return;
            }
        }

        private void SendRawJob(string address, int port, Stream data)
        {
            // A port of 0 means unset and falls back to 9100.
            using (TcpClient client = new TcpClient(address, (port == 0) ? 9100 : port))
            using (NetworkStream stream = client.GetStream())
            {
                data.CopyTo(stream);

                // Drains only the reply bytes already buffered. DataAvailable reflects only what
                // has arrived so far, so the loop never waits for more.
                while (stream.DataAvailable)
                {
                    stream.ReadByte();
                }
            }
        }

        private void SendIppJob(string address, Stream data)
        {
            // A new client is built for each job, and its handshake is limited to TLS 1.2.
            var client = new HttpClient(new HttpClientHandler()
            {
                SslProtocols = SslProtocols.Tls12,
                // As for the server: only AllowUnsecureCommunication lets an invalid certificate pass.
                ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                {
                    return policyErrors == SslPolicyErrors.None || !UniversalSettings.Instance.ValidateCertificate;
                }
            });

            FennoNo.CSharp.Library.IPP.Client.Send(address, data, client);
        }

        private void SendLprJob(string address, int port, string queue, Stream data)
        {
            // The control file carries this machine's host name and a fixed job name for the
            // banner page.
            var controlFile = new ControlFile();

            controlFile.AddLine(ControlFile.LineNames.HostName, Environment.MachineName);
            controlFile.AddLine(ControlFile.LineNames.JobNameForBannerPage, "Failed job from SPS"); 

            // Uses the first resolved address, and a port of 0 falls back to 515. The unresolved
            // address string is passed along with the queue.
            FennoNo.CSharp.Library.LPR.Client.SendPrinterJob(new IPEndPoint(address.DnsResolve().FirstOrDefault(), (port == 0) ? 515 : port), address, queue, false, controlFile, data);
        }
    }

    /// <summary>
    /// Extension helpers for host-name resolution and typed registry reads.
    /// </summary>
    public static class StaticExtensions
    {
        /// <summary>
        /// Returns ip from dns resolver from string
        /// </summary>
        /// <param name="addressString"></param>
        /// <returns></returns>
        public static IPAddress[] DnsResolve(this string addressString)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(addressString, out ip))
            {
                return Dns.GetHostAddresses(addressString);
            }
            return new IPAddress[] { ip };
        }
        public static string GetValueString(this Microsoft.Win32.RegistryKey key, string name)
        {
            // Returns null when the value is missing; a value that is not a string makes the cast
            // throw.
            return (string)key.GetValue(name);
        }

        public static int GetValueInt(this Microsoft.Win32.RegistryKey key, string name)
        {
            int value;
            // A missing or non-numeric value leaves the result at 0, so "42" gives 42 but "abc"
            // gives 0.
            int.TryParse(key.GetValueString(name), out value);
            return value;
        }
    }
}
