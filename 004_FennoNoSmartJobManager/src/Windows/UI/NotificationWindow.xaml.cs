/*
 * Shows a pop-up for one print job in which the user picks a payment account and/or a project,
 * then prints or deletes the job. In normal mode the data comes from the current session and the
 * API, and the buttons run JobManager actions. In external mode the data comes from CacheManager,
 * and the outcome is reported through Result and IsClosed. The constructor may decide that no user
 * interaction is needed; it then sets IsClosed and Result and returns before InitializeComponent,
 * so such a window has no loaded content. Property setters raise change notifications for the
 * computed binding properties that depend on them, and the search setters trigger _searcher, whose
 * results replace Projects. Setting Showing to false runs the closing animation, whose callback
 * closes the window and sets IsClosed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using log4net;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.External;
using FennoNo.SmartJobManager.Windows.Properties;
using static FennoNo.SmartJobManager.Library.Constants;
using Timer = System.Timers.Timer;

namespace FennoNo.SmartJobManager.Windows.UI
{
    public partial class NotificationWindow : PropertyChangedWindow, IDisposable, INotificationWindow
    {
        #region Properties

        /// <summary>
        /// Set once in the constructor; the offline branch there uses the matching parameter to
        /// choose which registry accounting mode to read.
        /// </summary>
        public bool IsFailOverPrinting { get; }
        /// <summary>
        /// Selects external mode: data is read from CacheManager, the outcome is reported through
        /// Result instead of JobManager actions, and no session or job events are subscribed.
        /// </summary>
        public bool IsExternal { get; }
        /// <summary>
        /// Stays true in normal mode; in external mode it holds the result of the cache update, and
        /// it drives the offline subtitle and the offline decrease of account limits.
        /// </summary>
        public bool IsOnline { get; }
        /// <summary>
        /// Set when the constructor ends without UI, when the closing animation finishes, and after
        /// an automatic print in normal mode; the timeout handler checks it before deleting.
        /// </summary>
        public bool IsClosed { get; private set; }
        /// <summary>
        /// Outcome read by external callers; it keeps its default value until one of the
        /// constructor branches, Print or Delete sets it.
        /// </summary>
        public PrintResult Result { get; private set; }

        /// <summary>
        /// The list is replaced as a whole by the constructor and by search results; the check
        /// compares references, so a new list with the same items still raises a notification.
        /// </summary>
        public List<Project> Projects
        {
            get { return _projects; }
            set
            {
                if (value == _projects)
                {
                    return;
                }
                _projects = value;

                NotifyOfPropertyChange(() => Projects);
            }
        }

        /// <summary>
        /// Filled once in the constructor from the converted session or cache accounts; the
        /// need-selection and account-reference logic reads it.
        /// </summary>
        public List<AccountViewModel> Accounts
        {
            get { return _accounts; }
            set
            {
                if (value == _accounts)
                {
                    return;
                }
                _accounts = value;

                NotifyOfPropertyChange(() => Accounts);
            }
        }

        /// <summary>
        /// Also notifies IsPrintEnabled, because on the project step print availability depends on
        /// a project being chosen.
        /// </summary>
        public Project SelectedProject
        {
            get { return _selectedProject; }
            set
            {
                if (value == _selectedProject)
                {
                    return;
                }
                _selectedProject = value;

                NotifyOfPropertyChange(() => SelectedProject);
                NotifyOfPropertyChange(() => IsPrintEnabled);
            }
        }

        /// <summary>
        /// Also notifies every value computed from the selection: the print and forward buttons and
        /// the details text.
        /// </summary>
        public AccountViewModel SelectedAccount
        {
            get { return _selectedAccount; }
            set
            {
                if (value == _selectedAccount)
                {
                    return;
                }
                _selectedAccount = value;

                NotifyOfPropertyChange(() => SelectedAccount);
                NotifyOfPropertyChange(() => IsPrintEnabled);
                NotifyOfPropertyChange(() => IsForwardEnabled);
                NotifyOfPropertyChange(() => SelectedAccountDetails);
            }
        }

        /// <summary>
        /// Setting it to true only notifies; setting it to false starts the closing animation, and
        /// Dispatcher.Invoke runs that on the window's thread whichever thread sets the property.
        /// </summary>
        public bool Showing
        {
            get { return _showing; }
            set
            {
                if (value == _showing)
                {
                    return;
                }
                _showing = value;

                NotifyOfPropertyChange(() => Showing);

                if (!value)
                {
                    Dispatcher.Invoke(AnimateClosing);
                }
            }
        }

        /// <summary>
        /// Mirrors the flag into IsLoadingVisible for the bindings.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (value == _isLoading)
                {
                    return;
                }
                _isLoading = value;

                NotifyOfPropertyChange(() => IsLoading);
                NotifyOfPropertyChange(() => IsLoadingVisible);
            }
        }

        /// <summary>
        /// Decides whether Print and Delete use the single-job actions or the PrintAll and
        /// DeleteAll actions.
        /// </summary>
        public bool ApplyToAll
        {
            get { return _applyToAll; }
            set
            {
                if (value == _applyToAll)
                {
                    return;
                }
                _applyToAll = value;

                NotifyOfPropertyChange(() => ApplyToAll);
            }
        }

        /// <summary>
        /// The text is stored in the session so the next window can restore it in its constructor;
        /// ExecuteSearch does nothing while _searcher is still null, which is the case during the
        /// constructor.
        /// </summary>
        public string ProjectSearch
        {
            get { return _projectSearch; }
            set
            {
                if (value == _projectSearch)
                {
                    return;
                }
                _projectSearch = value;

                NotifyOfPropertyChange(() => ProjectSearch);

                if (SessionManager.CurrentSession != null)
                {
                    SessionManager.CurrentSession.ProjectSearch = ProjectSearch;
                }

                ExecuteSearch();
            }
        }

        /// <summary>
        /// Saves the per-user search settings file before notifying and searching;
        /// LoadProjectSearchSettings writes the backing field directly, so restoring from that file
        /// does not pass through here.
        /// </summary>
        public SearchMode SelectedSearchMode
        {
            get { return _selectedSearchMode; }
            set
            {
                if (value == _selectedSearchMode)
                {
                    return;
                }
                _selectedSearchMode = value;

                SaveProjectSearchSettings();

                NotifyOfPropertyChange(() => SelectedSearchMode);

                if (SessionManager.CurrentSession != null)
                {
                    SessionManager.CurrentSession.SearchMode = SelectedSearchMode;
                }

                ExecuteSearch();
            }
        }

        /// <summary>
        /// Follows the same order as SelectedSearchMode: save the file, notify, copy the value into
        /// the session, then search.
        /// </summary>
        public SearchProperty SelectedSearchProperty
        {
            get { return _selectedSearchProperty; }
            set
            {
                if (value == _selectedSearchProperty)
                {
                    return;
                }
                _selectedSearchProperty = value;

                SaveProjectSearchSettings();

                NotifyOfPropertyChange(() => SelectedSearchProperty);

                if (SessionManager.CurrentSession != null)
                {
                    SessionManager.CurrentSession.SearchProperty = SelectedSearchProperty;
                }

                ExecuteSearch();
            }
        }

        /// <summary>
        /// OptionsSign follows this flag, but the arrow rotation is set separately by
        /// ShowOptions_OnClick and the constructor.
        /// </summary>
        public bool AreOptionsVisible
        {
            get { return _areOptionsVisible; }
            set
            {
                if (value == _areOptionsVisible)
                {
                    return;
                }
                _areOptionsVisible = value;

                NotifyOfPropertyChange(() => AreOptionsVisible);
                NotifyOfPropertyChange(() => OptionsSign);

                if (SessionManager.CurrentSession != null)
                {
                    SessionManager.CurrentSession.AreOptionsVisible = AreOptionsVisible;
                }
            }
        }

        /// <summary>
        /// Switches between the account step (true) and the project step (false); every button
        /// visibility, the warning and the subtitle depend on it, so all of them are notified.
        /// </summary>
        public bool IsAccountSelectionScreenActive
        {
            get { return _isAccountSelectionScreenActive; }
            set
            {
                if (value == _isAccountSelectionScreenActive)
                {
                    return;
                }
                _isAccountSelectionScreenActive = value;

                NotifyOfPropertyChange(() => IsAccountSelectionScreenActive);
                NotifyOfPropertyChange(() => IsPrintEnabled);
                NotifyOfPropertyChange(() => IsPrintVisible);
                NotifyOfPropertyChange(() => IsForwardVisible);
                NotifyOfPropertyChange(() => IsBackVisible);
                NotifyOfPropertyChange(() => IsProjectsWarningVisible);
                NotifyOfPropertyChange(() => BannerSubtitleText);
            }
        }

        /// <summary>
        /// Reads a flag shared by all notification windows; the MouseEnter and MouseLeave handlers
        /// set it, and OnNotificationMouseOverChange refreshes the binding.
        /// </summary>
        public bool IsMouseOverNotification => WindowTools.MouseOverNotifications;

        /// <summary>
        /// An external window handles a single job, so it shows a count of 1 instead of the
        /// JobManager count.
        /// </summary>
        public string JobCountText => string.Format(Properties.Resources.Jobs, IsExternal ? 1 : JobManager.JobCount);

        public string ShowedJobName => _job.Name;

        /// <summary>
        /// Builds the pages, copies and colour texts, then appends the paper format (left out when
        /// it equals the translated unknown-paper text), the duplex text and the price. Example: 3
        /// pages, 2 copies, ColorCount 0, Duplex true, ShowPrice false and a known format F give
        /// "Pages 3, Copies 2, BlackAndWhite, F, Duplex" in the resource texts.
        /// </summary>
        public string ShowedJobDetails =>
            $"{Properties.Resources.Pages} {_job.PageCount}, {Properties.Resources.Copies} {_job.Copies}, {(_job.ColorCount > 0 ? Properties.Resources.Color : Properties.Resources.BlackAndWhite)}{(_job.PaperFormat == SessionManager.LanguageController.GetTranslation("UnknownPaperTypeText") ? string.Empty : $", {_job.PaperFormat}")}{(_job.Duplex.GetValueOrDefault() ? $", {Properties.Resources.Duplex}" : string.Empty)}{(_job.ShowPrice ? $", {_job.Price}" : string.Empty)}";

        /// <summary>
        /// Same pattern for the combined job info, but without copies and with total pages; the
        /// paper format is also left out when Paper is -1.
        /// </summary>
        public string MultipleJobsDetails =>
            $"{Properties.Resources.TotalPages} {MultipleJobs.PageCount}, {(MultipleJobs.ColorCount > 0 ? Properties.Resources.Color : Properties.Resources.BlackAndWhite)}{((MultipleJobs.Paper == -1 || MultipleJobs.PaperFormat == SessionManager.LanguageController.GetTranslation("UnknownPaperTypeText")) ? string.Empty : $", {MultipleJobs.PaperFormat}")}{(MultipleJobs.Duplex.GetValueOrDefault() ? $", {Properties.Resources.Duplex}" : string.Empty)}{(MultipleJobs.ShowPrice ? $", {MultipleJobs.Price}" : string.Empty)}";

        /// <summary>
        /// Empty when no account is chosen, so the bound text disappears.
        /// </summary>
        public string SelectedAccountDetails
        {
            get
            {
                if (SelectedAccount != null)
                {
                    return $"{Properties.Resources.Account} {SelectedAccount.Name} {SelectedAccount.Balance}";
                }

                return string.Empty;
            }
        }

        #endregion

        #region Binding props

        public string WindowTitle => $"{Branding.ToString()} Jobs";
        /// <summary>
        /// Built from Branding, so each branding value needs an AppIcon.ico in its own folder under
        /// UI/Images/AppIcons.
        /// </summary>
        public string WindowIcon => $"/SmartJobManager;component/UI/Images/AppIcons/{Branding}/AppIcon.ico";
        public Visibility IsLoadingVisible => IsLoading ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Shown only in normal mode with more than one queued job; JobManager_JobsListChanged
        /// refreshes it.
        /// </summary>
        public bool IsApplyToAllVisible => !IsExternal && JobManager.JobCount > 1;
        /// <summary>
        /// Pushes the border down by the window's full current height.
        /// </summary>
        public Thickness BorderMargin => new Thickness(0, ActualHeight, 0, 0);
        /// <summary>
        /// Hidden until the window is loaded; ContentRendered re-notifies it.
        /// </summary>
        public Visibility BorderVisible => IsLoaded ? Visibility.Visible : Visibility.Hidden;
        public string OptionsSign => AreOptionsVisible ? "▼" : "►";

        /// <summary>
        /// Combined info over all queued jobs taken from JobManager; JobsListChanged re-notifies it
        /// together with its details text.
        /// </summary>
        public Job MultipleJobs => JobManager.MultipleJobsInfo;

        /// <summary>
        /// Checks in order: the empty-projects warning blocks printing; if nothing has to be
        /// chosen, printing is allowed; otherwise the current step's selection decides. Example:
        /// both selections needed, account step active, account chosen: this returns true, but
        /// IsPrintVisible is false there because Forward replaces Print.
        /// </summary>
        public bool IsPrintEnabled
        {
            get
            {
                if (IsProjectsWarningVisible)
                {
                    return false;
                }

                if (!NeedAccountOrProjectSelection)
                {
                    return true;
                }

                if (IsAccountSelectionScreenActive)
                {
                    return SelectedAccount != null;
                }

                return SelectedProject != null;
            }
        }

        public bool IsForwardEnabled => SelectedAccount != null;

        /// <summary>
        /// Normal mode reads the server info of the session manager (false when it is null);
        /// external mode reads the cached flag.
        /// </summary>
        public bool AreProjectsEnabled
        {
            get
            {
                if (!IsExternal)
                {
                    return SessionManager.CurrentServerInfo != null && SessionManager.CurrentServerInfo.Projects.Enabled;
                }

                return CacheManager.Instance.AreProjectsEnabled;
            }
        }

        /// <summary>
        /// Print is hidden only on the account step when a project step follows, that is when the
        /// Forward button is visible.
        /// </summary>
        public bool IsPrintVisible => !IsAccountSelectionScreenActive || !IsForwardVisible;
        public bool IsForwardVisible => NeedAccountAndProjectSelection && IsAccountSelectionScreenActive;
        public bool IsBackVisible => NeedAccountAndProjectSelection && !IsAccountSelectionScreenActive;

        /// <summary>
        /// True on the project step when projects are enabled and the loaded list is empty;
        /// IsPrintEnabled then returns false.
        /// </summary>
        public bool IsProjectsWarningVisible =>
            !IsAccountSelectionScreenActive && AreProjectsEnabled && Projects != null && Projects.Count == 0;

        /// <summary>
        /// In normal mode the job queue's client interaction settings must allow account choice; a
        /// job that already carries a payment account never needs one. Example: one account with
        /// its limit reached gives true so the user sees it; one usable account gives false, and
        /// the constructor selects it.
        /// </summary>
        public bool NeedAccountSelection =>
            (IsExternal || SessionManager.Queues[_job.QueueId].Client.Interaction.PaymentAccount) && _job.PaymentAccount == null && Accounts != null &&
            ((Accounts.Count == 1 && Accounts[0].IsLimitReached) || Accounts.Count > 1);

        /// <summary>
        /// Zero projects count as needing selection so the warning step is shown; exactly one
        /// project does not, because the constructor selects it.
        /// </summary>
        public bool NeedProjectSelection =>
            (IsExternal || SessionManager.Queues[_job.QueueId].Client.Interaction.Project) && AreProjectsEnabled && Projects != null &&
            (Projects.Count == 0 || Projects.Count > 1);

        public bool NeedAccountOrProjectSelection => NeedAccountSelection || NeedProjectSelection;
        public bool NeedAccountAndProjectSelection => NeedAccountSelection && NeedProjectSelection;

        /// <summary>
        /// Example: offline on the account step gives the SelectAccount text, two spaces, then the
        /// Offline text; with nothing to choose only the offline part (or an empty string) remains.
        /// </summary>
        public string BannerSubtitleText
        {
            get
            {
                string subtitle = IsOnline ? string.Empty : Properties.Resources.Offline;
                if (!NeedAccountOrProjectSelection)
                {
                    return subtitle;
                }

                return $"{(IsAccountSelectionScreenActive ? Properties.Resources.SelectAccount : Properties.Resources.SelectProject)}  {subtitle}";
            }
        }

        #endregion

        private readonly ILog _log = LogManager.GetLogger(typeof(NotificationWindow));
        /// <summary>
        /// Created only after InitializeComponent, so it is null while the constructor assigns
        /// search properties and in windows that end in the constructor.
        /// </summary>
        private readonly ObjectListApiSearcher<Project> _searcher;
        /// <summary>
        /// Created only for external windows that reach the end of the constructor.
        /// </summary>
        private readonly Timer _timeoutTimer;
        private bool _showing;
        private bool _isLoading;
        private bool _applyToAll;
        private List<Project> _projects;
        private List<AccountViewModel> _accounts;
        private Project _selectedProject;
        private AccountViewModel _selectedAccount;
        private string _projectSearch;
        private SearchMode _selectedSearchMode;
        private SearchProperty _selectedSearchProperty;
        private bool _areOptionsVisible;
        private bool _isAccountSelectionScreenActive;
        /// <summary>
        /// Assigned partway through the constructor and swapped by JobManager_CurrentJobUpdated;
        /// the need-selection properties read it, so they can only be evaluated after that
        /// assignment.
        /// </summary>
        private Job _job;

        /// <summary>
        /// The default inactivityTimeout is a zero TimeSpan; the checks run in order, and each
        /// early return leaves IsClosed true with a Result and skips InitializeComponent.
        /// </summary>
        public NotificationWindow(Job job, bool isExternal = false, TimeSpan inactivityTimeout = new TimeSpan(), bool isFailoverPrinting = false)
        {
            IsExternal = isExternal;
            IsFailOverPrinting = isFailoverPrinting;
            IsOnline = true;

            // Every window subscribes here; the Unloaded handler removes it.
            WindowTools.OnNotificationMouseOverChange += NotificationWindow_OnNotificationMouseOverChange;

            // Normal mode requires a current session here, because its SessionEnded event is
            // subscribed without a null check.
            if (!IsExternal)
            {
                SessionManager.SessionChanged += SessionManager_SessionChanged;
                SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;
                SessionManager.CurrentSession.SessionEnded += CloseNotificationWindow;
            }

            //If the window is in external mode, external cache is initialised
            if (IsExternal)
            {
                // Blocks the constructing thread until the async external cache update finishes;
                // its boolean result becomes the online state.
                IsOnline = Task.Run(async () => await CacheManager.Instance.UpdateInExternalModeAsync()).Result;

                if (!IsOnline)
                {
                    // Failover printing reads its own registry accounting mode.
                    AccountingMode accountingMode = isFailoverPrinting ? UniversalSettings.GetFbAccountingModeFromRegistry() : UniversalSettings.GetAccountingModeFromRegistry();
                    // Offline decision order: outside machine-session authentication, anything but
                    // Always gives OfflinePrinting; Always prints without interaction; OnlyOnline
                    // gives OfflinePrinting; any other mode continues with the cached data.
                    if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession &&
                        accountingMode != AccountingMode.Always)
                    {
                        _log.Info($"Offline mode is not supported for authentication mode {UniversalSettings.AuthenticationType}.");
                        IsClosed = true;
                        Result = PrintResult.OfflinePrinting;
                        return;
                    }

                    if (accountingMode == AccountingMode.Always)
                    {
                        _log.Info($"The job is printed without user interaction in offline mode and accounting mode {accountingMode}.");
                        IsClosed = true;
                        Result = PrintResult.Printed;
                        return;
                    }

                    if (accountingMode == AccountingMode.OnlyOnline)
                    {
                        _log.Info($"Offline mode is not supported for accounting mode {accountingMode}.");
                        IsClosed = true;
                        Result = PrintResult.OfflinePrinting;
                        return;
                    }
                }

                //If the user policies are null there war an error fetching the policies and nothing can be printed since the policies are unknown
                if (CacheManager.Instance.User.Policies == null)
                {
                    _log.Info("Don't have information about user policies.");
                    IsClosed = true;
                    Result = PrintResult.NoInformation;
                    return;
                }

                //If the user policies state that black and white printing is enforced and there are color pages in the job
                //The job cannot be printed and the window must be closed
                if (CacheManager.Instance.User.Policies.ForceBW && job.ColorCount > 0)
                {
                    _log.Info("User policy is force black and white, but there are some color pages.");
                    Result = PrintResult.Color;
                    IsClosed = true;
                    return;
                }

                //Similarly if user policies state that the job will be printed in duplex, but it is printed in simplex
                //The job cannot be printed and the window must be closed
                if (CacheManager.Instance.User.Policies.ForceDuplex && (!job.Duplex.HasValue || !job.Duplex.Value))
                {
                    _log.Info("User policy is force duplex, but the job is in simplex mode.");
                    Result = PrintResult.Simplex;
                    IsClosed = true;
                    return;
                }

                //If projects are disabled on the server and neither credit nor quota are enabled
                //The job is sent to print
                if (ServerInfoModel.CurrentServerInfo != null && !ServerInfoModel.CurrentServerInfo.Projects.Enabled && !CacheManager.Instance.User.HasCreditEnabled && !CacheManager.Instance.User.HasQuotaEnabled)
                {
                    // The shortcut applies only when server info is known; with null server info
                    // the constructor continues to the account checks.
                    _log.Info("Projects and credit and quota are disabled, the job is printed without user interaction.");
                    IsClosed = true;
                    Result = PrintResult.Printed;
                    return;
                }
            }

            //If projects are enabled, the list of projects is fetched
            if (AreProjectsEnabled)
            {
                if (IsExternal)
                {
                    // Copies the cached projects into a new list owned by this window.
                    Projects = new List<Project>(CacheManager.Instance.Projects);
                }
                else
                {
                    // This assignment runs ExecuteSearch, but _searcher is still null, so no
                    // search is started yet.
                    ProjectSearch = SessionManager.CurrentSession.ProjectSearch;
                    // A successful load sets the backing fields directly; on failure (for example
                    // no file yet) the session values are assigned through the setters, which also
                    // write them to the file.
                    if (!LoadProjectSearchSettings())
                    {
                        SelectedSearchMode = SessionManager.CurrentSession.SearchMode;
                        SelectedSearchProperty = SessionManager.CurrentSession.SearchProperty;
                    }

                    AreOptionsVisible = SessionManager.CurrentSession.AreOptionsVisible;

                    // Blocks the constructor until the API call returns and Projects is assigned
                    // inside the pool task.
                    Task.Run(async () => { Projects = await ApiCallerAccessor.Caller.GetProjects(100); }).GetAwaiter().GetResult();
                }
            }

            // The external checks above used the job parameter, because the field is only set
            // here.
            _job = job;

            if (!IsExternal)
            {
                // Only normal mode follows job completion, job reset and current-job changes; each
                // of these can close or refresh the window.
                _job.JobCompleted += CloseNotificationWindow;
                _job.JobReseted += ShowedJob_JobReseted;
                JobManager.CurrentJobUpdated += JobManager_CurrentJobUpdated;
            }

            AccountConvertor convertor = new AccountConvertor();

            // aktuell nutzbare Konten zu string umwandeln
            if (IsExternal)
            {
                // Without cached accounts or a price list the job cannot be priced or charged, so
                // the window ends with NoInformation.
                if (CacheManager.Instance.User.Accounts == null || CacheManager.Instance.PriceList == null)
                {
                    _log.Info("Don't have information about accounts or pricelist.");
                    IsClosed = true;
                    Result = PrintResult.NoInformation;
                    return;
                }

                // The job price is updated before the accounts are converted with that job.
                PriceCalculator.UpdateJobPrice(job, CacheManager.Instance.PriceList);

                Accounts = CacheManager.Instance.User.Accounts.Select(account => convertor.ConvertAccount(account, job)).ToList();

                // Ends the window only when every account has reached its limit; the Result
                // depends on the types: all "credit" gives Credit, none "credit" gives Quota, and
                // a mix gives CreditAndQuota. An empty list skips this check.
                if (Accounts.Any())
                {
                    if (Accounts.All(account => account.IsLimitReached))
                    {
                        if (Accounts.All(account => account.Type == "credit"))
                        {
                            _log.Info("All accounts types are credit and reached their limits.");
                            Result = PrintResult.Credit;
                        }
                        else if (Accounts.All(account => account.Type != "credit"))
                        {
                            _log.Info("All accounts types are quota and reached their limits.");
                            Result = PrintResult.Quota;
                        }
                        else
                        {
                            _log.Info("All credit and quota accounts reached their limits.");
                            Result = PrintResult.CreditAndQuota;
                        }

                        IsClosed = true;
                        return;
                    }
                }
            }
            else
            {
                // Normal mode converts the session user's accounts without a job.
                Accounts = SessionManager.CurrentSession.User.Accounts.Select(account => convertor.ConvertAccount(account)).ToList();

                // Blocks until the cache is refreshed with the fetched project list, which stays
                // null when projects are disabled.
                Task.Run(async () => await CacheManager.Instance.UpdateInNormalModeAsync(Projects)).Wait();
            }

            // je nach situation anzeigen
            IsAccountSelectionScreenActive = NeedAccountSelection;

            // Wenn nur ein auswählbares Konto vorhanden ist, dieses auswählen
            if (Accounts.Count == 1 && !Accounts[0].IsLimitReached)
            {
                // A single usable account is selected so IsPrintEnabled and GetAccountReference
                // work without user input.
                SelectedAccount = Accounts.Single();
            }

            // Wenn nur ein sichtbares Projekt vorhanden ist, dieses auswählen
            if (AreProjectsEnabled && Projects.Count == 1)
            {
                // A single project is selected for the same reason; NeedProjectSelection is false
                // in that case.
                SelectedProject = Projects.Single();
            }

            //If there is nothing for the user to select and the window is in external mode, the job is just closed without user interaction
            if (!NeedAccountOrProjectSelection && IsExternal)
            {
                // Offline with a selected account, the cached limits are reduced so later offline
                // jobs see the lower balance.
                _log.Info("No need to select account or project, the job is printed without user interaction.");
                if (!IsOnline && SelectedAccount != null)
                {
                    CacheManager.Instance.DecreaseAccountLimitsOffline(_job, SelectedAccount.Reference);
                }

                IsClosed = true;
                Result = PrintResult.Printed;
                return;
            }

            // Reached only when the window will actually be shown, after all early returns.
            InitializeComponent();

            // The factory supplies the API project search function; its results arrive through
            // SearchResultsRetrieved.
            _searcher = new ObjectListApiSearcher<Project>(() => new ObjectListApiSearcher<Project>.SearchFunction<Project>(ApiCallerAccessor.Caller.GetProjects));
            _searcher.SearchResultsRetrieved += Searcher_SearchResultsRetrieved;

            if (AreProjectsEnabled)
            {
                // Puts the caret after any restored search text.
                txtSearchProject.CaretIndex = int.MaxValue;
                // Same rotation rule as ShowOptions_OnClick: 0 degrees when the options are open,
                // -90 when they are closed.
                Arrow.LayoutTransform = new RotateTransform((AreOptionsVisible ? 0 : -90), 0.5, 0.5);
            }

            WindowTools.AlignToBottomRight(this);

            if (IsExternal)
            {
                // System.Timers.Timer raises Elapsed on a pool thread and repeats by default, so
                // the handler marshals to the dispatcher and checks IsClosed.
                _timeoutTimer = new Timer(inactivityTimeout.TotalMilliseconds);
                _timeoutTimer.Elapsed += TimeoutTimerOnElapsed;
                _timeoutTimer.Start();
                _log.Info($"Inactivity timer started with interval {inactivityTimeout}");
            }
        }

        private void SessionManager_SessionChanged(object sender, EventArgs e)
        {
            // The job count text reads the current JobManager count, which can differ after a
            // session change.
            NotifyOfPropertyChange(() => JobCountText);
        }

        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            // A lost connection (false) closes the window through the Showing setter.
            if (!e)
            {
                Showing = false;
            }
        }

        /// <summary>
        /// Shared handler for session end, job completion and the external print and delete paths;
        /// IsLoading is set before Showing so the loading indicator is visible during the closing
        /// animation.
        /// </summary>
        private void CloseNotificationWindow(object sender, EventArgs e)
        {
            if (IsExternal)
            {
                // Stops further inactivity ticks once the external window is closing.
                _timeoutTimer.Close();
            }

            IsLoading = true;
            Showing = false;
        }

        private void Searcher_SearchResultsRetrieved(object sender, List<Project> e)
        {
            // Null results are ignored, so the previous list stays on screen.
            if (e != null)
            {
                Projects = e;
            }
        }

        private void ShowedJob_JobReseted(object sender, EventArgs e)
        {
            // A reset job clears the loading state so the user can act on it again.
            IsLoading = false;
        }

        private void JobManager_CurrentJobUpdated(object sender, Job e)
        {
            // Moves both job subscriptions from the old job to the new one, so only the job
            // currently shown can close or reset the window.
            _job.JobCompleted -= CloseNotificationWindow;
            _job.JobReseted -= ShowedJob_JobReseted;
            _job = e;
            _job.JobCompleted += CloseNotificationWindow;
            _job.JobReseted += ShowedJob_JobReseted;

            NotifyOfPropertyChange(() => _job);
            NotifyOfPropertyChange(() => ShowedJobDetails);
            NotifyOfPropertyChange(() => ShowedJobName);
        }

        private void JobManager_JobsListChanged(object sender, EventArgs e)
        {
            // Refreshes everything computed from the job list: the apply-to-all visibility, the
            // count text and the combined details.
            NotifyOfPropertyChange(() => IsApplyToAllVisible);
            NotifyOfPropertyChange(() => JobCountText);
            NotifyOfPropertyChange(() => MultipleJobs);
            NotifyOfPropertyChange(() => MultipleJobsDetails);
        }

        private void NotificationWindow_OnNotificationMouseOverChange(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => IsMouseOverNotification);
        }

        //Every change of rendered content will move the window to the correct position, keeping it in sight
        //For external window, visibility is changed here to avoid both the window being empty and rendered outside the screen
        //For other windows the visibility is automatically managed in QuestionAnswerUserControl_OnQuestionDisplayRequested
        private async void NotificationWindowElement_ContentRendered(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => BorderVisible);

            //No selection is required, so the window is not in view, but the job is automatically printed
            if (!NeedAccountOrProjectSelection && !IsExternal)
            {
                // Nothing has to be chosen in normal mode, so the window stays collapsed and
                // prints with noUserInteraction;
                // QuestionAnswerUserControl_OnQuestionDisplayRequested can make it visible again.
                Visibility = Visibility.Collapsed;
                await PrintAsync(true);
            }
            else
            {
                // Shows the window, which is the point where it becomes visible in external mode.
                Showing = true;
            }
        }

        private void NotificationWindowElement_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs only for windows that are actually loaded; windows that end in the constructor
            // never subscribe.
            JobManager.JobsListChanged += JobManager_JobsListChanged;
        }

        private void NotificationWindowElement_Unloaded(object sender, RoutedEventArgs e)
        {
            WindowTools.OnNotificationMouseOverChange -= NotificationWindow_OnNotificationMouseOverChange;
            // Loaded subscribes every window, external ones too.
            JobManager.JobsListChanged -= JobManager_JobsListChanged;

            if (!IsExternal)
            {
                SessionManager.SessionChanged -= SessionManager_SessionChanged;
                SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;

                // The session may already have ended and been cleared, so the unsubscription is
                // guarded.
                if (SessionManager.CurrentSession != null)
                {
                    SessionManager.CurrentSession.SessionEnded -= CloseNotificationWindow;
                }

                JobManager.CurrentJobUpdated -= JobManager_CurrentJobUpdated;
                _job.JobCompleted -= CloseNotificationWindow;
                _job.JobReseted -= ShowedJob_JobReseted;
                JobManager.JobsListChanged -= JobManager_JobsListChanged;
            }
        }

        private void NotificationWindowElement_MouseEnter(object sender, MouseEventArgs e)
        {
            // The flag is shared through WindowTools, so entering any notification window marks
            // the whole set as hovered.
            WindowTools.MouseOverNotifications = true;
        }

        private void NotificationWindowElement_MouseLeave(object sender, MouseEventArgs e)
        {
            WindowTools.MouseOverNotifications = false;
        }

        private void Banner_MinimizeButtonClicked(object sender, EventArgs e)
        {
            // Slides the border down by a top offset; a larger offset is used when a selection is
            // needed.
            Thickness thickness = new Thickness(0, 325, 0, 0);

            if (NeedAccountOrProjectSelection)
            {
                thickness = new Thickness(0, 612, 0, 0);
            }

            PowerEase easing = new PowerEase
            {
                EasingMode = EasingMode.EaseIn
            };

            WindowTools.AnimateMargin(WindowBorder, thickness, easing);
        }

        private void Banner_MaximizeButtonClicked(object sender, EventArgs e)
        {
            // A zero margin returns the border to its full position.
            Thickness thickness = new Thickness(0);

            PowerEase easing = new PowerEase
            {
                EasingMode = EasingMode.EaseOut
            };

            WindowTools.AnimateMargin(WindowBorder, thickness, easing);
        }

        //Used for avoiding the windows from being visible while not containing anything
        private void QuestionAnswerUserControl_OnQuestionDisplayRequested(object sender, EventArgs e)
        {
            // Only a collapsed, auto-printing normal-mode window is revealed here, so a question
            // from the print flow becomes visible; external windows are shown in ContentRendered.
            Dispatcher.Invoke(() =>
            {
                if (!NeedAccountOrProjectSelection && !IsExternal && Visibility != Visibility.Visible)
                {
                    Visibility = Visibility.Visible;
                    Showing = true;
                }
            });
        }

        #region Project specifics

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            ToggleButtonChange(sender as FrameworkElement, true);
        }

        private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            ToggleButtonChange(sender as FrameworkElement, false);
        }

        private void ToggleButtonChange(FrameworkElement sender, bool value)
        {
            // The toggle's Tag must hold the project id as a boxed int for this cast to succeed.
            int projectId = (int) sender.Tag;
            // The update task is not awaited, so the handler returns at once and the call's result
            // is not read.
            Task.Run(async () => { return await ApiCallerAccessor.Caller.UpdateProject(projectId, value); });
        }

        #endregion

        #region Print specifics methods

        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            await PrintAsync();
        }

        /// <summary>
        /// External mode only records Printed (after the offline limit decrease) and closes; normal
        /// mode runs the JobManager action, and an automatic print then marks the window as closed.
        /// </summary>
        private async Task PrintAsync(bool noUserInteraction = false)
        {
            if (IsExternal)
            {
                if (!IsOnline && SelectedAccount != null)
                {
                    CacheManager.Instance.DecreaseAccountLimitsOffline(_job, SelectedAccount.Reference);
                }

                Result = PrintResult.Printed;
                CloseNotificationWindow(this, null);

                return;
            }

            // Chooses between the single-job and all-jobs action based on ApplyToAll.
            await ExecuteAction(ApplyToAll ? Library.Notification.JobManager.JobActions.PrintAll : Library.Notification.JobManager.JobActions.Print, noUserInteraction);

            // Marks automatic prints as closed, because their hidden window is not closed through
            // the animation.
            if (!NeedAccountOrProjectSelection && !IsExternal)
            {
                IsClosed = true;
            }
        }

        #endregion

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (IsExternal)
            {
                // External deletion only reports Deleted to the caller and closes.
                Result = PrintResult.Deleted;
                CloseNotificationWindow(this, null);
                return;
            }

            await ExecuteAction(ApplyToAll ? Library.Notification.JobManager.JobActions.DeleteAll : Library.Notification.JobManager.JobActions.Delete);
        }

        /// <summary>
        /// Runs the action on a pool thread while the UI is in the loading state; exceptions from
        /// the actions, including those thrown by GetProjectId and GetAccountReference, are logged
        /// here, and the finally block restores the UI.
        /// </summary>
        private async Task ExecuteAction(Library.Notification.JobManager.JobActions action, bool noUserInteraction = false)
        {
            SetLoading(true);
            try
            {
                await Task.Run(async () =>
                {
                    switch (action)
                    {
                        case Library.Notification.JobManager.JobActions.Print:
                            // For a single print the idle checker is reset before printing; the
                            // other actions reset it after they finish.
                            SessionManager.ResetIdleChecker();
                            if (noUserInteraction)
                            {
                                // The id is captured first so both log lines name the same job
                                // even if _job is swapped meanwhile.
                                int jobId = _job.Id;
                                try
                                {
                                    _log.Debug($"Printing job id {jobId}...");
                                    // An automatic print handles its own failures and logs them at
                                    // debug level, so the outer error log is not reached.
                                    await JobManager.Print(_job, SessionManager.CurrentSession.User.Username, GetProjectId(), GetAccountReference(), true);
                                    _log.Debug($"Printed job id {jobId}.");
                                }
                                catch (Exception ex)
                                {
                                    _log.Debug($"Not printed job id {jobId}. {ex.Message}");
                                }
                            }
                            else
                            {
                                await JobManager.Print(_job, SessionManager.CurrentSession.User.Username, GetProjectId(), GetAccountReference(), false);
                            }

                            break;
                        case Library.Notification.JobManager.JobActions.PrintAll:
                            await JobManager.PrintAll(_job, SessionManager.CurrentSession.User.Username, GetProjectId(), GetAccountReference());
                            SessionManager.ResetIdleChecker();
                            break;
                        case Library.Notification.JobManager.JobActions.Delete:
                            // Delete and DeleteAll are synchronous calls inside the pool task.
                            JobManager.Delete(_job);
                            SessionManager.ResetIdleChecker();
                            break;
                        case Library.Notification.JobManager.JobActions.DeleteAll:
                            JobManager.DeleteAll(_job);
                            SessionManager.ResetIdleChecker();
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                _log.Error($"An unexpected error occurred in action {action}", ex);
            }
            finally
            {
                SetLoading(false);
            }
        }

        private void SetLoading(bool isLoading)
        {
            // Besides the flag, the banner's logout, maximize and minimize buttons stop taking
            // mouse input, so they cannot be used while an action is running.
            IsLoading = isLoading;
            Banner.LogoutButton.IsHitTestVisible = !isLoading;
            Banner.MaximizeButton.IsHitTestVisible = !isLoading;
            Banner.MinimizeButton.IsHitTestVisible = !isLoading;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Back and Forward only switch steps; the selections made on either step are kept.
            IsAccountSelectionScreenActive = true;
        }

        private void Forward_Click(object sender, RoutedEventArgs e)
        {
            IsAccountSelectionScreenActive = false;
        }

        private void ApplyToAllJobs_Click(object sender, MouseButtonEventArgs e)
        {
            ApplyToAll = !ApplyToAll;
        }

        private void ShowOptions_OnClick(object sender, RoutedEventArgs e)
        {
            AreOptionsVisible = !AreOptionsVisible;
            // The arrow rotation is updated together with the flag.
            Arrow.LayoutTransform = new RotateTransform((AreOptionsVisible ? 0 : -90), 0.5, 0.5);
        }

        private void TimeoutTimerOnElapsed(object sender, EventArgs e)
        {
            // Elapsed runs on a pool thread, so the check and the deletion run on the window's
            // dispatcher.
            Dispatcher.Invoke(() =>
            {
                if (!IsClosed)
                {
                    _log.Info("External print request timed out and will be deleted.");
                    // For an external window this path sets Result to Deleted and closes it.
                    Delete_Click(this, new RoutedEventArgs());
                }
            });
        }

        private void AnimateClosing()
        {
            // Keeps the current top margin and adds a left margin of 355, so the border slides
            // sideways and fades out.
            Thickness thickness = new Thickness(355, 0, 0, 0)
            {
                Top = WindowBorder.Margin.Top
            };

            PowerEase animation = new PowerEase
            {
                EasingMode = EasingMode.EaseIn
            };

            WindowTools.AnimateMargin(WindowBorder, thickness, animation, () =>
            {
                // Close and IsClosed run only when the margin animation completes.
                Close();
                IsClosed = true;
            });

            WindowTools.AnimateOpacity(WindowBorder, 0);
        }

        /// <summary>
        /// Returns 0 when projects are disabled, then the single project, then the selected one.
        /// Example: projects enabled, three projects, none selected: NeedProjectSelection is true,
        /// the exception is thrown, and ExecuteAction logs it.
        /// </summary>
        private int? GetProjectId()
        {
            if (!AreProjectsEnabled)
            {
                return 0;
            }

            if (Projects.Count == 1)
            {
                return Projects.Single().Id;
            }

            if (SelectedProject != null)
            {
                return SelectedProject.Id;
            }

            // If the project cannot be determined here, 
            // something weird happened and the state of the app  is invalid.

            if (NeedProjectSelection)
            {
                throw new Exception("Invalid operation state. Project id cannot be determined.");
            }

            // Reached when projects are enabled but no selection is needed and none was made.
            return null;
        }

        /// <summary>
        /// Returns null when the job already carries a payment account or no accounts exist;
        /// otherwise it returns the single account, then the selected one, and it throws only when
        /// a selection was needed but none was made.
        /// </summary>
        private string GetAccountReference()
        {
            if (_job.PaymentAccount != null || Accounts.Count == 0)
            {
                return null;
            }

            if (Accounts.Count == 1)
            {
                return Accounts.Single().Reference;
            }

            if (SelectedAccount != null)
            {
                return SelectedAccount.Reference;
            }

            // If the account cannot be determined here, 
            // something weird happened and the state of the app  is invalid.

            if (NeedAccountSelection)
            {
                throw new Exception("Invalid operation state. Account cannot be determined.");
            }

            return null;
        }

        /// <summary>
        /// Writes "mode,property" (for example "M,P" for mode M and property P) to a file named
        /// after the user id; any error is only logged.
        /// </summary>
        private void SaveProjectSearchSettings()
        {
            try
            {
                _log.Info("Storing projects search settings");

                if (SessionManager.CurrentSession != null)
                {
                    // The folder is under the machine-wide common application data path, not the
                    // per-user one, and it is created when it does not exist.
                    string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS", "UsersConfig");

                    if (!Directory.Exists(localAppData))
                    {
                        Directory.CreateDirectory(localAppData);
                    }

                    File.WriteAllText(Path.Combine(localAppData, $"{SessionManager.CurrentSession.User.Id}-projectsearch.cfg"), $"{_selectedSearchMode},{_selectedSearchProperty}");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while saving projects search settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true without loading anything when there is no session; a missing file, a
        /// missing comma or an unknown enum name makes it return false.
        /// </summary>
        private bool LoadProjectSearchSettings()
        {
            try
            {
                _log.Info("Loading projects search settings");

                if (SessionManager.CurrentSession != null)
                {
                    string localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS", "UsersConfig");

                    string[] values = File.ReadAllText(Path.Combine(localAppData, $"{SessionManager.CurrentSession.User.Id}-projectsearch.cfg")).Split(',');

                    // Parsing ignores case; the backing fields are set directly so the setters do
                    // not save the file back or start a search.
                    _selectedSearchMode = (SearchMode) Enum.Parse(typeof(SearchMode), values[0], true);
                    _selectedSearchProperty = (SearchProperty) Enum.Parse(typeof(SearchProperty), values[1], true);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error while loading projects search settings: " + ex.Message);
                return false;
            }

            return true;
        }

        private void ExecuteSearch()
        {
            // The null-conditional call makes it do nothing before _searcher is created in the
            // constructor.
            _searcher?.Search(ProjectSearch, SelectedSearchMode, SelectedSearchProperty);
        }

        public void Dispose()
        {
            // Releases the searcher, which is null for windows that ended in the constructor.
            _searcher?.Dispose();
        }

    }
}
