/*
 * Runs Sps with client spooling off and secure printing on, so a received job is forwarded over
 * LPR into the ServerStandIn's spool folder. The test checks the data and control files there and
 * that the job is sent only once. It then checks that constructing a new Sps removes the sent
 * job's metadata.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FennoNo.AllaTia.Library.Service;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// Server spooling through the service's own Sps: received jobs go to the server stand-in's LPR port.
    /// </summary>
    public class ServerSpoolTests : IDisposable
    {
        private readonly ServerStandIn _server = new ServerStandIn();
        private Sps _sps;

        public ServerSpoolTests()
        {
            TestEnvironment.InstallSettings($@"Settings\ServerPort={TestEnvironment.ServerPort}", $@"Settings\ServerLPRPort={_server.LprPort}",
                @"Settings\ClientSpooling=0", @"Settings\SecurePrinting=1");
            _sps = new Sps();
            _sps.Start();
        }

        public void Dispose()
        {
            _sps.Dispose();
            _server.Dispose();
            TestEnvironment.ClearJobFolder();
        }

        [Fact]
        public void JobIsForwardedOnceAndCleanedUpAtTheNextStart()
        {
            TestEnvironment.SendJob("report.ps", Encoding.ASCII.GetBytes("%!PS\nshowpage\n"));

            // Polls until the spool folder exists and holds a .df data file. The matching .cf
            // control file sits beside it under the same name and carries the P line (user) and
            // the J line (job name).
            var data = TestEnvironment.WaitFor(() => Directory.Exists(_server.SpoolFolder) ? Directory.GetFiles(_server.SpoolFolder, "*.df").FirstOrDefault() : null);
            Assert.Equal("%!PS\nshowpage\n", File.ReadAllText(data));
            var control = File.ReadAllText(Path.ChangeExtension(data, ".cf")).Split('\n');
            Assert.Contains("Palice", control);
            Assert.Contains("Jreport.ps", control);
            var metadata = Directory.GetFiles(Sps.JobStorageFolder, "*.spsjob").Single();
            TestEnvironment.WaitFor(() => (bool)JObject.Parse(File.ReadAllText(metadata)).GetValue("sentToFennoNo", StringComparison.OrdinalIgnoreCase) ? "sent" : null);
            // The one-second pause after the sent flag gives any second transfer time to appear.
            // Single therefore shows the job went out only once.
            Thread.Sleep(1000);
            Assert.Single(Directory.GetFiles(_server.SpoolFolder, "*.df"));

            _sps.Dispose();
            _sps = Task.Run(() => new Sps()).Result;

            // The metadata must already be gone when the new service's constructor returns, before
            // any Start.
            Assert.False(File.Exists(metadata));
        }
    }
}
