/*
 * Exercises fallback printing in two ways. First, FallbackPrinter.SetupFallbackPrinter is called
 * directly while a listener on the dialog request channel records the request and broadcasts a
 * chosen answer back. Second, a full Sps run sends a job to a loopback TCP listener acting as the
 * fallback printer, and the accounting recorded by a ServerStandIn started afterwards is checked.
 * Both tests leave files in the shared job folder, so Dispose clears it after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.Service;
using FennoNo.AllaTia.Windows;
using FennoNo.CSharp.Library.LPR.Shared.Commands;
using Newtonsoft.Json.Linq;
using XDMessaging;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// Fallback printing through the service's own classes, with a run answering on the fallback
    /// dialog program's channels in its place.
    /// </summary>
    public class FallbackTests : IDisposable
    {
        /// <summary>
        /// One messaging client serves both roles: the listener that receives the dialog request
        /// and the broadcaster that sends the answer.
        /// </summary>
        private readonly XDMessagingClient _messaging = new XDMessagingClient();

        public void Dispose()
        {
            TestEnvironment.ClearJobFolder();
        }

        /// <summary>
        /// Builds a stored job the way the receive path would. The control subcommand is
        /// deserialized from raw bytes under a fresh Guid. Its backing data file gets a two-line
        /// LPR control file, with the owner on the P line and the job name on the J line. The
        /// subcommand is then attached to a receive-print-job command for queue lp. The J line is
        /// what the dialog request later reports as a.ps.
        /// </summary>
        private static SpsJob StoredJob()
        {
            var control = new ReceiveJobSubCommand();
            control.DeserializeCommand(Encoding.ASCII.GetBytes("\x02" + "14 cfA001WS01\n"), Guid.NewGuid());
            File.WriteAllText(control.BackingDataFilePath, "Palice\nJa.ps\n");
            var command = new DaemonCommand { Queue = "lp", CommandCode = DaemonCommand.CommandCodes.ReceivePrintJob };
            command.AddSubcommand(control);
            return new SpsJob("fallback", command);
        }

        /// <summary>
        /// Each row pairs the channel the dialog answers on with the answer text, the expected
        /// outcome and the resulting address. Only the ready row changes the address, and its
        /// padded answer must come out trimmed to 127.0.0.2. The cancel and no-printer rows leave
        /// the address at 127.0.0.1.
        /// </summary>
        [Theory]
        [InlineData(FallbackPrintSettingsProvider.ReturnChannel, " 127.0.0.2 ", FallbackPrinterOperationResult.FbPrinterReady, "127.0.0.2")]
        [InlineData(FallbackPrintSettingsProvider.ReturnFailChannel, "true", FallbackPrinterOperationResult.UserCancelFbPrinter, "127.0.0.1")]
        [InlineData(FallbackPrintSettingsProvider.ReturnNoPrintersAvailableChannel, "true", FallbackPrinterOperationResult.NoFbPrinterAvailable, "127.0.0.1")]
        public void DialogAnswerSetsUpTheFallbackPrinter(string channel, string answer, FallbackPrinterOperationResult expected, string address)
        {
            // Both fallback switches are on for every row, and with them the request must name
            // AlterFallbackPrintingDialog.
            TestEnvironment.InstallSettings(@"Settings\FallbackPrinter\FallbackEnabled=1", @"Settings\FallbackPrinter\AlterFallbackPrinter=1");
            var provider = new FallbackPrintSettingsProvider();
            var fallbackPrinter = new FallbackPrinter();
            string request = null;
            var dialog = _messaging.Listeners.GetListenerForMode(XDTransportMode.Compatibility);
            dialog.RegisterChannel(FallbackPrintSettingsProvider.RequestChannel);
            // SetupFallbackPrinter's result depends on the dialog's answer, so the reply is sent
            // from inside the handler while that call is still waiting for it.
            dialog.MessageReceived += (sender, e) =>
            {
                request = e.DataGram.Message;
                _messaging.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility).SendToChannel(channel, answer);
            };

            var result = fallbackPrinter.SetupFallbackPrinter(provider, StoredJob());
            // The channel is unregistered before the asserts, so a failed assert cannot leave it
            // registered for the next row.
            dialog.UnRegisterChannel(FallbackPrintSettingsProvider.RequestChannel);

            Assert.Equal(expected, result);
            Assert.Equal(address, fallbackPrinter.FallbackPrinterAddress);
            // The request arrives as JSON, and its property names are matched ignoring case.
            var message = JObject.Parse(request);
            Assert.Equal("AlterFallbackPrintingDialog", (string)message.GetValue("DialogToShow", StringComparison.OrdinalIgnoreCase));
            Assert.Equal("a.ps", (string)message.GetValue("JobName", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void JobIsPrintedToTheFallbackPrinterAndAccountedWhenTheServerIsBack()
        {
            // Port 0 lets the system pick a free loopback port for the printer. The task reads one
            // connection to its end, so it completes only after the sender closes the connection.
            var printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            var received = Task.Run(() =>
            {
                using (var client = printer.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                {
                    return reader.ReadToEnd();
                }
            });
            // The fallback port is taken from the listener. AccountJobAfter=1 is set together with
            // the server port so that the job is accounted once a server answers there.
            TestEnvironment.InstallSettings($@"Settings\ServerPort={TestEnvironment.ServerPort}", @"Settings\ClientSpooling=1",
                @"Settings\FallbackPrinter\FallbackEnabled=1", @"Settings\FallbackPrinter\AccountJobAfter=1",
                $@"Settings\FallbackPrinter\PrinterPort={((IPEndPoint)printer.LocalEndpoint).Port}");
            using (var sps = new Sps { NotificationProvider = new WindowsNotificationProvider() })
            {
                sps.Start();
                TestEnvironment.SendJob("report.ps", Encoding.ASCII.GetBytes("%!PS\nshowpage\n"));

                // The printer must receive the whole data stream within 60 seconds, byte for byte
                // as it was sent.
                Assert.True(received.Wait(60000));
                Assert.Equal("%!PS\nshowpage\n", received.Result);
                printer.Stop();

                using (var server = new ServerStandIn("--users", "alice"))
                {
                    var accounted = TestEnvironment.WaitFor(() => server.State()["accountingJobs"].FirstOrDefault(), 40);
                    var created = server.State()["printers"].Single();
                    Assert.Equal("Backup Printer 127.0.0.1", (string)created["name"]);
                    Assert.Equal((int)created["id"], (int)accounted["printerId"]);
                    Assert.Equal("alice", (string)accounted["owner"]);
                    Assert.Equal("report.ps", (string)accounted["name"]);
                }
            }
        }
    }
}
