using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FennoNo.CSharp.Library.LPR.Shared;

namespace FennoNo.CSharp.Library.LPR
{
    /// <summary>
    /// RFC 1179 client: sends a printer job (control file, then data file) to a line printer daemon.
    /// </summary>
    public static class Client
    {
        private static readonly Random JobNumbers = new Random();

        /// <summary>
        /// Sends one job to <paramref name="queue"/>. The user, print, unlink and source file lines
        /// are added to the control file. <paramref name="useReservedSourcePort"/> binds the
        /// connection to a source port from 721 to 731, as RFC 1179 asks of clients.
        /// Throws LprException when the daemon refuses a step.
        /// </summary>
        public static void SendPrinterJob(IPEndPoint endPoint, string host, string queue, bool useReservedSourcePort, ControlFile controlFile, Stream data)
        {
            int jobNumber;
            lock (JobNumbers)
            {
                jobNumber = JobNumbers.Next(1000);
            }
            var dataFileName = $"dfA{jobNumber:000}{host}";
            var controlFileName = $"cfA{jobNumber:000}{host}";

            if (!controlFile.HasLine(ControlFile.LineNames.UserIdentification))
            {
                controlFile.AddLine(ControlFile.LineNames.UserIdentification, Environment.UserName);
            }
            controlFile.AddLine(ControlFile.LineNames.PrintFileLeavingControlCharacters, dataFileName);
            controlFile.AddLine(ControlFile.LineNames.UnlinkDataFile, dataFileName);
            controlFile.AddLine(ControlFile.LineNames.NameOfSourceFile, dataFileName);
            var control = controlFile.Serialize();

            if (!data.CanSeek)
            {
                var buffered = new MemoryStream();
                data.CopyTo(buffered);
                buffered.Position = 0;
                data = buffered;
            }

            using (var client = Connect(endPoint, useReservedSourcePort))
            using (var stream = client.GetStream())
            {
                SendCommand(stream, $"\x02{queue}\n");
                SendCommand(stream, $"\x02{control.Length} {controlFileName}\n");
                stream.Write(control, 0, control.Length);
                SendCommand(stream, "\0");
                SendCommand(stream, $"\x03{data.Length - data.Position} {dataFileName}\n");
                data.CopyTo(stream);
                SendCommand(stream, "\0");

                // The job ends when this side closes; a daemon may answer for the whole job first.
                client.Client.Shutdown(SocketShutdown.Send);
                int answer;
                while ((answer = stream.ReadByte()) >= 0)
                {
                    CheckAnswer(answer);
                }
            }
        }

        private static TcpClient Connect(IPEndPoint endPoint, bool useReservedSourcePort)
        {
            if (!useReservedSourcePort)
            {
                var client = new TcpClient(endPoint.AddressFamily);
                client.Connect(endPoint);
                return client;
            }

            for (int port = 721; ; port++)
            {
                var client = new TcpClient(endPoint.AddressFamily);
                try
                {
                    client.Client.Bind(new IPEndPoint(endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, port));
                    client.Connect(endPoint);
                    return client;
                }
                catch (SocketException) when (port < 731)
                {
                    client.Close();
                }
            }
        }

        private static void SendCommand(NetworkStream stream, string command)
        {
            var bytes = Encoding.ASCII.GetBytes(command);
            stream.Write(bytes, 0, bytes.Length);
            CheckAnswer(stream.ReadByte());
        }

        private static void CheckAnswer(int answer)
        {
            if (answer != (int)Responses.Accepted)
            {
                throw new LprException(answer < 0 ? "Connection closed by the printer" : $"Printer refused the job: {(Responses)answer}");
            }
        }
    }
}
