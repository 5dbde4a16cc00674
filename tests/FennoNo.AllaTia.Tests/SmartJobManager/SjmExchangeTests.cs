/*
 * Tests run the Smart Job Manager's MessagingManager singleton and a service-side SjmController in
 * the same process, exchanging print requests, print responses and server settings over their
 * shared channels. Each print test installs registry settings through TestEnvironment and attaches
 * a handler to PrintRequestReceived that answers with SendPrintResponse. The handler is detached
 * in a finally block because MessagingManager.Instance outlives the test. The constructor clears
 * stale server settings requests before it creates the controller.
 */
using System;
using System.IO;
using FennoNo.AllaTia.Library.ApiModels;
using FennoNo.AllaTia.Windows.AllaTia.Library.Service.SjmHandler;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Windows.External;
using Xunit;
using PrintRequest = FennoNo.SmartJobManager.Windows.External.PrintRequest;
using ServerSource = FennoNo.SmartJobManager.Library.ServerSource;

namespace FennoNo.AllaTia.Tests.SmartJobManager
{
    /// <summary>
    /// The Smart Job Manager's MessagingManager and the service's SjmController on their shared
    /// channels.
    /// </summary>
    public class SjmExchangeTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own controller,
        /// created after the request folder is emptied.
        /// </summary>
        private readonly SjmController Service;

        public SjmExchangeTests()
        {
            // The controllers of other tests' Sps stay in this process: only this test's answers the server settings.
            var requests = Path.Combine(Path.GetTempPath(), "XDMessaging", "ServerSettingsRequest");
            // Directory.Delete throws on a missing folder, so the check keeps a first run from
            // failing; the recursive delete also removes any pending request files.
            if (Directory.Exists(requests))
            {
                Directory.Delete(requests, true);
            }
            Service = new SjmController();
        }

        [Fact]
        public void PrintRequestOfTheServiceIsAnsweredWithTheUsersChoice()
        {
            TestEnvironment.InstallSettings();
            PrintRequest received = null;
            // Runs when the controller's request arrives: it keeps the request for the asserts and
            // replies with Credit and fixed account details.
            EventHandler<PrintRequest> answer = (sender, request) =>
            {
                received = request;
                MessagingManager.Instance.SendPrintResponse(new PrintResponse { Result = PrintResult.Credit, ProjectId = 5, AccountReference = "cc-1", AccountType = "credit", UserId = 7, UserName = "bob", IsOnline = true });
            };
            MessagingManager.Instance.PrintRequestReceived += answer;
            try
            {
                var job = new FennoNoJob { id = 12, name = "report.pdf", jobInfo = new JobInfo { ColorCount = 3, MonoCount = 5, Paper = 6, Duplex = 1, Copies = 2 } };

                // The asserts read received right after this call, so the handler's reply must be
                // back by the time it returns.
                var response = Service.SendPrintRequestAndWaitForResponse(job, true);

                // PageCount 8 is MonoCount 5 plus ColorCount 3, Duplex 1 arrives as true, and
                // FbJob is the true passed to the call.
                Assert.Equal(("report.pdf", true, 8, 3, 6, true, 2), (received.JobName, received.FbJob, received.PageCount, received.ColorCount, received.Paper, received.Duplex, received.Copies));
                // PrintResult.Credit from the handler comes back as RejectReason.Credit.
                Assert.Equal(FennoNoJob.RejectReason.Credit, response.Result);
                Assert.Equal((5, "cc-1", "credit", 7, "bob", true), (response.ProjectId, response.AccountReference, response.AccountType, response.UserId, response.UserName, response.IsOnline));
            }
            finally
            {
                // Without this, a later test's request would reach this handler as well and get a
                // second response.
                MessagingManager.Instance.PrintRequestReceived -= answer;
            }
        }

        [Fact]
        public void PrintRequestHandlerGetsTheServerSettingsMeanwhile()
        {
            TestEnvironment.InstallSettings(@"Settings\ServerAddress=print.example", @"Settings\InactivityTimeout=0");
            // Stale values that only the service's answer can replace, so the assert cannot pass
            // on what is already in memory.
            UniversalSettings.FennoNoAddress = "old.example";
            UniversalSettings.ServerSource = ServerSource.CsvFile;
            string addressWhileHandling = null;
            // As SessionManager.Connect asks for them when a job of the service comes before the SJM is connected.
            EventHandler<PrintRequest> answer = (sender, request) =>
            {
                // Sent while the controller is still waiting for the print response; the read
                // below shows the settings were applied before the handler went on.
                MessagingManager.Instance.SendServerSettingsRequest();
                addressWhileHandling = UniversalSettings.FennoNoAddress;
                MessagingManager.Instance.SendPrintResponse(new PrintResponse { Result = PrintResult.Credit });
            };
            MessagingManager.Instance.PrintRequestReceived += answer;
            try
            {
                Service.SendPrintRequestAndWaitForResponse(new FennoNoJob { id = 13, name = "late.pdf", jobInfo = new JobInfo() }, true);

                Assert.Equal("print.example", addressWhileHandling);
            }
            finally
            {
                MessagingManager.Instance.PrintRequestReceived -= answer;
            }
        }

        [Fact]
        public void ServerSettingsComeFromTheService()
        {
            TestEnvironment.InstallSettings(@"Settings\ServerAddress=print.example", @"Settings\ServerPort=9443");
            UniversalSettings.FennoNoAddress = "old.example";
            UniversalSettings.Port = 1;
            UniversalSettings.ServerSource = ServerSource.CsvFile;

            // When this call returns, UniversalSettings already hold the service's values: the
            // address and port from the registry, and StandAlone as the source in place of
            // CsvFile.
            MessagingManager.Instance.SendServerSettingsRequest();

            Assert.Equal(("print.example", 9443, ServerSource.StandAlone), (UniversalSettings.FennoNoAddress, UniversalSettings.Port, UniversalSettings.ServerSource));
        }
    }
}
