/*
 * Links this process to a separate print-job program over XDMessaging channels in compatibility
 * mode. It answers that program's server-settings queries and sends it print requests. A job
 * becomes a PrintRequest, which is serialized to JSON and broadcast. The caller then blocks on an
 * AutoResetEvent until the listener callback parses a reply from the response channel into a
 * shared property and signals the event. Settings queries are answered inside the callback with
 * the current server address, port and source, and a null result from the send method means a
 * timeout or an exception.
 */
namespace FennoNo.AllaTia.Windows.AllaTia.Library.Service.SjmHandler
{
    using log4net;
    using FennoNo.AllaTia.Library;
    using FennoNo.AllaTia.Library.ApiModels;
    using FennoNo.AllaTia.Windows.ServerConfiguration;
    using Newtonsoft.Json;
    using System;
    using System.Reflection;
    using System.Threading;
    using XDMessaging;
    using XDMessaging.Entities.Listeners;

    /// <summary>
    /// Sjm controller.
    /// </summary>
    public class SjmController
    {
        /// <summary>
        /// Logger.
        /// </summary>
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //channels ServerSettingsRequest and ServerSettingsResponse
        private const string ServerSettingsRequestChannel = "ServerSettingsRequest";

        private const string ServerSettingsResponseChannel = "ServerSettingsResponse";

        //channels PrintRequest and PrintResponse
        private const string SjmRequestChannelName = "PrintRequest";

        private const string SjmResponseChannelName = "PrintResponse";

        /// <summary>
        /// Client.
        /// </summary>
        private XDMessagingClient Client;

        /// <summary>
        /// Listener.
        /// </summary>
        private IXDListener Listener;

        /// <summary>
        /// SjmWaitHandle - wait on Response.
        /// </summary>
        private EventWaitHandle SjmWaitHandle;

