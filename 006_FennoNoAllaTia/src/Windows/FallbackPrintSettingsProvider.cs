/*
 * Asks a separate dialog process for a fallback printer and blocks the caller until it replies.
 * Requests and replies are exchanged as XDMessaging broadcasts in Compatibility mode, and the
 * constructor registers the listener for the three reply channels. ShowDialog holds a lock for the
 * whole exchange, so only one request is outstanding at a time. Under that lock it resets an
 * AutoResetEvent, sends the JSON request and waits without a timeout. The message handler stores
 * the reply in _answer and sets the event, which releases the waiting caller.
 */
using System.Threading;
using FennoNo.AllaTia.Library;
using log4net;
using Newtonsoft.Json;
using XDMessaging;

namespace FennoNo.AllaTia.Windows
{
    /// <summary>
    /// The service's end of the fallback-printer dialogs: asks the dialog program for a printer and
    /// waits for its answer.
    /// </summary>
    public class FallbackPrintSettingsProvider
    {
        /// <summary>
        /// Requests go out on RequestChannel, and the other three channels carry replies.
        /// </summary>
        public const string RequestChannel = "SpsFallBackNotification";
        public const string ReturnChannel = "SpsFallBackNotificationReturn";
        public const string ReturnFailChannel = "SpsFallBackNotificationReturnFail";
        public const string ReturnNoPrintersAvailableChannel = "SpsFallBackNotificationReturnNoPrintersAvailable";

        private static readonly ILog log = LogManager.GetLogger(typeof(FallbackPrintSettingsProvider));
        private readonly XDMessagingClient _client = new XDMessagingClient();
        /// <summary>
        /// The event starts unsignalled and is set once per reply; it resets itself when the single
        /// waiting thread passes WaitOne.
        /// </summary>
        private readonly AutoResetEvent _answered = new AutoResetEvent(false);
        private readonly object _dialogLock = new object();
        private string _answer;

        public FallbackPrintSettingsProvider()
        {
            var listener = _client.Listeners.GetListenerForMode(XDTransportMode.Compatibility);
            listener.RegisterChannel(ReturnChannel);
            listener.RegisterChannel(ReturnFailChannel);
            listener.RegisterChannel(ReturnNoPrintersAvailableChannel);
            listener.MessageReceived += ListenerOnMessageReceived;
        }

        /// <summary>
        /// Asks for a printer address; empty when the user cancels, NoFbPrinterAvailable when there is none.
        /// </summary>
        public string ShowAlterFallbackPrintingDialog(string user, string jobName)
        {
            return ShowDialog(Constants.AlterFallbackPrintingDialog, user, jobName);
        }

        /// <summary>
        /// Offers the user's last used printers; same answers as ShowAlterFallbackPrintingDialog.
        /// </summary>
        public string ShowLastUsedPrintersDialog(string user, string jobName)
        {
            return ShowDialog(Constants.LastUsedPrintersDialog, user, jobName);
        }

        private string ShowDialog(string dialog, string user, string jobName)
        {
            lock (_dialogLock)
            {
                // Reset clears a reply that arrived while no request was waiting, so WaitOne
                // blocks until a reply comes after this request is sent.
                _answered.Reset();
                // The JSON has the shape {"DialogToShow": ..., "JobName": ...}; the user is only
                // logged, not sent.
                var message = JsonConvert.SerializeObject(new { DialogToShow = dialog, JobName = jobName });
                log.Info($"Asking {user} for a fallback printer: {message}");
                _client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility).SendToChannel(RequestChannel, message);
                _answered.WaitOne();
                return _answer;
            }
        }

        private void ListenerOnMessageReceived(object sender, XDMessageEventArgs e)
        {
            // ReturnChannel passes the dialog's text through unchanged; ReturnFailChannel, or any
            // other channel, gives an empty string.
            switch (e.DataGram.Channel)
            {
                case ReturnChannel:
                    _answer = e.DataGram.Message;
                    break;
                case ReturnNoPrintersAvailableChannel:
                    _answer = Constants.NoFbPrinterAvailable;
                    break;
                default:
                    _answer = string.Empty;
                    break;
            }
            // The event is set only after _answer is written, so the woken ShowDialog returns the
            // new value.
            _answered.Set();
        }
    }
}
