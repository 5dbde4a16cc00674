/*
 * Runs a tray-resident WPF agent: startup allows one instance through a named mutex, sends any
 * command-line arguments to a parser and exits, then sets up logging, brand colours, culture and
 * the tray icon. It wires session, messaging and UDP events, starts a 30-second keep-alive timer,
 * and may connect in the background. The tray icon follows the service connection state. UDP
 * packets are handled here only while no session is connected, and only for the current
 * environment user. Bindable headers and logout state are re-announced through PropertyChanged
 * whenever the session changes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Timers;
using H.NotifyIcon;
using log4net;
using log4net.Config;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Windows;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Windows.Control;
using FennoNo.SmartJobManager.Windows.External;
using FennoNo.SmartJobManager.Windows.Properties;
using FennoNo.SmartJobManager.Windows.UI;
using Application = System.Windows.Application;
using Constants = FennoNo.SmartJobManager.Library.Constants;
using MessageBox = System.Windows.MessageBox;
using UI = FennoNo.SmartJobManager.Windows.UI;
using Microsoft.Extensions.CommandLineUtils;
using FennoNo.SmartJobManager.Library.ApiModels;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace FennoNo.SmartJobManager.Windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(App));

        public event PropertyChangedEventHandler? PropertyChanged;
        
        private TaskbarIcon barIcon = null!;
        private System.Drawing.Icon ConnectedIcon = null!, DisconnectedIcon = null!;
        
        private static string _version = Assembly.GetExecutingAssembly().GetName().Version!.ToString();
        /// <summary> Global mutex </summary>
        private static Mutex mutex = new Mutex(true, "{3D8610F3-49D0-400E-A31A-F6A0E45FDBA4}");
        private static ResourceManager resources = new ResourceManager(typeof(FennoNo.SmartJobManager.Windows.Properties.Resources));
        
        /// <summary>
        /// Backing field for the lazily built keep-alive timer; Dispose sets it back to null.
        /// </summary>
        Timer? _agentKeepAliveTimer = null!;
        /// <summary>
        /// The first read builds a timer with a 30000 ms interval (30 s) and hooks its handler;
        /// later reads return the same instance. A System.Timers.Timer without a
        /// SynchronizingObject raises Elapsed on a thread-pool thread.
        /// </summary>
        Timer agentKeepAliveTimer
        {
            get
            {
                if (_agentKeepAliveTimer == null)
                {
                    _agentKeepAliveTimer = new Timer();
                    _agentKeepAliveTimer.Interval = 30000;
                    _agentKeepAliveTimer.Elapsed += AgentKeepAliveTimerElapsed;
                }

                return _agentKeepAliveTimer;
            }
        }

        public Visibility CanLogout
        {
            get 
            {
                // In MachineSession mode the logout entry is collapsed; every other mode shows it.
                if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public static Library.Notification.ILanguageController LanguageController
        {
            get
            {
                // Built on first read and cached in the static field below; later reads return the
                // same instance.
                if (_languageController == null) _languageController = new LanguageController();
                return _languageController;
            }
        }
        private static Library.Notification.ILanguageController _languageController = null!;
        
        /// <summary>
        /// Handles application startup
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // With a zero timeout, WaitOne returns false at once if another process holds the
            // named mutex, so a second instance shows a message and ends with exit code 0.
            if (!mutex.WaitOne(TimeSpan.Zero, true)) //Waits for signal
            {
                // Another instance of this application already exists.
                MessageBox.Show(string.Format(FennoNo.SmartJobManager.Windows.Properties.Resources.AlreadyRunning, Constants.Branding), string.Format(FennoNo.SmartJobManager.Windows.Properties.Resources.AppName, Constants.Branding), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                Environment.Exit(0);
            }

            // Any argument sends the run to the command-line parser, and the process exits with
            // its return code. This happens before the mutex release, logging setup and event
            // wiring below.
            if (e.Args.Any())
            {
                var app = new CommandLineApplication(throwOnUnexpectedArg: true);
                Environment.Exit(app.Execute(e.Args));
            }

            // Mutex ownership is recursive, so this drops only the level gained by WaitOne; any
            // hold gained when the field was created stays with this process.
            mutex.ReleaseMutex(); //releases signal
            
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            XmlConfigurator.Configure();
            
            log.Info($"Starting SJM Windows version: {Assembly.GetExecutingAssembly().GetName().Version}");

            // For the aQrate brand, the green and button keys are overwritten with the orange
            // entries, so later lookups of those keys get orange.
            if (Constants.Branding == Constants.Brands.aQrate.ToString())
            {
                // Set aQrate colors
                Application.Current.Resources["Green"] = Application.Current.Resources["Orange"];
                Application.Current.Resources["ButtonBackground"] = Application.Current.Resources["Orange"];
                Application.Current.Resources["ButtonBackgroundMouseOver"] = Application.Current.Resources["OrangeButtonMouseOver"];
                Application.Current.Resources["ButtonBackgroundPressed"] = Application.Current.Resources["OrangeButtonMouseClick"];
            }

            // A new controller is used here rather than the cached LanguageController property, so
            // the culture is set before any resource strings below are read.
            new LanguageController().ChangeCulture();

            // Icons are loaded from an Icons folder beside the executable, with file names taken
            // from configuration keys.
            string iconPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, @"Icons\");
            ConnectedIcon = new System.Drawing.Icon(iconPath + Constants.ConfigurationSJM["BrandIcon"]);
            DisconnectedIcon = new System.Drawing.Icon(iconPath + Constants.ConfigurationSJM["BrandGrayIcon"]);

            // FindResource throws if the key is missing, so the tray icon must be defined in the
            // application resources.
            barIcon = (TaskbarIcon)FindResource("SJMTaskbarIcon");
            barIcon.ToolTipText = string.Format(FennoNo.SmartJobManager.Windows.Properties.Resources.AppName, Constants.Branding);
            // This is a placeholder; RefreshSystrayIcon below sets the icon that matches the real
            // state.
            barIcon.Icon = ConnectedIcon;
            barIcon.TrayLeftMouseDown += BarIcon_TrayLeftMouseDown;
            // The icon is kept in the resources, outside any window, so it is created here.
            barIcon.ForceCreate(enablesEfficiencyMode: false);

            SessionManager.SessionChanged += SessionManager_SessionChanged;

            MessagingManager.Instance.PrintRequestReceived += MessagingManagerOnPrintRequestReceived;
            SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;
            
            // Server settings are requested only when the server source is not StandAlone.
            if (UniversalSettings.ServerSource != ServerSource.StandAlone)
            {
                MessagingManager.Instance.SendServerSettingsRequest();
            }
            
            RefreshSystrayIcon();
            // The first keep-alive is sent with true; the timer's later calls pass false.
            UdpClientHandler.Client.KeepAlive(UniversalSettings.GetEnvironmentUser(), true);
            UdpClientHandler.PacketReceived += UdpAgentHandlerOnPacketReceived;
            
            agentKeepAliveTimer.Start();

            if (UniversalSettings.ConnectToServerAfterStart)
            {
                // Fire-and-forget on the thread pool, so startup does not wait for the connection
                // and no message is shown.
                Task.Run(async () => { await SessionManager.Connect(showMessage:false); });
            }
        }

        private void AgentKeepAliveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            UdpClientHandler.Client.KeepAlive(UniversalSettings.GetEnvironmentUser(), false);
        }
        
        /// <summary>
        /// This is async void, so the try/catch below is the only place its errors are observed;
        /// they are logged and not rethrown.
        /// </summary>
        protected async void UdpAgentHandlerOnPacketReceived(object? sender, Packet e)
        {
            // This check runs before logging, so packets that arrive while connected leave no log
            // entry.
            if (SessionManager.IsConnected) return; //This is handled in desktop app
            
            try
            {
                log.Info("Agent UdpClientHandler_PacketReceived event " + Enum.GetName(typeof(Packet.MessageTypes), e.PacketType) + "! ");
                // Packets addressed to another user are dropped after being logged.
                if (e.UserName != UniversalSettings.GetEnvironmentUser())
                {
                    return;
                }

                switch (e.PacketType)
                {
                    // Resets the idle checker, connects, then refreshes jobs; each step is awaited
                    // in that order.
                    case Packet.MessageTypes.RefreshJobs:
                        SessionManager.ResetIdleChecker();
                        await SessionManager.Connect(showMessage:false);
                        await JobManager.RefreshJobs(updateCurrentUserAccounts: true);
                        break;
                    case Packet.MessageTypes.PopupAction:
                        var udpPopupAction = JsonConvert.DeserializeObject<PopupAction>(e.Message);
                        if (udpPopupAction == null) break; //this should never happen

                        // For an Error action titled "X", the title becomes the translated
                        // "JobProcessFailed", then "\n\r", then "X", and the translated
                        // "ContactAdministrator" is appended to the text the same way.
                        if (udpPopupAction.Type == PopupAction.ActionTypes.Error)
                        {
                            udpPopupAction.Title = LanguageController.GetTranslation("JobProcessFailed") + "\n\r" + udpPopupAction.Title;
                            udpPopupAction.Text = udpPopupAction.Text + "\n\r" + LanguageController.GetTranslation("ContactAdministrator");
                        }
                        JobManager.ShowNotification(udpPopupAction);
                        break;
                    // These listed types are ignored here.
                    case Packet.MessageTypes.Unknown:
                    case Packet.MessageTypes.RefreshData:
                    case Packet.MessageTypes.PingLogin:
                    case Packet.MessageTypes.SendJobToPrinter:
                    case Packet.MessageTypes.SettingsUpdated:
                    case Packet.MessageTypes.ResourcesUpdated:
                    case Packet.MessageTypes.PopupNotice:
                    case Packet.MessageTypes.PopupInformation:
                    case Packet.MessageTypes.PopupWarning:
                    case Packet.MessageTypes.PopupError:
                    case Packet.MessageTypes.HeartBeatCheckJobList:
                        break;
                    default:
                        // An unlisted enum value throws, and the catch below logs it.
                        throw new InvalidEnumArgumentException("PacketType", (int)e.PacketType, typeof(Packet.MessageTypes));
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occured in udp packet received handler", ex);
            }
        }

        /// <summary>
        /// Only logs; e.Handled stays false, so WPF's default handling still follows.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            log.Error("UNHANDLED EXCEPTION", e.Exception);
        }
        
        private void SessionManager_SessionChanged(object sender, EventArgs e)
        {
            // These notifications make bindings re-read logout availability and both headers.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLogoutEnabled)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RefreshHeader)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LogoutHeader)));
        }

        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            RefreshSystrayIcon();
            log.Info($"Connection state changed to {e}");
        }

        /// <summary>
        /// The icon is chosen at once on the calling thread. It is then applied after a 125 ms wait
        /// on a pool thread, through Dispatcher.Invoke, because connection events may arrive off
        /// the UI thread.
        /// </summary>
        private void RefreshSystrayIcon()
        {
            var iconToShow = SessionManager.IsConnectedToService ? ConnectedIcon : DisconnectedIcon;
            Task.Run(() =>
            {
                Task.Delay(125).Wait();
                Dispatcher.Invoke(() =>
                {
                    barIcon.Icon = iconToShow;
                });
            });
        }

        /// <summary>
        /// GetString uses the current UI culture and returns null for a missing key.
        /// </summary>
        public string RefreshHeader => resources.GetString("Refresh");
        public string LogoutHeader => resources.GetString("Logout");
        
        /// <summary>
        /// True while a user session exists.
        /// </summary>
        public bool IsLogoutEnabled => SessionManager.UserSession != null;

        private void BarIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            // Opens the applet only if no applet window is already open, so repeated clicks do not
            // stack windows.
            if (Application.Current.Windows.OfType<TaskbarAppletWindow>().Any() == false)
                new UI.TaskbarAppletWindow().Show();

            // A click while disconnected starts a background connect that may show a message.
            if (!SessionManager.IsConnected) Task.Run(async () => await SessionManager.Connect(showMessage:true));
        }

        private void MenuLogout_Click(object sender, RoutedEventArgs e)
        {
            // Stored auth settings are cleared before the session logs out.
            UniversalSettings.ResetUserAuthInfoSettings();
            SessionManager.UserSession?.Logout();
        }

        /// <summary>
        /// Hides the icon, lets SessionManager run its exit logic, then closes the messaging
        /// channel.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            log.Debug("Application shutting down");
            barIcon.Visibility = Visibility.Hidden;
            SessionManager.OnAppExit();
            MessagingManager.Instance.Close();
        }
        
        /// <summary>
        /// A Windows logoff or shutdown runs only the SessionManager exit step; the icon and
        /// messaging channel are not touched here.
        /// </summary>
        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            log.Debug("Windows session ending");
            SessionManager.OnAppExit();
        }
        
        public void Dispose()
        {
            // After this the timer field is null, so reading agentKeepAliveTimer again would build
            // a fresh timer.
            _agentKeepAliveTimer?.Stop();
            _agentKeepAliveTimer = null;
            
            ConnectedIcon?.Dispose();
            DisconnectedIcon?.Dispose();
        }

        #region other functions
        
        /// <summary>
        /// Calls when a print request is received from the Addin.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="printRequest"></param>
        private void MessagingManagerOnPrintRequestReceived(object sender, PrintRequest printRequest)
        {
            // Six print fields are copied onto a new Job, and FbJob is passed alongside it. Any
            // failure is logged and not sent back to the caller.
            try
            {
                 var job = new Job
                {
                    Name = printRequest.JobName,
                    PageCount = printRequest.PageCount,
                    ColorCount = printRequest.ColorCount,
                    Paper = printRequest.Paper,
                    Duplex = printRequest.Duplex,
                    Copies = printRequest.Copies
                };

                 JobManager.ProcessExternalJob(job, printRequest.FbJob);
            }
            catch (Exception e)
            {
                log.Error("Print request received error.", e);
            }
        }
        
        #endregion
    }
}
