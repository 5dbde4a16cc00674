/*
 * Checks upkeep of the job folder. An expired job is removed from disk and from the server when a
 * new Sps is constructed, and the folder size limit drops the oldest stored job, both while the
 * service runs and at startup. The constructor gives each test a fresh ServerStandIn and a started
 * Sps with the limit set to 1. Dispose releases both and clears the job folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.Service;
using FennoNo.AllaTia.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XDMessaging;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// Job expiry and the job folder's size limit, through the service's own Sps against the server stand-in.
    /// </summary>
    public class HousekeepingTests : IDisposable
    {
        private readonly ServerStandIn _server = new ServerStandIn("--users", "alice");
        /// <summary>
        /// This field is not readonly because tests dispose and replace the service. Dispose always
        /// disposes whichever instance is current.
        /// </summary>
        private Sps _sps;

        public HousekeepingTests()
        {
            TestEnvironment.InstallSettings($@"Settings\ServerPort={TestEnvironment.ServerPort}", @"Settings\ClientSpooling=1", @"Settings\Storage\MaxJobStorageFolderSize=1");
            _sps = new Sps { NotificationProvider = new WindowsNotificationProvider() };
            _sps.Start();
        }

        public void Dispose()
        {
            _sps.Dispose();
            _server.Dispose();
            TestEnvironment.ClearJobFolder();
        }

        [Fact]
        public void ExpiredJobIsRemovedHereAndOnTheServer()
        {
            TestEnvironment.SendJob("old.ps", new byte[10]);
            TestEnvironment.WaitFor(() => _server.State()["jobs"].FirstOrDefault());
            // Exactly one metadata file (*.spsjob) must exist for the one job sent.
            var metadata = Directory.GetFiles(Sps.JobStorageFolder, "*.spsjob").Single();
            // Waits until the metadata marks the job as sent, so the server holds it before expiry
            // is tested.
            TestEnvironment.WaitFor(() => JObject.Parse(File.ReadAllText(metadata)).GetValue("sentToFennoNo", StringComparison.OrdinalIgnoreCase).Value<bool>() ? "sent" : null);
            // The service is stopped first, so the metadata file is left to this test while the
            // expiry date is moved a minute into the past and saved.
            _sps.Dispose();
            var job = JsonConvert.DeserializeObject<SpsJob>(File.ReadAllText(metadata));
            job.JobExpirationDate = DateTime.Now.AddMinutes(-1);
            job.Save();

            // Only construction is needed here, with no Start. As soon as the constructor returns,
            // both the expired job's metadata and the server's copy must already be gone.
            _sps = Task.Run(() => new Sps()).Result;

            Assert.False(File.Exists(metadata));
            Assert.Empty(_server.State()["jobs"]);
        }

        [Fact]
        public void OverFullFolderDropsTheOldestJob()
        {
            // Shown notifications are caught on the SpsNotification channel. The first one caught
            // must report that first.ps was deleted.
            var shown = new BlockingCollection<JObject>();
            var listener = new XDMessagingClient().Listeners.GetListenerForMode(XDTransportMode.Compatibility);
            listener.RegisterChannel("SpsNotification");
            listener.MessageReceived += (sender, e) => shown.Add(JObject.Parse(e.DataGram.Message));

            // Two jobs of 700000 bytes each are sent against the limit of 1 set in the
            // constructor. Storing the second must cause the first to be deleted.
            TestEnvironment.SendJob("first.ps", new byte[700000]);
            // Waiting for the first job to reach the server makes sure it is the older of the two.
            TestEnvironment.WaitFor(() => _server.State()["jobs"].FirstOrDefault());
            TestEnvironment.SendJob("second.ps", new byte[700000]);

            Assert.True(shown.TryTake(out var notification, 20000));
            listener.UnRegisterChannel("SpsNotification");
            Assert.Equal("The job first.ps was deleted to free space in the job storage.", (string)notification.GetValue("body", StringComparison.OrdinalIgnoreCase));
            // After the deletion, exactly one metadata file remains.
            TestEnvironment.WaitFor(() => Directory.GetFiles(Sps.JobStorageFolder, "*.spsjob").Length == 1 ? "one" : null);
        }

        [Fact]
        public void StartOverTheLimitDropsTheOldestJob()
        {
            // Restarts with a limit of 2, so both jobs stay stored while the service runs.
            _sps.Dispose();
            TestEnvironment.InstallSettings($@"Settings\ServerPort={TestEnvironment.ServerPort}", @"Settings\ClientSpooling=1", @"Settings\Storage\MaxJobStorageFolderSize=2");
            _sps = new Sps();
            _sps.Start();
            TestEnvironment.SendJob("first.ps", new byte[700000]);
            TestEnvironment.WaitFor(() => _server.State()["jobs"].FirstOrDefault());
            TestEnvironment.SendJob("second.ps", new byte[700000]);
            TestEnvironment.WaitFor(() => _server.State()["jobs"].Skip(1).FirstOrDefault());
            _sps.Dispose();
            // With the service stopped, the installer rewrites the settings with the limit back at
            // 1. ResetSettings then clears the values already loaded, so the next Sps reads the
            // lower limit.
            Installer.Program.Main(new[] { $@"Settings\ServerPort={TestEnvironment.ServerPort}", @"Settings\ClientSpooling=1", @"Settings\Storage\MaxJobStorageFolderSize=1" });
            UniversalSettings.ResetSettings();

            // Constructing the service with both 700000-byte jobs stored over the limit of 1 must
            // drop the older first.ps and keep second.ps.
            _sps = Task.Run(() => new Sps()).Result;

            var kept = Directory.GetFiles(Sps.JobStorageFolder, "*.spsjob").Single();
            Assert.Equal("second.ps", JsonConvert.DeserializeObject<SpsJob>(File.ReadAllText(kept)).JobName);
        }
    }
}