        /// <summary>
        /// Response.
        /// </summary>
        private SjmResponse SjmPrintResponse { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public SjmController()
        {
            Client = new XDMessagingClient();

            // The listener and the broadcasters fetched later both use compatibility mode, so
            // requests and replies travel over the same transport.
            Listener = Client.Listeners.GetListenerForMode(XDTransportMode.Compatibility);

            // Only the two incoming channels are registered; the print-request and
            // settings-response channels are sent to but not listened on.
            Listener.RegisterChannel(SjmResponseChannelName);
            Listener.RegisterChannel(ServerSettingsRequestChannel);

            Listener.MessageReceived += ListenerOnMessageReceived;

            // Starts unsignaled, so the first wait blocks until a real reply arrives; being
            // auto-reset, one Set releases one waiting call.
            SjmWaitHandle = new AutoResetEvent(false);
        }

        /// <summary>
        /// Listen on Message response from SJM.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Arguments.</param>
        private void ListenerOnMessageReceived(object sender, XDMessageEventArgs e)
        {
            Log.Info("Received message from channel " + e.DataGram.Channel + "." + Environment.NewLine + e.DataGram.Message);

            switch (e.DataGram.Channel)
            {
                case ServerSettingsRequestChannel:
                    // Settings are refreshed before they are read, so the reply carries current
                    // values rather than ones loaded earlier.
                    ServerSettingsHelper.RefreshUpdateServerSettings(false);
                    var serverSettings = new ExternalServerInfo() { ServerAddress = UniversalSettings.FennoNoAddress, Port = UniversalSettings.Port, ServerSource = UniversalSettings.ServerSource };

                    var broadcaster = Client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);

                    var messageResponse = JsonConvert.SerializeObject(serverSettings);
                    Log.Info("Sending message to channel ServerSettingsResponse." + Environment.NewLine + messageResponse);
                    broadcaster.SendToChannel(ServerSettingsResponseChannel, messageResponse);
                    break;

                case SjmResponseChannelName:

                    // Runs on the listener callback, not the sending thread; the reply is stored
                    // before Set so the waiting call can read it once released. A reply that
                    // arrives while no call is waiting is still stored, and it leaves the handle
                    // set until the next request resets it.
                    SjmPrintResponse = JsonConvert.DeserializeObject<SjmResponse>(e.DataGram.Message);
                    SjmWaitHandle.Set();
                    break;

                // Messages from any other channel are only logged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Gets PrintRequest delegate class.
        /// </summary>
        /// <param name="job">FennoNoJob.</param>
        /// <param name="fallbackPrinting">Fallback printing indication.</param>
        /// <returns>Print request.</returns>
        protected PrintRequest GetPrintRequest(FennoNoJob job, bool fallbackPrinting)
        {
            PrintRequest printRequest = new PrintRequest
            {
                FbJob = fallbackPrinting,
                JobName = job.name
            };

            // Without job info, the counts, paper, duplex and copies keep their type defaults.
            if (job.jobInfo != null)
            {
                // A missing count counts as zero; for example, ColorCount 3 and MonoCount null
                // give a PageCount of 3.
                printRequest.PageCount = (job.jobInfo.ColorCount.HasValue ? job.jobInfo.ColorCount.Value : 0) + (job.jobInfo.MonoCount.HasValue ? job.jobInfo.MonoCount.Value : 0);
                printRequest.ColorCount = job.jobInfo.ColorCount.HasValue ? job.jobInfo.ColorCount.Value : 0;
                printRequest.Paper = job.jobInfo.Paper.HasValue ? job.jobInfo.Paper.Value : 0;
                // Any nonzero duplex value becomes true, and a missing one becomes false.
                printRequest.Duplex = Convert.ToBoolean(job.jobInfo.Duplex.HasValue ? job.jobInfo.Duplex.Value : 0);
                printRequest.Copies = job.jobInfo.Copies.HasValue ? job.jobInfo.Copies.Value : 0;
            }

            return printRequest;
        }

        /// <summary>
        /// Sends PrintRequest delegate class.
        /// </summary>
        /// <param name="fennonoJob">FennoNoJob.</param>
        /// <param name="fallbackPrinting">Fallback printing indication.</param>
        /// <returns>Print reponse.</returns>
        public SjmResponse SendPrintRequestAndWaitForResponse(FennoNoJob fennonoJob, bool fallbackPrinting)
        {
            try
            {
                var messageRequest = JsonConvert.SerializeObject(this.GetPrintRequest(fennonoJob, fallbackPrinting));
                Log.Info($"Job ID {fennonoJob.id} IPC SjmController Print command sent to SJM: {messageRequest}");

                var broadcaster = Client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);
                // A reply that came after an earlier request timed out must not answer this one.
                SjmWaitHandle.Reset();
                broadcaster.SendToChannel(SjmRequestChannelName, messageRequest);

                // The wait allows one minute more than the inactivity timeout, so with a timeout
                // of 5 the call blocks for at most 6 minutes.
                if (SjmWaitHandle.WaitOne(TimeSpan.FromMinutes(UniversalSettings.SjmInactivityTimeout + 1)))
                {
                    SjmWaitHandle.Reset();
                }
                else
                {
                    Log.Info("IPC SjmController Print command sent to SJM: TimeOut");
                    // Clearing the property keeps an older reply from being returned for this job.
                    SjmPrintResponse = null;
                }
            }
            catch (Exception e)
            {
                Log.Info($"IPC SjmController Print command sent to SJM: {e.Message}");
                // Serialization and send failures are swallowed here, so callers get the same null
                // as on a timeout.
                SjmPrintResponse = null;
            }

            // The job id appears in this log line and in the sending one, so the request and its
            // result can be matched for a job.
            Log.Info($"Job ID {fennonoJob.id} IPC SjmController Return command with value: {JsonConvert.SerializeObject(SjmPrintResponse)}");
            return SjmPrintResponse;
        }
    }
}
