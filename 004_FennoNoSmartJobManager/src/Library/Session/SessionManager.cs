/*
 * Static coordinator for the client's connection to the server and for its machine and user
 * sessions. For networked server sources, the static constructor subscribes to IP address changes;
 * it also starts a background loop that polls a Windows service every second, and the client
 * counts as connected only while that service runs and a Connect has succeeded. Connect checks
 * version compatibility, loads the user and queues, replaces the machine session and starts a
 * one-minute checker that every UDP packet resets. If the checker expires, the connection is
 * dropped and a 30-second timer retries Connect. A separate idle timer logs out the user and
 * deletes pending jobs after the configured idle time.
 */
using log4net;
using FennoNo.SmartJobManager.Windows.Control;
using FennoNo.SmartJobManager.Windows.External;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.AllaTia.Windows.AllaTia.Library.Extensions;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.ServerSelection;
using FennoNo.SmartJobManager.Library.UdpCaller;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace FennoNo.SmartJobManager.Library.Session
{
    public static class SessionManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SessionManager));
        /// <summary>
        /// Cancelled only by OnAppExit, which ends the service polling loop started in the static
        /// constructor.
        /// </summary>
        private static readonly CancellationTokenSource _checkServiceCancellationTokenSource = new CancellationTokenSource();

        private static readonly IServerSelectionService _serverSelectionService;

        private static Timer _connectionCheckerTimer;
        private static Timer _idleCheckerTimer;
        private static Timer _reconnectionTimer;
        private static bool _isConnectedToServer;
        private static bool _isConnectedToService;
        private static ILanguageController _languageController;
        public static Dictionary<int, Queue> Queues;
        public static bool IsConnecting { get; private set; } = false;
        private const int IdMaxValue = 2147483640;
        private static object idleLock = new object();
        private const string ServiceName = "AllaTia";

        static SessionManager()
        {
            // An unknown source makes the static constructor throw, so the first use of
            // SessionManager fails with a TypeInitializationException.
            switch (UniversalSettings.ServerSource)
            {
                case ServerSource.StandAlone:
                    break;
                case ServerSource.CentralServer:
                case ServerSource.CsvFile:
                    try
                    {
                        NetworkManager.IpAddressChanged += NetworkManagerOnIpAddressChanged;
                    }
                    catch (Exception e)
                    {
                        log.Error("Error on load server info from csv file.", e);
                    }
                    break;
                default:
                    throw new Exception("Uknown source server type");
            }

            // The polling loop is started fire-and-forget and is what keeps IsConnectedToService
            // current for the rest of the process.
            Task.Run(async () => { await CheckServiceAsync(_checkServiceCancellationTokenSource.Token); },
            _checkServiceCancellationTokenSource.Token);
        }

        private static Timer connectionCheckerTimer
        {
            get
            {
                if (_connectionCheckerTimer == null)
                {
                    _connectionCheckerTimer = new Timer();
                    // 60000 ms; UdpClientHandler_PacketReceived restarts this countdown, so it
                    // only elapses after a full minute with no packet.
                    _connectionCheckerTimer.Interval = TimeSpan.FromMinutes(1.0).TotalMilliseconds;
                    _connectionCheckerTimer.Elapsed += ConnectionCheckerTimerElapsed;
                }
                return _connectionCheckerTimer;
            }
        }

        private static Timer idleCheckerTimer
        {
            get
            {
                if (_idleCheckerTimer == null)
                {
                    _idleCheckerTimer = new Timer();
                    // IdleClientTime is in minutes: a setting of 15 gives 900000 ms.
                    var interval = TimeSpan.FromMinutes(UniversalSettings.IdleClientTime).TotalMilliseconds;
                    // A zero or negative setting parks the timer at int.MaxValue, which
                    // ResetIdleChecker reads as disabled because its check requires an interval
                    // below int.MaxValue.
                    if (interval <= 0)
                    {
                        interval = int.MaxValue;
                        log.Warn($"Idle checker is disabled. Invalid timer interval {UniversalSettings.IdleClientTime} minutes.");
                    }
                    else
                    {
                        log.Info($"Idle checker with interval {UniversalSettings.IdleClientTime} minutes is enabled.");
                    }
                    _idleCheckerTimer.Interval = interval;
                    _idleCheckerTimer.Elapsed += IdleCheckerTimerElapsed;
                }
                return _idleCheckerTimer;
            }
        }

        public static void ResetIdleChecker()
        {
            // Only user-authenticated modes with job deletion enabled and a valid interval are
            // timed, so machine sessions never have jobs deleted for idleness here.
            if (UniversalSettings.IsEnabledDeletePendingJob
                && UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession
                && idleCheckerTimer.Interval < int.MaxValue)
            {
                lock (idleLock)
                {
                    // Stop then Start restarts the full interval; the lock keeps two concurrent
                    // resets from interleaving their Stop and Start.
                    idleCheckerTimer.Stop();
                    idleCheckerTimer.Start();
                }
                log.Info($"Idle checker with interval {UniversalSettings.IdleClientTime} minutes was refreshed.");
            }
        }

        private static void IdleCheckerTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Once started, the timer repeats every interval but only acts when jobs are pending;
            // the user session is logged out before the jobs are removed.
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession
                && JobManager.JobCount > 0)
            {
                if (UserSession != null)
                {
                    log.Info("Checker for delete pending jobs will close the user session " +
                             "before deleting the jobs.");
                    UserSession.Logout();
                }
                log.Info($"{JobManager.JobCount} will be deleted because the client is in an idle state.");
                JobManager.DeleteAll();
            }
        }

        private static Timer reconnectionTimer
        {
            get
            {
                if (_reconnectionTimer == null)
                {
                    _reconnectionTimer = new Timer();
                    // Delay between automatic retries after a failed Connect or an expired
                    // connection checker.
                    _reconnectionTimer.Interval = TimeSpan.FromSeconds(30.0).TotalMilliseconds;
                    _reconnectionTimer.Elapsed += ReconnectionTimerElapsed;
                }
                return _reconnectionTimer;
            }
        }

        public static event EventHandler<bool> ConnectionStateChanged;

        public static bool IsConnectedToServer
        {
            get => _isConnectedToServer;
            private set
            {
                // Both setters act only on a real change, so clearing jobs, logging out and
                // raising ConnectionStateChanged happen once per transition.
                if (_isConnectedToServer == value)
                {
                    return;
                }

                // Losing the connection clears jobs and logs out the user before the flag changes,
                // so handlers of the event see the cleaned state.
                if (value == false)
                {
                    JobManager.ClearJobs();
                    UserSession?.Logout();
                }

                _isConnectedToServer = value;
                // The event carries the combined IsConnected, not this flag alone: while the
                // service is down, a successful server connect still reports false.
                ConnectionStateChanged?.Invoke(null, IsConnected);
            }
        }

        public static bool IsConnectedToService
        {
            get => _isConnectedToService;
            // Public, unlike the server flag; CheckServiceAsync writes it every second from the
            // ServiceController status.
            set
            {
                if (_isConnectedToService == value)
                {
                    return;
                }

                if (value == false)
                {
                    JobManager.ClearJobs();
                    UserSession?.Logout();
                }

                _isConnectedToService = value;
                ConnectionStateChanged?.Invoke(null, IsConnected);
            }
        }

        public static bool IsConnected => _isConnectedToServer &&  _isConnectedToService;

        public static ServerCompatibility ServerCompatibility { get; private set; }

        public static bool IsReconnecting { get; private set; }

        public static void OnAppExit()
        {
            // Pending jobs are deleted on exit except in machine-session mode; cancelling the
            // token ends the service polling loop.
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
            {
                JobManager.DeleteAll();
            }
            UdpClientHandler.Client.CloseUdp();
            _checkServiceCancellationTokenSource.Cancel();
        }

        public static event EventHandler SessionChanged;
        public static event EventHandler ServerInfoChanged;

        public static ServerInfoModel CurrentServerInfo => ServerInfoModel.CurrentServerInfo;

        public static void FireServerInfoChanged()
        {
            ServerInfoChanged?.Invoke(null, EventArgs.Empty);
        }

        public static MachineSession MachineSession { get; set; }
        public static UserSession UserSession { get; set; }
        public static ILanguageController LanguageController
        {
            get
            {
                if (_languageController == null)
                {
                    _languageController = new LanguageController();
                }
                return _languageController;
            }
        }

        /// <summary>
        /// The user session takes precedence; the result is null when neither session exists.
        /// </summary>
        public static Session CurrentSession => UserSession ?? (Session)MachineSession;
        /// <summary>
        /// A UserId of 0 counts as no user logged in.
        /// </summary>
        public static bool IsUserLoggedIn => CurrentSession != null && CurrentSession.UserId != default;

        public static void FireSessionManager()
        {
            SessionChanged?.Invoke(null, EventArgs.Empty);
        }

        public static async Task<bool> IsConnectedAsync()
        {
            if (IsConnected)
            {
                return IsConnected;
            }

            // The first connect is made here only when the client is not set to connect after
            // start. With that setting on and no attempt running, the loop below is skipped and
            // false is returned without connecting.
            if (!IsConnecting
                && !UniversalSettings.ConnectToServerAfterStart)
            {
                log.Info("Client is connecting to the server for first time");
                await Connect();
                return IsConnected;
            }

            // Another Connect is in progress: the calling thread is blocked, polling every 100 ms,
            // until that attempt clears IsConnecting on success or failure.
            while (IsConnecting)
            {
                log.Info("The client is trying to connect to the server ...");
                Thread.Sleep(100);
            }

            return IsConnected;
        }

        /// <summary>
        /// Runs the whole connect sequence; every exit path clears IsConnecting, which releases
        /// waiters in IsConnectedAsync. showMessage only controls the popup shown when the user
        /// does not exist.
        /// </summary>
        public static async Task Connect(bool showMessage = false)
        {
            if (UniversalSettings.IsUnsecureCommunicationAllowed())
            {
                log.Info("Unsecure communication is allowed, disabling certificate validation.");
            }

            switch (UniversalSettings.ServerSource)
            {
                case ServerSource.StandAlone:
                    break;
                case ServerSource.CsvFile:
                case ServerSource.CentralServer:
                    // For networked sources, an existing connection is first torn down with a full
                    // reset, and the API caller is rebuilt so the calls below use the current
                    // server settings.
                    MessagingManager.Instance.SendServerSettingsRequest();

                    if (IsConnected)
                    {
                        IsReconnecting = true;
                        Disconnect(true);
                    }

                    ApiCallerAccessor.RefreshCaller();
                    break;
            }

            // After that teardown IsConnected is false for networked sources, so this early return
            // only applies to an already connected StandAlone client.
            if (IsConnected)
            {
                IsReconnecting = false;
                return;
            }

            IsConnecting = true;
            // Stopping the retry timer keeps it from starting a second Connect while this one
            // runs.
            reconnectionTimer.Stop();
            User user;
            try
            {
                ServerCompatibility = CheckServerCompatibility();
                // An incompatible server ends the attempt with no retry scheduled, unlike the
                // failures caught below.
                if (ServerCompatibility != ServerCompatibility.Compatible)
                {
                    IsReconnecting = IsConnecting = false;
                    return;
                }

                // The second argument is true only in machine-session mode.
                user = await ApiCallerAccessor.Caller.GetUser(UniversalSettings.GetEnvironmentUser(),
                    UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession);
                await UpdateQueuesAsync();

                // if user doesn't exist and SJM connected to SPS/SPLPM, check property UserCreationAllowed 
                // and  try to create user
                if (user == null
                    && ServerInfoModel.CurrentServerInfo.Lpm.UserCreationAllowed
                    && UniversalSettings.IsSpsLpmEnabled())
                {
                    user = await ApiCallerAccessor.Caller.CreateUser(UniversalSettings.GetEnvironmentUser());
                    if (user == null)
                    {
                        throw new SmartJobManagerException("User creation failed.");
                    }
                }

                // Outside machine-session mode the fetched user is replaced by a record holding
                // only the environment user name, so the null check below can only fail in
                // machine-session mode.
                if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
                {
                    user = new User()
                    {
                        Username = UniversalSettings.GetEnvironmentUser()
                    };
                }

                if (user == null)
                {
                    if (showMessage)
                    {
                        JobManager.ShowNotification(new PopupAction()
                        {
                            Type = Library.UdpCaller.PopupAction.ActionTypes.Error,
                            Title = string.Format(LanguageController.GetTranslation("LoginFailed")) ?? "",
                            Text = Environment.NewLine + string.Format(LanguageController.GetTranslation("UserDoesNotExist"), UniversalSettings.GetEnvironmentUser()) + "\n\r" + LanguageController.GetTranslation("ContactAdministrator")
                        });
                    }
                    throw new SmartJobManagerException("User doesn't exist");
                }
            }
            catch (Exception e)
            {
                // Any failure above lands here, including the thrown SmartJobManagerException or a
                // server version that cannot be parsed; a retry is scheduled only when
                // ConnectToServerAfterStart is set.
                log.Info($"Failed connecting to server {UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}");
                if (UniversalSettings.ConnectToServerAfterStart)
                {
                    log.Info("Reconnecting in 30 seconds", e, false);
                    reconnectionTimer.Start();
                    IsReconnecting = false;
                }
                IsConnecting = false;
                return;
            }

            // The handler is removed here and added again at the end, so a reconnect never
            // subscribes it twice.
            MachineSession?.Dispose();
            UdpClientHandler.PacketReceived -= UdpClientHandler_PacketReceived;
            MachineSession = new MachineSession(user);
            if (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.MachineSession)
            {
                // In machine-session mode with restricted accounting, the cache is refreshed
                // before the connection is reported.
                if (UniversalSettings.GetAccountingModeFromRegistry() == AccountingMode.Restricted ||
                    UniversalSettings.GetFbAccountingModeFromRegistry() == AccountingMode.Restricted)
                {
                    await CacheManager.Instance.UpdateAllAsync();
                }
            }
            else
            {
                if (UniversalSettings.IsEnabledDeletePendingJob)
                {
                    ResetIdleChecker();
                }
            }

            UdpClientHandler.PacketReceived += UdpClientHandler_PacketReceived;
            connectionCheckerTimer.Start();
            IsReconnecting = IsConnecting = false;
            // Set last, so ConnectionStateChanged fires only once the session, handler and checker
            // are in place.
            IsConnectedToServer = true;
            log.Info("Successfully connected to sever " + ApiCallerAccessor.Caller.BaseAddress);
        }

        /// <summary>
        /// With forceReset false, as the connection checker calls it, sessions, timers and the
        /// packet handler stay in place and only the server flag drops; that setter still clears
        /// jobs and logs the user out.
        /// </summary>
        public static void Disconnect(bool forceReset = true)
        {
            if (!IsConnected)
            {
                return;
            }

            if (MachineSession != null & forceReset)
            {
                MachineSession.Dispose();
                MachineSession = null;

                if (UserSession != null)
                {
                    UserSession.Dispose();
                    UserSession = null;
                }

                // Stopping the connection checker and removing the handler means no packet can
                // restart the countdown after a full reset.
                reconnectionTimer.Stop();
                connectionCheckerTimer.Stop();
                UdpClientHandler.PacketReceived -= UdpClientHandler_PacketReceived;

                JobManager.SetProcessingJobsFinished();
            }

            IsConnectedToServer = false;
        }

        /// <summary>
        /// Restarts the idle countdown, switches the culture to the user's language and subscribes
        /// to the session's end so UserSession_SessionEnded can tear it down.
        /// </summary>
        public static void CreateUserSession(User user, TimeSpan timeout)
        {
            ResetIdleChecker();
            UserSession = new UserSession(user, timeout);
            UserSession.SessionEnded += UserSession_SessionEnded;
            LanguageController.ChangeCulture(user.Lang);
            SessionChanged?.Invoke(null, EventArgs.Empty);
        }

        private static void UserSession_SessionEnded(object sender, EventArgs e)
        {
            // The handler is detached before Dispose and the property is cleared, so a later
            // session starts with a fresh subscription. The culture then returns to its default
            // and all jobs are deleted.
            UserSession.SessionEnded -= UserSession_SessionEnded;
            UserSession.Dispose();
            UserSession = null;
            LanguageController.ChangeCulture();
            SessionChanged?.Invoke(null, EventArgs.Empty);

            JobManager.ClearPrice();
            JobManager.DeleteAll();
        }

        public static void ResetConnectionChecker()
        {
            connectionCheckerTimer.Stop();
            connectionCheckerTimer.Start();
        }

        private static void ConnectionCheckerTimerElapsed(object sender, EventArgs e)
        {
            // A full minute without packets is treated as a lost connection: only the flag is
            // dropped, and the 30-second retry timer takes over.
            Disconnect(false);
            // Retries continue only while ConnectToServerAfterStart is set, because Connect stops
            // this timer before each attempt and restarts it only under that setting.
            reconnectionTimer.Start();
        }

        /// <summary>
        /// Error popups are suppressed for the length of an automatic attempt and restored in
        /// finally even if Connect throws.
        /// </summary>
        private static async void ReconnectionTimerElapsed(object sender, EventArgs e)
        {
            try
            {
                JobManager.StopShowingErrorPopups = true;
                await Connect();
            }
            finally
            {
                JobManager.StopShowingErrorPopups = false;
            }
        }

        private static void UdpClientHandler_PacketReceived(object sender, Packet e)
        {
            log.Info("Session Manager UdpClientHandler_PacketReceived event!");
            // Any packet counts as a sign of life and pushes the connection check back by a
            // minute.
            ResetConnectionChecker();
        }

        private static async void NetworkManagerOnIpAddressChanged(object sender, EventArgs e)
        {
            // Connect runs on every IP change while addresses are known, and Connect itself tears
            // down an existing connection first.
            if (NetworkManager.IpAddresses != null)
            {
                await Connect();
            }
        }

        public static async Task UpdateQueuesAsync()
        {
            List<Queue> result = await ApiCallerAccessor.Caller.GetQueues();
            if (result != null)
            {
                // ToDictionary throws on duplicate queue Ids; a null result keeps the previous
                // dictionary.
                Queues = result.ToDictionary(x => x.Id, x => x);
            }
        }

        private static async Task CheckServiceAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!_checkServiceCancellationTokenSource.IsCancellationRequested)
                {

                    try
                    {
                        // A ServiceController error is logged and leaves IsConnectedToService
                        // unchanged; the loop keeps going.
                        using (ServiceController sc = new ServiceController(ServiceName))
                        {
                            IsConnectedToService =
                                sc.Status == ServiceControllerStatus.Running;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Warn($"Checking service AllaTia error.{Environment.NewLine}{e.Message}");
                    }

                    // Cancellation surfaces here as TaskCanceledException, which is caught below
                    // to end the loop quietly.
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                log.Error("Unexpected error.", e);
            }
        }

        private static ServerCompatibility CheckServerCompatibility()
        {
            log.Info("Checking SJM and Sever version compatibility...");
            // The server info is refreshed first; Version.Parse throws if its version string is
            // malformed, and Connect handles that as a failed attempt.
            ServerInfoModel.CallUpdateServerInfo();
            var sjmVersion = Assembly.GetExecutingAssembly().GetName().Version;
            log.Info($"SJM version is {sjmVersion}");
            var serverVersion = Version.Parse(ServerInfoModel.CurrentServerInfo.Version);
            log.Info($"Server version is {serverVersion}");

            // For example, a client at 8.2 against a server at 8.2.2 is rejected, while 8.2.3
            // passes; clients of any other version are always reported compatible here.
            if (sjmVersion.Major == 8
                && sjmVersion.Minor == 2
                && serverVersion < new Version(8, 2, 3))
            {
                log.Error("For SJM version 8.2 minimum server version is 8.2.3");
                return ServerCompatibility.Version82LowerThanMinimum;
            }

            if (sjmVersion.Major == 9
                && sjmVersion.Minor == 0
                && serverVersion < new Version(11, 0))
            {
                log.Error("For SJM version 9.0 minimum server version is 11.0");
                return ServerCompatibility.Version90LowerThanMinimum;
            }

            log.Info("SJM and Sever version are compatible.");
            return ServerCompatibility.Compatible;
        }
    }
}
