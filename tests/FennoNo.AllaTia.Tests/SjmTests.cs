/*
 * Checks how the service asks the job manager whether a job may print. The constructor's listener
 * plays the job manager. It queues notifications from SpsNotification, queues messages from
 * PrintRequest and ServerSettingsResponse, and answers each print request on PrintResponse with
 * _answer when that is set. Tests call StartService with an accounting mode, call
 * Queue.IsJobAllowedToPrint directly, and then inspect the queued request, the rejection reason,
 * any refusal notice and the external accounting files.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using FennoNo.AllaTia.Library.ApiModels;
using FennoNo.AllaTia.Library.Service;
using FennoNo.AllaTia.Windows;
using Newtonsoft.Json.Linq;
using XDMessaging;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// The service's questions to the Smart Job Manager, answered on its channels in its place.
    /// </summary>
    public class SjmTests : IDisposable
    {
        private readonly XDMessagingClient _messaging = new XDMessagingClient();
        private readonly IXDListener _sjm;
        private readonly BlockingCollection<JObject> _shown = new BlockingCollection<JObject>();
        private readonly BlockingCollection<JObject> _received = new BlockingCollection<JObject>();
        /// <summary>
        /// The reply sent for each print request; null leaves requests unanswered. The test thread
        /// sets it after StartService, and the listener's thread reads it.
        /// </summary>
        private string _answer;
        private Sps _sps;

        public SjmTests()
        {
            _sjm = _messaging.Listeners.GetListenerForMode(XDTransportMode.Compatibility);
            _sjm.RegisterChannel("PrintRequest");
            _sjm.RegisterChannel("ServerSettingsResponse");
            _sjm.RegisterChannel("SpsNotification");
            // Notifications go only to _shown. Every other message goes to _received, and only
            // messages on PrintRequest get the reply.
            _sjm.MessageReceived += (sender, e) =>
            {
                if (e.DataGram.Channel == "SpsNotification")
                {
                    _shown.Add(JObject.Parse(e.DataGram.Message));
                    return;
                }
                _received.Add(JObject.Parse(e.DataGram.Message));
                if (e.DataGram.Channel == "PrintRequest" && _answer != null)
                {
                    _messaging.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility).SendToChannel("PrintResponse", _answer);
                }
            };
        }

        public void Dispose()
        {
            _sjm.UnRegisterChannel("PrintRequest");
            _sjm.UnRegisterChannel("ServerSettingsResponse");
            _sjm.UnRegisterChannel("SpsNotification");
            _sjm.UnRegisterChannel("PrintResponse");
            _sps?.Dispose();
            TestEnvironment.ClearJobFolder();
        }

        /// <summary>
        /// Sps is only constructed, not started, because the tests call its queue directly.
        /// ServerPort=1 and the given AccountingMode decide the outcome.
        /// </summary>
        private void StartService(string offlineMode, bool answered = true)
        {
            // Without an answer, a negative inactivity timeout makes the wait end at once.
            TestEnvironment.InstallSettings(@"Settings\ServerPort=1", @"Settings\ClientSpooling=1", $@"Settings\InactivityTimeout={(answered ? 0 : -1)}", $@"Settings\LPM\AccountingMode={offlineMode}");
            _sps = new Sps { NotificationProvider = new WindowsNotificationProvider() };
        }

        /// <summary>
        /// In mode 1 the answer's result decides: 0 allows, 1 refuses for color, 4 refuses for
        /// credit, and no answer refuses for lack of information. Mode 0 allows the job with or
        /// without an answer, whatever the result. Mode 2 refuses the job as offline printing even
        /// when the result is 0.
        /// </summary>
        [Theory]
        [InlineData("1", "{\"result\":0,\"isOnline\":true}", true, FennoNoJob.RejectReason.DontReject, null)]
        [InlineData("1", "{\"result\":1,\"isOnline\":true}", false, FennoNoJob.RejectReason.Color, "JobCancelBecauseIsColor")]
        [InlineData("1", "{\"result\":4,\"isOnline\":true}", false, FennoNoJob.RejectReason.Credit, "JobCancelBecauseCredit")]
        [InlineData("1", null, false, FennoNoJob.RejectReason.NoInformation, "JobCancelBecauseNotInformation")]
        [InlineData("0", null, true, FennoNoJob.RejectReason.DontReject, null)]
        [InlineData("0", "{\"result\":3,\"isOnline\":false}", true, FennoNoJob.RejectReason.DontReject, null)]
        [InlineData("2", "{\"result\":0,\"isOnline\":false}", false, FennoNoJob.RejectReason.OfflinePrinting, "JobCancelBecauseOfflinePrinting")]
        public void JobIsAllowedOrRefusedByModeAndAnswer(string offlineMode, string answer, bool allowed, FennoNoJob.RejectReason reason, string refusal)
        {
            StartService(offlineMode, answer != null);
            _answer = answer;
            // ColorCount 2 plus MonoCount 3 gives the pageCount of 5 expected in the request, and
            // colorCount 2 is passed through unchanged.
            var job = new FennoNoJob { name = "report.ps", owner = "alice", jobInfo = new JobInfo { ColorCount = 2, MonoCount = 3, Copies = 1 } };

            Assert.Equal(allowed, _sps.Queue.IsJobAllowedToPrint(job));

            Assert.Equal(reason, job.reasonForRejection);
            // Take has no timeout, so every row needs IsJobAllowedToPrint to have sent a request,
            // mode 0 included.
            var request = _received.Take();
            Assert.Equal(5, (int)request["pageCount"]);
            Assert.Equal(2, (int)request["colorCount"]);
            if (refusal != null)
            {
                Assert.True(_shown.TryTake(out var notification, 10000));
                // The expected body is the refusal's resource string formatted with the job name.
                Assert.Equal(string.Format(WindowsNotificationProvider.resources.GetString(refusal), "report.ps"), (string)notification.GetValue("body", StringComparison.OrdinalIgnoreCase));
            }
            // Refused jobs are accounted as external jobs, except those refused for offline printing.
            var accounted = Directory.GetFiles(Sps.JobStorageFolder, "External-*.spsjob").Any();
            Assert.Equal(!allowed && reason != FennoNoJob.RejectReason.OfflinePrinting, accounted);
        }

        [Fact]
        public void ReplyAfterATimeoutDoesNotAnswerTheNextRequest()
        {
            // There is no answer and the wait ends at once, so the first job is refused.
            StartService("1", answered: false);
            Assert.False(_sps.Queue.IsJobAllowedToPrint(new FennoNoJob { name = "first.ps", owner = "alice" }));
            _received.Take();

            // Registering PrintResponse makes the listener queue the late reply too, so TryTake
            // confirms the reply was actually broadcast.
            _sjm.RegisterChannel("PrintResponse");
            _messaging.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility).SendToChannel("PrintResponse", "{\"result\":0,\"isOnline\":true}");
            Assert.True(_received.TryTake(out _, 10000));
            // The pause gives the service time to receive the stale reply. The second job must
            // still be refused for lack of information, which shows that reply was not taken as
            // its answer.
            System.Threading.Thread.Sleep(500);

            var job = new FennoNoJob { name = "second.ps", owner = "alice" };
            Assert.False(_sps.Queue.IsJobAllowedToPrint(job));
            Assert.Equal(FennoNoJob.RejectReason.NoInformation, job.reasonForRejection);
        }

        [Fact]
        public void ServerSettingsRequestIsAnswered()
        {
            StartService("0");

            _messaging.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility).SendToChannel("ServerSettingsRequest", "GetServerSettings");

            Assert.True(_received.TryTake(out var settings, 10000));
            Assert.Equal("127.0.0.1", (string)settings.GetValue("ServerAddress", StringComparison.OrdinalIgnoreCase));
            Assert.Equal(1, (int)settings.GetValue("Port", StringComparison.OrdinalIgnoreCase));
            Assert.Equal(0, (int)settings.GetValue("ServerSource", StringComparison.OrdinalIgnoreCase));
        }
    }
}
