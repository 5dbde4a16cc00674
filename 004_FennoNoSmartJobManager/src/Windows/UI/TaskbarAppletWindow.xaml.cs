/*
 * A bottom-right popup window that shows connection and login state, server details and the
 * current user's account balances. The parameterless constructor subscribes to the session
 * manager's connection changes and to the current session's end, and the Unloaded handler removes
 * both subscriptions. The timed constructor subscribes to neither. Its window does not take focus
 * and hides itself after the given seconds. Showing turns true once content has rendered, and
 * turns false on deactivation, banner click, session end or timer tick. Balances load when the
 * window loads and when the refresh button is clicked, and IsLoading guards against overlapping
 * refreshes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using log4net;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using static FennoNo.SmartJobManager.Library.Constants;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Properties;

namespace FennoNo.SmartJobManager.Windows.UI
{
    /// <summary>
    /// Interaction logic for TaskbarAppletWindow.xaml
    /// </summary>
    public partial class TaskbarAppletWindow : PropertyChangedWindow
    {
        private readonly ILog _log;
        /// <summary>
        /// Only the timed constructor creates this timer, so it is null in windows built with the
        /// parameterless constructor.
        /// </summary>
        private readonly DispatcherTimer _hideTimer;
        private bool _showing;

        public TaskbarAppletWindow()
        {
            _log = LogManager.GetLogger(typeof (TaskbarAppletWindow));

            InitializeComponent();
            WindowTools.AlignToBottomRight(this);

            // The handlers attached here are removed again in TaskbarAppletWindow_Unloaded.
            Unloaded += TaskbarAppletWindow_Unloaded;

            SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;

            // With no current session there is nothing to watch, so the SessionEnded subscription
            // is skipped.
            if (CurrentUser != null)
            {
                CurrentUser.SessionEnded += CurrentSession_SessionEnded;
            }
        }

        public TaskbarAppletWindow(int secondsToShow)
        {
            _log = LogManager.GetLogger(typeof(TaskbarAppletWindow));

            // TimeSpan normalises the seconds, so 90 gives an interval of 1 minute 30 seconds.
            _hideTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, secondsToShow) };
            _hideTimer.Tick += HideTimer_Tick;

            InitializeComponent();
            WindowTools.AlignToBottomRight(this);

            // OpeningAnimation_Completed checks this flag, so this window never activates itself.
            ShowActivated = false;

            // The countdown starts in the constructor, before the window is shown.
            _hideTimer.Start();
        }

        public bool Showing
        {
            get
            {
                return _showing;
            }
            set
            {
                // Changes are raised only when the value really changes, so several handlers that
                // set false notify once.
                if (value == _showing)
                {
                    return;
                }
                    
                _showing = value;
                    
                NotifyOfPropertyChange(() => Showing);
            }
        }
        
        private Visibility _isLoadingVisible = Visibility.Hidden;
        public Visibility IsLoadingVisible
        {
            get
            {
                return _isLoadingVisible;
            }
            set
            {
                if (value == _isLoadingVisible)
                {
                    return;
                }

                _isLoadingVisible = value;

                NotifyOfPropertyChange(() => IsLoadingVisible);
            }
        }
        public ObservableCollection<BalanceViewModel> Balances { get; } = new ObservableCollection<BalanceViewModel>();
        /// <summary>
        /// Branding's ToString result is the title.
        /// </summary>
        public string AppletTitle => $"{Branding.ToString()}";
        /// <summary>
        /// A pack URI into an icon folder named after the branding, so every branding value needs
        /// its own AppIcon.ico.
        /// </summary>
        public string WindowIcon => $"/SmartJobManager;component/UI/Images/AppIcons/{Branding}/AppIcon.ico";
        public bool Connected => SessionManager.IsConnected;
        public bool Reconnecting => SessionManager.IsReconnecting;
        public bool Connecting => SessionManager.IsConnecting;
        /// <summary>
        /// An empty model stands in when no server info exists, so ServerUri and bindings never
        /// dereference null.
        /// </summary>
        public ServerInfoModel CurrentServerInfo => SessionManager.CurrentServerInfo ?? new ServerInfoModel();
        /// <summary>
        /// A Link that is not a valid absolute URI makes the Uri constructor throw. A null Link
        /// falls back to about:blank.
        /// </summary>
        public Uri ServerUri => CurrentServerInfo.Link != null ? new Uri(CurrentServerInfo.Link) : new Uri("about:blank");
        
        public Visibility ResourcesVisibility => CurrentUser != null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The order matters: a logged-in user shows "Fullname (Username)", a connection without a
        /// user asks for login, and otherwise only Compatible means the server is offline. Any
        /// other compatibility value is reported as a version mismatch.
        /// </summary>
        public string LoginInfo
        {
            get
            {
                if (CurrentUser != null)
                {
                    return CurrentUser.User.Fullname + " (" + CurrentUser.User.Username + ")";
                }
                else if (SessionManager.IsConnected)
                {
                    return Properties.Resources.PleaseLogin;
                }
                else
                {
                    switch (SessionManager.ServerCompatibility)
                    {
                        case ServerCompatibility.Compatible:
                            return Properties.Resources.ServerOffline;
                        default:
                            return Properties.Resources.IncorrectServerVersion;
                    }
                }
            }
        }

        /// <summary>
        /// Extra text appears only when disconnected and naming which minimum-version check failed.
        /// Compatible or connected yields null, and an unlisted enum value throws.
        /// </summary>
        public string LoginInfoDetails
        {
            get
            {
                if (!SessionManager.IsConnected)
                {
                    switch (SessionManager.ServerCompatibility)
                    {
                        case ServerCompatibility.Version82LowerThanMinimum:
                            return Properties.Resources.Version82LowerThanMinimum;
                        case ServerCompatibility.Version90LowerThanMinimum:
                            return Properties.Resources.Version90LowerThanMinimum;
                        case ServerCompatibility.Compatible:
                            return null;
                        default:
                            throw new InvalidEnumArgumentException(nameof(SessionManager.ServerCompatibility), (int)SessionManager.ServerCompatibility, typeof(ServerCompatibility));
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// IsLoaded does not raise change notifications, so the ContentRendered handler raises this
        /// one by hand.
        /// </summary>
        public Visibility BorderVisible => IsLoaded?Visibility.Visible:Visibility.Hidden;

        public Session CurrentUser
        {
            get
            {
                // For web auth we need current session created
                return UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession && SessionManager.UserSession == null ? null : SessionManager.CurrentSession;
            }
        }

        public bool IsRefreshButtonVisible => CurrentUser != null;

        /// <summary>
        /// The private bool maps onto IsLoadingVisible, so the spinner and the refresh guard share
        /// a single state.
        /// </summary>
        private bool IsLoading
        {
            get
            {
                return IsLoadingVisible == Visibility.Visible;
            }

            set
            {
                IsLoadingVisible = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        // Event handlers + methods assiociated with window elements
        #region EventHandlers
        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            NotifyOfPropertyChange(() => Connected);
            NotifyOfPropertyChange(() => LoginInfo);
            NotifyOfPropertyChange(() => LoginInfoDetails);

            // A true argument causes this window to close and a fresh parameterless window to
            // open. The new window subscribes to the new session and recomputes every binding.
            if (e)
            {
                NotifyOfPropertyChange(() => CurrentUser);

                // Invoke runs the close and reopen on the UI thread, whichever thread raised the
                // event.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Close();
                    // Once this window has closed, the check only sees other applet windows, so no
                    // duplicate is opened.
                    if (!Application.Current.Windows.OfType<TaskbarAppletWindow>().Any())
                    {
                        new TaskbarAppletWindow().Show();
                    }
                });
            }
        }

        private void CurrentSession_SessionEnded(object sender, EventArgs e)
        {
            Showing = false;
        }

        /// <summary>
        /// An async void handler is required by the event signature. RefreshBalancesAsync catches
        /// its own errors.
        /// </summary>
        private async void TaskbarAppletWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            await RefreshBalancesAsync();
        }

        private void TaskbarAppletWindowElement_ContentRendered(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => BorderVisible);
            Showing = true;
        }

        private void TaskbarAppletWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;
            
            // CurrentUser is evaluated again here rather than stored from construction.
            if (CurrentUser != null)
            {
                CurrentUser.SessionEnded -= CurrentSession_SessionEnded;
            }
        }

        private void OpeningAnimation_Completed(object sender, EventArgs e)
        {
            // Only windows left with the default ShowActivated take focus when the animation ends.
            if (ShowActivated) Activate();
        }

        private void ClosingAnimation_Completed(object sender, EventArgs e)
        {
            Close();
        }

        private void TaskbarAppletWindowElement_Deactivated(object sender, EventArgs e)
        {
            Showing = false;
        }

        /// <summary>
        /// The handler detaches after the first tick, so the timer hides the window once.
        /// </summary>
        private void HideTimer_Tick(object sender, EventArgs e)
        {
            Showing = false;
            _hideTimer.Tick -= HideTimer_Tick;
        }

        /// <summary>
        /// Handled is set only after the process has started. A failure is logged and does not
        /// propagate.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                _log.Error("Error during loading " + e.Uri, ex);
            }
        }

        private void Banner_ButtonClicked(object sender, EventArgs e)
        {
            Showing = false;
        }

        private async void RefreshButtonOnClick(object sender, RoutedEventArgs e)
        {
            await RefreshBalancesAsync();
        }

        private async System.Threading.Tasks.Task RefreshBalancesAsync()
        {
            // Returning while a refresh is running stops overlapping calls from interleaving Clear
            // and Add on the collection.
            if (IsLoading || CurrentUser == null)
            {
                
                return;
            }

            IsLoading = true;

            try
            {
                // Clearing before the await empties the list while new data loads, and leaves it
                // empty if the update fails.
                Balances.Clear();

                // The API call refreshes the balances stored on the current session's user, which
                // the next steps read.
                await ApiCallerAccessor.Caller.UpdateCurrentUserAccounts(true);

                var convertor = new AccountConvertor();

                // SelectMany lets one stored balance become several view models. ToList takes a
                // snapshot before the items are added to the observable collection.
                SessionManager.CurrentSession.User.Balances.SelectMany(convertor.ConvertBalance).ToList().ForEach(account => { Balances.Add(account); });
                
            }
            catch (Exception ex)
            {
                _log.Error("An unexpected error occurred during balances refresh.", ex);
            }
            finally
            {
                // Resetting the flag in finally keeps an error from blocking every later refresh.
                IsLoading = false;
            }
        }

        #endregion
    }
}
