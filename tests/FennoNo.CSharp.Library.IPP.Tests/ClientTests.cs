/*
 * Tests the IPP Client.Send against a minimal printer built on HttpListener on a free loopback
 * port. The printer reads one request in IPP's binary form (version, operation, request id, an
 * operation attribute group, attributes, end tag, document), answers with a given HTTP status and
 * body, and stops. One test checks the request's encoding byte by byte; the other checks that
 * refused answers end in IppException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FennoNo.CSharp.Library.IPP.Shared;
using Xunit;

namespace FennoNo.CSharp.Library.IPP.Tests
{
    public class ClientTests
    {
        private class ReceivedRequest
        {
            public int Version, Operation;
            public List<(byte Tag, string Name, string Value)> Attributes = new List<(byte, string, string)>();
            public byte[] Document;
        }

        /// <summary>
        /// Decodes one IPP request as a printer would and answers with the given status and body.
        /// </summary>
        private static (string Address, Task<ReceivedRequest> Request) StartPrinter(int status, byte[] answer)
        {
            // Only used to find a free port for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            // The prefix covers /ipp/, so the /ipp/print path in the returned address reaches this
            // listener.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/ipp/");
            listener.Start();
            // Serves exactly one request on a worker task, then stops the listener.
            var request = Task.Run(() =>
            {
                var context = listener.GetContext();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var reader = new BinaryReader(new MemoryStream(body.ToArray()));
                // IPP numbers are big-endian, so the high byte comes first.
                Func<int> int16 = () => (reader.ReadByte() << 8) | reader.ReadByte();
                var received = new ReceivedRequest { Version = int16(), Operation = int16() };
                // Skips the 4-byte request id.
                reader.ReadBytes(4);
                // The first tag must be 1, the operation attributes group; every later tag up to
                // end tag 3 is read as one attribute with a length-prefixed name and value.
                Assert.Equal(1, reader.ReadByte());
                byte tag;
                while ((tag = reader.ReadByte()) != 3)
                {
                    var name = Encoding.UTF8.GetString(reader.ReadBytes(int16()));
                    var value = Encoding.UTF8.GetString(reader.ReadBytes(int16()));
                    received.Attributes.Add((tag, name, value));
                }
                // Whatever follows the end tag is the document.
                received.Document = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                listener.Stop();
                return received;
            });
            return ($"ipp://127.0.0.1:{port}/ipp/print", request);
        }

        [Fact]
        public void PrintJobReachesThePrinterUnchanged()
        {
            // 70000 bytes, more than a 16-bit length can hold, with the byte values of i × 7.
            var document = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            // The answer is version 1.1, status 0, request id 1, and one operation group holding
            // job-state-reasons = none (name length 0x11, value length 4), ended by tag 3.
            var printer = StartPrinter(200, Encoding.ASCII.GetBytes("\x01\x01\0\0\0\0\0\x01\x02\x41\0\x11job-state-reasons\0\x04none\x03"));

            Client.Send(printer.Address, new MemoryStream(document), new HttpClient());

            var received = printer.Request.Result;
            Assert.Equal(0x0101, received.Version);
            // Operation 2 is IPP's Print-Job.
            Assert.Equal(0x0002, received.Operation);
            Assert.Equal(new[] { "attributes-charset", "attributes-natural-language", "printer-uri", "requesting-user-name", "document-format" },
                received.Attributes.Select(a => a.Name));
            // Tag 0x47 is IPP's charset type and tag 0x45 its uri type.
            Assert.Equal(((byte)0x47, "utf-8"), (received.Attributes[0].Tag, received.Attributes[0].Value));
            Assert.Equal(((byte)0x45, printer.Address), (received.Attributes[2].Tag, received.Attributes[2].Value));
            Assert.Equal(document, received.Document);
        }

        [Theory]
        [InlineData(200, "\x01\x01\x04\x01\0\0\0\x01\x03")]
        [InlineData(500, "")]
        public void RefusedJobEndsInIppException(int status, string answer)
        {
            var printer = StartPrinter(status, Encoding.ASCII.GetBytes(answer));

            Assert.Throws<IppException>(() => Client.Send(printer.Address, new MemoryStream(new byte[] { 1 }), new HttpClient()));
            // Lets the printer task finish and stop its listener, and surfaces any assert that
            // failed inside it.
            printer.Request.Wait();
        }
    }
}
