/*
 * Runs one background instance that waits for messages from other processes and opens a
 * printer-choice window for a print job. A start argument containing "close" broadcasts a close
 * request to a running instance and shuts this one down. The first instance holds a named mutex,
 * sets up logging and listens on two channels; later instances exit. Each message is either a
 * close request or JSON naming the dialog and the job, and the window it opens answers on its own
 * reply channels.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using log4net;
using Newtonsoft.Json;
using AllaTia.FallBackSettings.Models;
using XDMessaging;

namespace AllaTia.FallBackSettings
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static ILog log;
        private static XDMessagingClient client = new XDMessagingClient();
        /// <summary>
        /// Created already owned; when another process holds this name, this instance gets no
        /// ownership and the zero-wait check in startup fails.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{7B6F0AC4-B9A1-45fd-A8CF-01F04E6BDE5C}");

        public MainWindow PrincipalWindow { get; set; }

        public LastUsedPrintersFallback LastUsedPrintersFallbackWindow { get; set; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            #region close

            if (e.Args.Length > 0)
            {
                if (e.Args.Any(s => s.Contains("close")))
                {
                    var broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);
                    broadcaster.SendToChannel("CloseSpsFallBackNotification", "close");
                    // Shutdown does not end this method, so the mutex check below still runs for
                    // this instance.
                    Current.Shutdown();
                }
            }

            #endregion close

            // Returns at once: true in the first instance, which already owns the mutex, and false
            // while another process holds it.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // Set before log4net is configured so that the configuration can refer to the log
                // file path.
                log4net.GlobalContext.Properties["LogFilePath"] = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS\\log\\FallbackPrinterSettings.log"));
                log4net.Config.XmlConfigurator.Configure();
                log = LogManager.GetLogger(typeof(App));

                log.Info("Fallback App Started");
                var listener = client.Listeners.GetListenerForMode(XDTransportMode.Compatibility);
                listener.RegisterChannel("SpsFallBackNotification");
                listener.RegisterChannel("CloseSpsFallBackNotification");
                listener.MessageReceived += Listener_MessageReceived;
            }
            else
            {
                Current.Shutdown();
            }
        }

        private void Listener_MessageReceived(object sender, XDMessageEventArgs e)
        {
            // A message on the close channel without "close" in it falls through to the JSON
            // parsing below.
            if (e.DataGram.Channel == "CloseSpsFallBackNotification" && e.DataGram.Message.ToLower().Contains("close"))
            {
                // Shutdown and all window work run through the dispatcher on the application's UI
                // thread.
                Dispatcher.Invoke(() =>
                {
                    App.Current.Shutdown();
                });
                return;
            }

            var fallbackMessage = JsonConvert.DeserializeObject<FallbackWindowMessage>(e.DataGram.Message);
            if (fallbackMessage.DialogToShow.Equals(Constants.AlterFallbackPrintingDialog))
            {
                Dispatcher.Invoke(() =>
                {
                    this.ShowAlterFallbackPrinterWindow(fallbackMessage.JobName);
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    this.ShowLastUsedPrintersFallbackWindow(fallbackMessage.JobName);
                });
            }
        }

        private void ShowAlterFallbackPrinterWindow(string jobName)
        {
            PrincipalWindow = new MainWindow(jobName);
            PrincipalWindow.Show();
        }

        private void ShowLastUsedPrintersFallbackWindow(string jobName)
        {
            this.LastUsedPrintersFallbackWindow = new LastUsedPrintersFallback(jobName);
            // The constructor clears this flag when loading fails or no listed printer answers a
            // ping; the window then stays hidden and the waiting process is told directly.
            if (this.LastUsedPrintersFallbackWindow.ThereIsPrintersAvailable)
            {
                this.LastUsedPrintersFallbackWindow.Show();
            }
            else
            {
                this.LastUsedPrintersFallbackWindow.Broadcaster.SendToChannel("SpsFallBackNotificationReturnNoPrintersAvailable", "true");
            }
        }
    }
}
