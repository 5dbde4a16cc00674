/*
 * Tests the service's Sps on the LPR port against a fresh queue. Each test installs settings,
 * which also empties the job folder, and creates a new Sps; Dispose disposes it and clears the
 * folder again. The tests check that a received job is written as a .spsjob JSON file, that
 * settings are read again after a failed load, and that stored jobs are restored while broken
 * metadata is removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using FennoNo.AllaTia.Library.Service;
using FennoNo.CSharp.Library.LPR.Shared.Commands;
using Newtonsoft.Json;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// The service's own Sps with its queue, receiving on the LPR port as the service does (needs
    /// root: port 515 and Mono's machine registry). No server answers, so received jobs stay stored.
    /// </summary>
    public class SpsTests : IDisposable
    {
        private readonly Sps _sps;

        public SpsTests()
        {
            // Nothing is restored at the start, so each test sees only its own jobs.
            TestEnvironment.InstallSettings(@"Settings\ServerPort=1", @"Settings\ClientSpooling=1");
            _sps = new Sps();
        }

        public void Dispose()
        {
            _sps.Dispose();
            TestEnvironment.ClearJobFolder();
        }

        [Fact]
        public void ReceivedJobIsStoredAsSpsJob()
        {
            // The Sps listens only after Start, so SendJob must come after it.
            _sps.Start();
            TestEnvironment.SendJob("report.pdf", new byte[1234], "office");

            // Exactly one .spsjob file is expected; its JSON holds the whole SpsJob.
            var job = JsonConvert.DeserializeObject<SpsJob>(File.ReadAllText(Assert.Single(Directory.GetFiles(Sps.JobStorageFolder, "*.spsjob"))));
            Assert.Equal("report.pdf", job.JobName);
            // "alice" is the user that TestEnvironment.SendJob writes into the control file.
            Assert.Equal("alice", job.GetJobUser());
            Assert.Equal("office", job.GetQueue());
            Assert.Equal(1234, job.GetJobSize());
            // Throws if the job's files do not match what was received, which fails the test.
            job.Verify();
        }

        [Fact]
        public void SettingsAreReadAgainAfterAFailedLoad()
        {
            var other = $@"Software\{Library.Constants.Branding}\AllaTia\Settings\Other";
            // Without this key, reading a setting after ResetSettings throws.
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(other);
            Library.UniversalSettings.ResetSettings();
            Assert.ThrowsAny<Exception>(() => Library.UniversalSettings.SjmInactivityTimeout);

            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(other).Close();
            // Once the key is back, even empty, the same property gives 5, so a failed load is not
            // kept in memory.
            Assert.Equal(5, Library.UniversalSettings.SjmInactivityTimeout);
        }

        [Fact]
        public void StoredJobsAreRestoredAndEmptyMetadataIsDiscarded()
        {
            var data = new ReceiveJobSubCommand { CommandCode = ReceiveJobSubCommand.CommandCodes.ReceiveDataFile, ByteCount = 3 };
            // Code 3 is a data file of 3 bytes named dfA001WS01; deserializing sets
            // BackingDataFilePath, which the next line fills.
            data.DeserializeCommand(System.Text.Encoding.ASCII.GetBytes("\x03" + "3 dfA001WS01\n"), Guid.NewGuid());
            File.WriteAllBytes(data.BackingDataFilePath, new byte[] { 1, 2, 3 });
            var command = new DaemonCommand { Queue = "office", CommandCode = DaemonCommand.CommandCodes.ReceivePrintJob };
            command.AddSubcommand(data);
            // The constructor is called only so the job, with local id "stored", is written to the
            // job folder.
            new SpsJob("stored", command);
            // Empty metadata with a data file of the same name, which the restore must delete as a
            // pair.
            File.WriteAllText(Path.Combine(Sps.JobStorageFolder, "broken.spsjob"), "");
            File.WriteAllText(Path.Combine(Sps.JobStorageFolder, "broken.df"), "x");

            var restored = Assert.Single(_sps.RetrieveStoredJobs().ToList());

            Assert.Equal("stored", restored.LocalJobId);
            Assert.Equal(3, restored.GetJobSize());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(restored.GetJobDataFile()));
            // Both the empty .spsjob and its .df are gone after the restore.
            Assert.Empty(Directory.GetFiles(Sps.JobStorageFolder, "broken.*"));
        }
    }
}
