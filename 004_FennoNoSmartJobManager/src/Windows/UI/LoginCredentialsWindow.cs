/*
 * A login window created once on first read of Instance and reused, since closing is cancelled and
 * turned into hiding. The constructor builds only the inputs that the authentication settings
 * allow. Each time the window becomes visible it is filled with remembered credentials, if any.
 * Login_Click picks one kind of credential, has the server validate it, optionally stores it,
 * starts a session of the chosen length, clears the secrets and hides the window. Server errors
 * end up in the log and as the same failure text shown to the user.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Control;
using FennoNo.SmartJobManager.Windows.UI.Controls;
using log4net;

namespace FennoNo.SmartJobManager.Windows.UI;

/// <summary>
/// Asks for the card, PIN or user name and password the settings allow, checks them with the
/// server and starts the user's session for the chosen time. Closing only hides it.
/// </summary>
public class LoginCredentialsWindow : Window, INotificationWindow
{
    /// <summary>
    /// Passed to GetUsers as the number of users to fetch.
    /// </summary>
    private const int UserLimit = 1000;
    private static readonly ILog log = LogManager.GetLogger(typeof(LoginCredentialsWindow));
    private static LoginCredentialsWindow _instance;

    private readonly ComboBox _userName = new ComboBox { IsEditable = true };
    private readonly PasswordBox _password = new PasswordBox();
    private readonly PasswordBox _pin = new PasswordBox();
    private readonly PasswordBox _card = new PasswordBox();
    /// <summary>
    /// The list shows each item's Header, while SelectedItem stays the TimespanComboBoxItem whose
    /// Time Login_Click reads.
    /// </summary>
    private readonly ComboBox _sessionTime = new ComboBox { DisplayMemberPath = nameof(TimespanComboBoxItem.Header) };
    private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap };

    public static LoginCredentialsWindow Instance => _instance ?? (_instance = new LoginCredentialsWindow());

    public Banner Banner { get; } = new Banner();
    public bool Showing { get; set; }
    public bool IsExternal { set => Banner.IsExternal = value; }
    /// <summary>
    /// True until the window is first shown; IsVisibleChanged keeps it the opposite of IsVisible.
    /// </summary>
    public bool IsClosed { get; private set; } = true;

    private LoginCredentialsWindow()
    {
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        Topmost = true;
        Banner.BannerTitle = string.Format(Properties.Resources.AppName, Constants.Branding);
        Banner.CloseButtonClicked += (sender, e) => Hide();

        _sessionTime.ItemsSource = new[]
        {
            new TimespanComboBoxItem { Header = $"5 {Properties.Resources.Minutes}", Time = TimeSpan.FromMinutes(5) },
            new TimespanComboBoxItem { Header = $"15 {Properties.Resources.Minutes}", Time = TimeSpan.FromMinutes(15) },
            new TimespanComboBoxItem { Header = $"1 {Properties.Resources.Hour}", Time = TimeSpan.FromHours(1) }
        };
        // Makes 5 minutes the default, so the window opens with a session time selected.
        _sessionTime.SelectedIndex = 0;
        // IsDefault lets Enter trigger the login.
        var login = new Button { Content = SessionManager.LanguageController.GetTranslation("Login"), IsDefault = true, Margin = new Thickness(0, 10, 0, 0) };
        login.Click += Login_Click;

        var panel = new StackPanel { Margin = new Thickness(10) };
        // User name and password are shown both for user and password login and for the user-list
        // mode.
        var byUser = UniversalSettings.HasAuthenticationByUserAndPassword || UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList;
        Add(panel, "UserName", _userName, byUser);
        Add(panel, "Password", _password, byUser);
        Add(panel, "Pin", _pin, UniversalSettings.HasAuthenticationByPin);
        Add(panel, "Card", _card, UniversalSettings.HasAuthenticationByCard);
        // Session time, login button and error text are added whatever the settings.
        panel.Children.Add(_sessionTime);
        panel.Children.Add(login);
        panel.Children.Add(_error);
        Content = new StackPanel { Children = { Banner, panel } };
        IsVisibleChanged += (sender, e) =>
        {
            IsClosed = !IsVisible;
            Showing = IsVisible;
            // Starts filled with the credentials remembered at the last login.
            if (IsVisible && UniversalSettings.HasUserAuthenticationInfo)
            {
                var remembered = UniversalSettings.UserAuthenticationInfo;
                _userName.Text = remembered.User;
                _password.Password = remembered.Pwd ?? string.Empty;
                _pin.Password = remembered.Pin ?? string.Empty;
                _card.Password = remembered.Card ?? string.Empty;
            }
        };
        // Placement waits until the window has been measured, as WindowTools does it on the first
        // size change.
        WindowTools.AlignToBottomRight(this);
        Closing += (sender, e) =>
        {
            // Cancelling keeps the single instance alive, so Instance can show it again.
            e.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// Either both the translated label and the input are added, or neither.
    /// </summary>
    private static void Add(Panel panel, string label, UIElement input, bool visible)
    {
        if (!visible)
        {
            return;
        }
        panel.Children.Add(new TextBlock { Text = SessionManager.LanguageController.GetTranslation(label) });
        panel.Children.Add(input);
    }

    /// <summary>
    /// Offers the users the server lets print without a terminal.
    /// </summary>
    public async void LoadUsers()
    {
        try
        {
            var users = await ApiCallerAccessor.Caller.GetUsers(UserLimit);
            // Only names are offered; the box stays editable, so other names can still be typed.
            _userName.ItemsSource = users.Select(user => user.Username).ToList();
        }
        catch (Exception e)
        {
            log.Error("Loading users failed.", e);
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // Card wins over PIN, and PIN over user and password: with both a card and a PIN entered,
        // only the card is sent.
        var authInfo = !string.IsNullOrEmpty(_card.Password) ? new AuthInfo { Type = LoginInfoType.Card, Card = _card.Password }
            : !string.IsNullOrEmpty(_pin.Password) ? new AuthInfo { Type = LoginInfoType.Pin, Pin = _pin.Password }
            : new AuthInfo { Type = LoginInfoType.UserPass, User = _userName.Text, Pwd = _password.Password };
        try
        {
            var user = await ApiCallerAccessor.Caller.ValidateUser(authInfo);
            // A null user means the server rejected the credentials.
            if (user == null)
            {
                _error.Text = SessionManager.LanguageController.GetTranslation("LoginFailed");
                return;
            }

            if (UniversalSettings.RememberMeOption)
            {
                // Only runs after a successful validation, so credentials that failed are not
                // stored.
                UniversalSettingsExtensions.StoreUserWindowsRegisterSettings(authInfo);
            }
            // The session length is the Time of the chosen entry, e.g. 15 minutes.
            SessionManager.CreateUserSession(user, ((TimespanComboBoxItem)_sessionTime.SelectedItem).Time);
            // Secrets are cleared after success; the user name stays for the next login.
            _password.Clear();
            _pin.Clear();
            _card.Clear();
            _error.Text = string.Empty;
            Hide();
        }
        catch (Exception ex)
        {
            // Errors show the same text as a rejection; the details are only in the log.
            log.Error("Login failed.", ex);
            _error.Text = SessionManager.LanguageController.GetTranslation("LoginFailed");
        }
    }
}
