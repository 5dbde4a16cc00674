/*
 * Provides a header control with a title, details, a subtitle, optional content and close,
 * minimize, maximize, login and logout buttons. Its login-related visibility flags are computed
 * from UniversalSettings and SessionManager on every read, not stored. Because they are not
 * dependency properties, the control raises PropertyChanged for them by hand: once on Loaded and
 * again whenever SessionManager reports a connection-state change. The subscription to that static
 * event is made on Loaded and removed on Unloaded. Button clicks are forwarded as events, and
 * minimize and maximize also update IsMinimized.
 */
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Control;
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace FennoNo.SmartJobManager.Windows.UI.Controls
{
    /// <summary>
    /// Interaction logic for Banner.xaml
    /// </summary>
    [System.Windows.Markup.ContentProperty("BannerContent")]
    public partial class Banner : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Registered without metadata, so these three flags default to false until a caller sets
        /// them.
        /// </summary>
        public static readonly DependencyProperty IsCloseVisibleProperty = DependencyProperty.Register(nameof(IsCloseVisible), typeof(bool), typeof(Banner));
        public static readonly DependencyProperty IsMinimizeVisibleProperty = DependencyProperty.Register(nameof(IsMinimizeVisible), typeof(bool), typeof(Banner));
        public static readonly DependencyProperty IsMinimizedProperty = DependencyProperty.Register(nameof(IsMinimized), typeof(bool), typeof(Banner));

        /// <summary>
        /// The string properties default to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty BannerTitleProperty = DependencyProperty.Register(nameof(BannerTitle), typeof(string), typeof(Banner), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty BannerTitleDetailsProperty = DependencyProperty.Register(nameof(BannerTitleDetails), typeof(string), typeof(Banner), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty BannerSubtitleProperty = DependencyProperty.Register(nameof(BannerSubtitle), typeof(string), typeof(Banner), new PropertyMetadata(string.Empty));
        /// <summary>
        /// BannerContent is the control's ContentProperty, so nested XAML content is stored here;
        /// its null default makes ContentVisible false.
        /// </summary>
        public static readonly DependencyProperty BannerContentProperty = DependencyProperty.Register(nameof(BannerContent), typeof(object), typeof(Banner), new PropertyMetadata(null));
        public static readonly DependencyProperty IsExternalProperty = DependencyProperty.Register(nameof(IsExternal), typeof(bool), typeof(Banner));

        public event EventHandler LoginButtonClicked;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CloseButtonClicked;
        public event EventHandler MinimizeButtonClicked;
        public event EventHandler MaximizeButtonClicked;

        public bool IsCloseVisible
        {
            get { return (bool)GetValue(IsCloseVisibleProperty); }
            set { SetValue(IsCloseVisibleProperty, value); }
        }

        public bool IsMinimizeVisible
        {
            get { return (bool)GetValue(IsMinimizeVisibleProperty); }
            set { SetValue(IsMinimizeVisibleProperty, value); }
        }

        public bool IsMinimized
        {
            get { return (bool)GetValue(IsMinimizedProperty); }
            set { SetValue(IsMinimizedProperty, value); }
        }

        public string BannerTitle
        {
            get { return (string)GetValue(BannerTitleProperty); }
            set { SetValue(BannerTitleProperty, value); }
        }

        public string BannerTitleDetails
        {
            get { return (string)GetValue(BannerTitleDetailsProperty); }
            set { SetValue(BannerTitleDetailsProperty, value); }
        }

        public string BannerSubtitle
        {
            get { return (string)GetValue(BannerSubtitleProperty); }
            set { SetValue(BannerSubtitleProperty, value); }
        }

        public object BannerContent
        {
            get { return GetValue(BannerContentProperty); }
            set { SetValue(BannerContentProperty, value); }
        }

        public bool IsExternal
        {
            get { return (bool)GetValue(IsExternalProperty); }
            set { SetValue(IsExternalProperty, value); }
        }

        /// <summary>
        /// Plain CLR property with no change notification, so a value set after Loaded is not
        /// announced until the next PropertyChanged for IsLoginVisible.
        /// </summary>
        public bool ShowLoginButton { get; set; } = true;

        /// <summary>
        /// Example: ShowLoginButton true, a non-MachineSession auth type, a connected
        /// SessionManager and a null UserSession give true; once a UserSession exists it becomes
        /// false.
        /// </summary>
        public bool IsLoginVisible => ShowLoginButton && UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession && SessionManager.IsConnected && !UserLoggedIn;

        /// <summary>
        /// Does not depend on the connection state, so the connection handler does not re-announce
        /// it.
        /// </summary>
        public bool IsLoginLogoutVisible => UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession && !IsExternal;

        public bool UserLoggedIn => SessionManager.UserSession != null;

        public bool ContentVisible => BannerContent != null;

        public Banner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The bool argument is ignored; the getters re-read SessionManager themselves when
        /// bindings react to these notifications.
        /// </summary>
        private void SessionManager_ConnectionStateChanged(object sender, bool e)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsLoginVisible)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(UserLoggedIn)));
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            LoginButtonClicked?.Invoke(this, EventArgs.Empty);

            // If Instance is null, `null == false` is false, so the recheck runs only when the
            // window exists and is not showing.
            if (LoginCredentialsWindow.Instance?.Showing == false)
            {
                // Runs on a thread-pool thread and is not awaited, so the click handler returns at
                // once.
                System.Threading.Tasks.Task.Run(() => JobManager.RecheckJobsList(NotifyCollectionChangedAction.Add, true));
            }
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Settings are reset before logging out; if either step throws, the session is
                // disconnected and a reconnect is started in the background without being awaited.
                UniversalSettings.ResetUserAuthInfoSettings();
                SessionManager.UserSession?.Logout();
            }
            catch (Exception)
            {
                SessionManager.Disconnect(true);

                System.Threading.Tasks.Task.Run(async () =>
                {
                    await SessionManager.Connect(false);
                });
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            // IsMinimized is updated before the event is raised, so handlers already see the new
            // state.
            IsMinimized = false;
            MaximizeButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            IsMinimized = true;
            MinimizeButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        private void NotificationHeader_Loaded(object sender, RoutedEventArgs e)
        {
            // Paired with the removal in Unloaded so a control that is loaded again does not
            // subscribe twice.
            SessionManager.ConnectionStateChanged += SessionManager_ConnectionStateChanged;

            // ContentVisible is announced only here, so changing BannerContent after load raises
            // no notification for it.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ContentVisible)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsLoginVisible)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(UserLoggedIn)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsLoginLogoutVisible)));
        }

        private void NotificationHeader_Unloaded(object sender, RoutedEventArgs e)
        {
            // Without this, the static event would keep a reference to the unloaded control
            // through its handler.
            SessionManager.ConnectionStateChanged -= SessionManager_ConnectionStateChanged;
        }
    }
}
