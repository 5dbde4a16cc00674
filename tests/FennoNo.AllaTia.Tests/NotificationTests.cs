/*
 * Drives the prompts the service raises when sending to its server fails. ServerPort is 1 and
 * client spooling is on. The constructor registers a listener that parses every notification on
 * SpsNotification into a queue, and a broadcaster sends yes or no answers on the toast return
 * channel. Tests take prompts in order with NextPrompt and answer them with Answer. A third test
 * checks that every notification resource string exists and uses its parameter correctly.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using FennoNo.AllaTia.Library.Service;
using FennoNo.AllaTia.Windows;
using Newtonsoft.Json.Linq;
using XDMessaging;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// The service's prompts, answered on the toast program's channels, with the server down and no
    /// fallback printer.
    /// </summary>
    public class NotificationTests : IDisposable
    {
        /// <summary>
        /// The messaging thread fills this queue and the test thread drains it. BlockingCollection
        /// lets NextPrompt wait for the next entry.
        /// </summary>
        private readonly BlockingCollection<JObject> _shown = new BlockingCollection<JObject>();
        private readonly IXDBroadcaster _toastAnswers = new XDMessagingClient().Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);
        private readonly Sps _sps;

        public NotificationTests()
        {
            // The listener is registered before Sps starts, so no early prompt is missed.
            var listener = new XDMessagingClient().Listeners.GetListenerForMode(XDTransportMode.Compatibility);
            listener.RegisterChannel("SpsNotification");
            listener.MessageReceived += (sender, e) => _shown.Add(JObject.Parse(e.DataGram.Message));
            TestEnvironment.InstallSettings(@"Settings\ServerPort=1", @"Settings\ClientSpooling=1");
            _sps = new Sps { NotificationProvider = new WindowsNotificationProvider() };
            _sps.Start();
        }

        public void Dispose()
        {
            _sps.Dispose();
            TestEnvironment.ClearJobFolder();
        }

        /// <summary>
        /// Fails the test if no prompt arrives within 20 seconds.
        /// </summary>
        private JObject NextPrompt()
        {
            Assert.True(_shown.TryTake(out var notification, 20000));
            return notification;
        }

        /// <summary>
        /// Checks the prompt's text first, then broadcasts "true" or "false" as the answer.
        /// </summary>
        private void Answer(JObject prompt, string expectedBody, bool answer)
        {
            Assert.Equal(expectedBody, (string)prompt.GetValue("body", StringComparison.OrdinalIgnoreCase));
            _toastAnswers.SendToChannel(Library.Service.Queues.SpsQueueBase.SpsToastNotificationReturn, answer ? "true" : "false");
        }

        [Fact]
        public void FailedSendAsksToRetryOrDiscard()
        {
            TestEnvironment.SendJob("report.ps", new byte[] { 1 });
            // Calling Single() here requires the job's metadata to be stored by the time SendJob
            // returns.
            var metadata = Directory.GetFiles(Sps.JobStorageFolder, "*.spsjob").Single();
            const string retry = "Your job could not be sent to the FennoNo server. Retry, or cancel the job?";
            const string discard = "The job report.ps will be discarded.";

            // The prompts are traced in order. Retry leads to another retry prompt. Cancelling
            // that one asks whether to discard the job, and answering no keeps the job, so its
            // metadata still exists. The next retry prompt is cancelled again and the discard
            // confirmed, after which the metadata file disappears.
            var prompt = NextPrompt();
            Assert.Equal("Retry", (string)prompt.GetValue("yesButtonText", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("Cancel", (string)prompt.GetValue("cancelButtonText", StringComparison.OrdinalIgnoreCase));
            Answer(prompt, retry, true);
            Answer(NextPrompt(), retry, false);
            Answer(NextPrompt(), discard, false);
            Assert.True(File.Exists(metadata));

            Answer(NextPrompt(), retry, false);
            Answer(NextPrompt(), discard, true);
            TestEnvironment.WaitFor(() => File.Exists(metadata) ? null : "removed");
        }

        [Fact]
        public void UnansweredPromptsCountAsNoAndTheQueueGoesOn()
        {
            // A negative inactivity timeout ends each wait for an answer at once.
            TestEnvironment.InstallSettings(@"Settings\ServerPort=1", @"Settings\ClientSpooling=1", @"Settings\InactivityTimeout=-1");
            TestEnvironment.SendJob("report.ps", new byte[] { 1 });

            // Three unanswered prompts arrive with these yes-button labels in this order. Because
            // every unanswered prompt counts as no, the job is never discarded and its single
            // metadata file remains.
            foreach (var button in new[] { "Retry", "Yes", "Retry" })
            {
                Assert.Equal(button, (string)NextPrompt().GetValue("yesButtonText", StringComparison.OrdinalIgnoreCase));
            }
            Assert.Single(Directory.GetFiles(Sps.JobStorageFolder, "*.spsjob"));
        }

        [Fact]
        public void EveryNotificationTextExistsAndTakesItsParameter()
        {
            // The text for these keys takes no parameter, so formatting it with PARAM must leave
            // PARAM out.
            var keys = new[]
            {
                "FallbackPrinterTitle", "ServerNotAvailable", "RetrySendJobToServer", "FallbackPrinterFailTitle", "DeleteJobTitle",
                "JobCantBePrintedTitle", "StorageFull", "DeleteJobFailTitle", "ServerBusyTitle", "JobRefusedTitle",
                "RetryBtn", "CancelBtn", "YesBtn", "NoBtn", "DismissBtn"
            };
            // The text for these keys has a placeholder, so formatting it must put PARAM into the
            // text.
            var keysWithParameter = new[]
            {
                "FallbackPrinterDescription", "NoFallbackPrintersAvailableDescription", "FallbackPrinterOfflineModeError", "JobDiscarded",
                "JobCancelBecauseIsColor", "JobCancelBecauseIsSimplex", "JobCancelByUser", "JobCancelBecauseCredit", "JobCancelBecauseQuota",
                "JobCancelBecauseCreditAndQuota", "JobCancelBecauseOfflinePrinting", "JobCancelBecauseNotInformation", "StorageReleaseSpace",
                "DeleteJobFail", "SendingJobWithServerBusy", "JobRefused"
            };

            foreach (var key in keys.Concat(keysWithParameter))
            {
                // A missing key gives a null format, which string.Format rejects with an
                // exception. A malformed placeholder also throws. A brace left over after
                // formatting can only come from an escaped or stray one.
                var text = string.Format(WindowsNotificationProvider.resources.GetString(key), "PARAM");
                Assert.DoesNotContain("{", text);
                // A key's text must contain the parameter exactly when the key is in the parameter
                // list.
                Assert.Equal(keysWithParameter.Contains(key), text.Contains("PARAM"));
            }
        }
    }
}
