using System;
using System.Linq;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.ApiModels;
using FennoNo.AllaTia.Library.Service;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// Jobs printed on local printers, handed to the queue as local print monitoring does, are
    /// accounted on the server stand-in.
    /// </summary>
    public class ExternalJobTests : IDisposable
    {
        private readonly ServerStandIn _server = new ServerStandIn("--users", "alice");
        private readonly Sps _sps;

        public ExternalJobTests()
        {
            TestEnvironment.InstallSettings($@"Settings\ServerPort={TestEnvironment.ServerPort}", @"Settings\ClientSpooling=1");
            _sps = new Sps();
        }

        public void Dispose()
        {
            _sps.Dispose();
            _server.Dispose();
            TestEnvironment.ClearJobFolder();
        }

        [Fact]
        public void ExternalJobsAreAccountedOnTheirLocalPrinter()
        {
            // Both jobs name the same local printer, Office, and each gets a fresh uuid.
            _sps.Queue.AccountExternalJob(new FennoNoJob { name = "a.txt", owner = "alice", localPrinterName = "Office", size = 10, uuid = Guid.NewGuid().ToString() });
            var first = TestEnvironment.WaitFor(() => _server.State()["accountingJobs"].FirstOrDefault());
            // An owner the server does not know is accounted to *unauthenticated.
            _sps.Queue.AccountExternalJob(new FennoNoJob { name = "b.txt", owner = "bob", localPrinterName = "Office", size = 20, uuid = Guid.NewGuid().ToString() });
            var second = TestEnvironment.WaitFor(() => _server.State()["accountingJobs"].Skip(1).FirstOrDefault());

            // Single fails unless both jobs on Office led to exactly one printer entry, named with
            // this machine's host name.
            var printer = _server.State()["printers"].Single();
            Assert.Equal("Office@" + Constants.Hostname, (string)printer["name"]);
            Assert.Equal("local", (string)printer["type"]);
            Assert.Equal("alice", (string)first["owner"]);
            Assert.Equal("*unauthenticated", (string)second["owner"]);
            Assert.All(new[] { first, second }, job => Assert.Equal((int)printer["id"], (int)job["printerId"]));
        }
    }
}
