using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FennoNo.AllaTia.Library.Service;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// Client spooling through the service's own Sps and queue against the server stand-in: the job
    /// is created on the server and printed when the server releases it.
    /// </summary>
    public class ClientSpoolTests : IDisposable
    {
        /// <summary>
        /// The PJL header asks for 2 copies and uses CRLF line ends; the release test expects the
        /// printer to get COPIES=3, which comes with the release, right before ENTER LANGUAGE and
        /// with LF line ends.
        /// </summary>
        private const string Document = "\x1b%-12345X@PJL SET COPIES=2\r\n@PJL ENTER LANGUAGE=POSTSCRIPT\r\n%!PS\nshowpage\n";
        private readonly ServerStandIn _server = new ServerStandIn("--users", "alice");
        private readonly Sps _sps;

        public ClientSpoolTests()
        {
            TestEnvironment.InstallSettings($@"Settings\ServerPort={TestEnvironment.ServerPort}", @"Settings\ClientSpooling=1");
            _sps = new Sps();
            _sps.Start();
        }

        public void Dispose()
        {
            _sps.Dispose();
            _server.Dispose();
            TestEnvironment.ClearJobFolder();
        }

        private string SendJobToService()
        {
            TestEnvironment.SendJob("report.ps", Encoding.ASCII.GetBytes(Document));
            var job = TestEnvironment.WaitFor(() => _server.State()["jobs"].FirstOrDefault());
            return (string)job["uuid"];
        }

        private static (int Port, Task<string> Received) StartRawPrinter()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint once
            // the listener has started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                {
                    // ReadToEnd returns only when the sender closes the connection; the listener
                    // is then stopped, so it accepts at most one connection.
                    var text = reader.ReadToEnd();
                    listener.Stop();
                    return text;
                }
            });
            return (((IPEndPoint)listener.LocalEndpoint).Port, received);
        }

        [Fact]
        public void JobIsCreatedOnTheServerAndPrintedWhenReleased()
        {
            var uuid = SendJobToService();

            var job = _server.State()["jobs"].Single();
            Assert.Equal("report.ps", (string)job["name"]);
            Assert.Equal("alice", (string)job["owner"]);
            // Document is pure ASCII, so its character count equals the number of bytes sent.
            Assert.Equal(Document.Length, (int)job["size"]);
            Assert.True(File.Exists(Path.Combine(Sps.JobStorageFolder, uuid + ".spsjob")));

            var printer = StartRawPrinter();
            _server.Release(new { uuid, ip = "127.0.0.1", port = printer.Port, protocol = "RAW", pjl = new[] { "@PJL SET COPIES=3" } });

            // Wait returns false, which fails the test, if the sender has not closed within 60
            // seconds.
            Assert.True(printer.Received.Wait(60000));
            Assert.EndsWith("@PJL SET COPIES=3\n@PJL ENTER LANGUAGE=POSTSCRIPT\n%!PS\nshowpage\n", printer.Received.Result);
            Assert.Equal("FINISHED", (string)_server.WaitForJobState(1)["state"]);
        }

        [Fact]
        public void ReleaseResultsBecomeJobStates()
        {
            var uuid = SendJobToService();

            // An unknown uuid, and then a port where nothing listens, give the two failure states;
            // WaitForJobState gets 1, 2 and 3, one more after each release.
            _server.Release(new { uuid = "unknown", ip = "127.0.0.1", port = 9, protocol = "RAW" });
            Assert.Equal("UNRECOVERED_FAIL", (string)_server.WaitForJobState(1)["state"]);

            _server.Release(new { uuid, ip = "127.0.0.1", port = TestEnvironment.FreePort(), protocol = "RAW" });
            Assert.Equal("FAILED", (string)_server.WaitForJobState(2)["state"]);

            // MPP is printed over IPP on port 631.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:631/ipp/");
            listener.Start();
            var request = listener.GetContextAsync();
            _server.Release(new { uuid, ip = "127.0.0.1", port = 1, protocol = "MPP" });
            Assert.True(request.Wait(60000));
            Assert.Equal("application/ipp", request.Result.Request.ContentType);
            // A minimal IPP response follows: version 1.1, status successful-ok, request id 1, a
            // job attributes group with job-state-reasons set to the keyword none, then the end
            // tag.
            var answer = Encoding.ASCII.GetBytes("\x01\x01\0\0\0\0\0\x01\x02\x44\0\x11job-state-reasons\0\x04none\x03");
            request.Result.Response.OutputStream.Write(answer, 0, answer.Length);
            request.Result.Response.Close();
            Assert.Equal("FINISHED", (string)_server.WaitForJobState(3)["state"]);
            listener.Stop();
        }
    }
}
