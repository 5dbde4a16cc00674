/*
 * Hosts the printing providers as a Windows service. The constructor builds an Sps provider with
 * fallback print settings and Windows notifications, and adds an Lpm provider fed from the Sps
 * queue when UniversalSettings.LpmEnabled is set. OnStart starts Sps and then Lpm, and stops the
 * service if either throws; OnStop stops them in reverse order and disposes Sps. Session events
 * toggle the shared UniversalSettings.RunRefreshServices flag and refresh the last-used printers
 * in the background.
 */
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.Provider;
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace FennoNo.AllaTia.Windows {
    public class Service : ServiceBase {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Service));
        /// <summary>
        /// Stays null unless LpmEnabled was true at construction, so every use checks for null
        /// first.
        /// </summary>
        Lpm _lpmProvider;

        readonly Library.Service.Sps _spsProvider = new Library.Service.Sps() {
            FallbackSettingsProvider = new FallbackPrintSettingsProvider(),
            NotificationProvider = new WindowsNotificationProvider()
        };
        /// <summary>
        /// Read once per instance and used only in the start and stop log lines.
        /// </summary>
        readonly string _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public Service() {
            // Any exception here is only logged, so the service object still exists and OnStart
            // runs with whatever providers were built before the failure.
            try {
                // Without this the service control manager does not deliver session events to
                // OnSessionChange.
                CanHandleSessionChangeEvent = true;
                UniversalSettings.RunRefreshServices = true;

                InitializeComponent();

                if (UniversalSettings.LpmEnabled) {
                    // Takes the Sps queue, which is available because field initializers run
                    // before the constructor body.
                    _lpmProvider = new Lpm(_spsProvider.Queue);
                }
                if (UniversalSettings.AppendDomain) {
                    _spsProvider.UsernameFormatProvider = new UpnFormatProvider();
                }
            } catch (Exception e) {
                log.Error("Service Constructor error", e);
            }
        }

        protected override void OnStart(string[] args) {
            log.Info("Starting AllaTia Windows " + _version);

            // Both providers are attempted even if the first one fails, so each failure gets its
            // own log entry.
            bool errorOccurred = false;

            try {
                log.Info("Launching SPS provider");
                _spsProvider.Start();
            } catch (Exception e) {
                errorOccurred = true;
                log.Fatal("Failed to start SPS provider, shutting down service", e);
            }

            try {
                if (_lpmProvider != null) {
                    log.Info("Starting LPM provider");
                    _lpmProvider.Start();
                }
            } catch (Exception e) {
                errorOccurred = true;
                log.Fatal("Failed to start LPM provider", e);
            }

            // Failed to start some of services
            if (errorOccurred) {
                // Stopping from inside OnStart leads to OnStop, which stops and disposes Sps even
                // if it never started.
                Stop();
            }
        }

        protected override void OnStop() {
            // Lpm is stopped before Sps because it was given the Sps queue.
            if (_lpmProvider != null) {
                log.Info("Stopping LPM provider");
                _lpmProvider.Stop();
            }
            log.Info("Stopping SPS provider");
            _spsProvider.Stop();
            log.Info("Cleaning up SPS provider");
            _spsProvider.Dispose();
            log.Info("AllaTia Windows " + _version + " successfully stopped");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription) {
            log.Info(string.Format("OnSessionChanged Called with reason {0}", changeDescription.Reason));
            switch (changeDescription.Reason) {
                // A session was connected.
                case SessionChangeReason.SessionLogon:
                    log.Info(string.Format("SessionId {0} logon.", changeDescription.SessionId));
                    UniversalSettings.RunRefreshServices = true;
                    // Blocks this handler for one second after a logon before the printer refresh
                    // is queued.
                    System.Threading.Thread.Sleep(1000);
                    break;
                case SessionChangeReason.SessionLogoff:
                    log.Info(string.Format("SessionId {0} logoff.", changeDescription.SessionId));
                    UniversalSettings.RunRefreshServices = false;
                    break;
                case SessionChangeReason.SessionLock:
                    log.Info(string.Format("SessionId {0} lock.", changeDescription.SessionId));
                    UniversalSettings.RunRefreshServices = false;
                    break;
                case SessionChangeReason.SessionUnlock:
                    log.Info(string.Format("SessionId {0} unlock.", changeDescription.SessionId));
                    UniversalSettings.RunRefreshServices = true;
                    break;
                default:
                    // Any other reason, such as a remote connect or a console disconnect, turns
                    // refreshing off.
                    UniversalSettings.RunRefreshServices = false;
                    break;
            }

            // Runs for every session event; the handler does not wait for the task, and its
            // exceptions are not observed here.
            Task.Run(() => FallbackPrintingHelper.UpdateLastUsedPrinters());

            base.OnSessionChange(changeDescription);
            log.Info("OnSessionChanged Finished");
        }

        protected override void Dispose(bool disposing) {
            // The null check covers a constructor that threw before InitializeComponent created
            // the container.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Smart Print Service";
        }
    }
}
