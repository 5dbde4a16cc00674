using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ToastNotification
{
    /// <summary>
    /// Interaction logic for ToastNotificationWindow.xaml
    /// </summary>
    public partial class ToastNotificationWindow : Window, INotifyPropertyChanged
    {
        // Fields
        private string _brandIcon;

        private string _title;

        private string _message;

        private string _yesBtnText;

        private string _cancelBtnText;

        private Visibility _userInteraction;

        private DispatcherTimer closeWindowTimer;

        private bool closeStoryBoardCompleted;

        // Eventos
        public event PropertyChangedEventHandler PropertyChanged;


        #region Properties
        /// <summary>
        /// Each setter raises PropertyChanged so the OneWay bindings in the XAML, bound to this
        /// window, pick up the new value.
        /// </summary>
        public string BrandIcon
        {
            get { return _brandIcon; }
            set
            {
                _brandIcon = value;
                PropertyChanged(this, new PropertyChangedEventArgs("BrandIcon"));
            }
        }

        public string TextTitle
        {
            get { return _title; }
            set
            {
                _title = value;
                PropertyChanged(this, new PropertyChangedEventArgs("TextTitle"));
            }
        }

        public string TextMessage
        {
            get { return _message; }
            set
            {
                _message = value;
                PropertyChanged(this, new PropertyChangedEventArgs("TextMessage"));
            }
        }

        public string YesBtnText
        {
            get { return _yesBtnText; }
            set
            {
                _yesBtnText = value;
                PropertyChanged(this, new PropertyChangedEventArgs("YesBtnText"));
            }
        }

        public string CancelBtnText
        {
            get { return _cancelBtnText; }
            set
            {
                _cancelBtnText = value;
                PropertyChanged(this, new PropertyChangedEventArgs("CancelBtnText"));
            }
        }

        public Visibility UserInteraction
        {
            get { return _userInteraction; }
            set
            {
                _userInteraction = value;
                PropertyChanged(this, new PropertyChangedEventArgs("UserInteraction"));
            }
        }
        #endregion

        /// <summary>
        /// Initialize the window component for ToastNotification
        /// </summary>
        public ToastNotificationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize the window component for ToastNotification and define the popup values
        /// </summary>
        /// <param name="iconPath">The icon image</param>
        /// <param name="title">The title of the toast notification</param>
        /// <param name="message">The message of the toast notification</param>
        /// <param name="timeout">Timeout to close of the toast window message</param>
        public ToastNotificationWindow(string iconPath, string title, string message, int timeout = 5)
        {
            InitializeComponent();
            this.BrandIcon = iconPath;
            this.TextTitle = title;
            this.TextMessage = message;
            // Collapsed removes the button row from layout, so SizeToContent gives a shorter
            // window.
            this.UserInteraction = Visibility.Collapsed;
            this.MouseDown += ToastNotificationWindow_MouseDown;

            // The timeout is in seconds, 5 by default.
            closeWindowTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(timeout) };
            closeWindowTimer.Tick += CloseWindowTimer_Tick;
        }

        /// <summary>
        /// The event to close the window after timeout
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CloseWindowTimer_Tick(object sender, EventArgs e)
        {
            // One tick is enough; Close goes through the Closing handler, so the fade-out runs first.
            closeWindowTimer.Stop();
            this.Close();
        }

        /// <summary>
        /// The event to close the window after mousedown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ToastNotificationWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            closeWindowTimer.Stop();
            this.Close();
        }

        /// <summary>
        /// Initialize the window component for ToastNotification and define the popup values
        /// </summary>
        /// <param name="iconPath">The icon image</param>
        /// <param name="title">The title of the toast notification</param>
        /// <param name="message">The message of the toast notification</param>
        /// <param name="yesBtnText">If it has an text on Yes Button or default</param>
        /// <param name="cancelBtnText">If it has an text on Cancel Button or default</param>
        public ToastNotificationWindow(string iconPath, string title, string message, string yesBtnText, string cancelBtnText)
        {
            InitializeComponent();

            this.BrandIcon = iconPath;
            this.TextTitle = title;
            this.TextMessage = message;

            // Null or empty text hides the button with Hidden rather than Collapsed, so it keeps
            // its column and the other button stays in its own half.
            if (!string.IsNullOrEmpty(yesBtnText))
                this.YesBtnText = yesBtnText;
            else
                this.BtnYes.Visibility = Visibility.Hidden;

            if (!string.IsNullOrEmpty(cancelBtnText))
                this.CancelBtnText = cancelBtnText;
            else
                this.BtnNo.Visibility = Visibility.Hidden;

            this.UserInteraction = Visibility.Visible;
        }

        /// <summary>
        /// Animation to show the toast window on screen
        /// </summary>
        private void WindowPopupTransition()
        {
            // A 250 ms slide; AccelerationRatio 0.1 speeds up over the first 10% (25 ms) and then
            // moves steadily.
            DoubleAnimation windowAnimation = new DoubleAnimation { Duration = new Duration(new TimeSpan(0, 0, 0, 0, 250)), AccelerationRatio = 0.1 };

            // Deferred to Background priority so layout has run and ActualWidth and ActualHeight
            // include the height from SizeToContent.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                var desktopWorkingArea = SystemParameters.WorkArea;
                // WorkArea is already in device-independent units, as Left and Top are.
                var corner = new Point(desktopWorkingArea.Right, desktopWorkingArea.Bottom);

                // Leaves a 10-unit gap from the right and bottom edges; with corner.X 1920 and
                // width 350, Left becomes 1560.
                Left = corner.X - this.ActualWidth - 10;
                Top = corner.Y - this.ActualHeight - 10;

                // Starts at the right edge of the work area and slides left into place, so the
                // toast enters from off-screen.
                windowAnimation.From = corner.X;
                windowAnimation.To = this.Left;

                this.BeginAnimation(Window.LeftProperty, windowAnimation);
            }));
        }

        /// <summary>
        /// Event that catches the new window closing event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ToastNotificationWindowUc_Closing(object sender, CancelEventArgs e)
        {
            // Just do the fade-out animation if the window wasn't already closed
            if (!closeStoryBoardCompleted)
            {
                (FindResource("ExitAnimation") as Storyboard).Begin();
                // Cancelling the first close keeps the window open long enough for the 0.25 s fade
                // to play; the real close happens in Storyboard_Completed.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Storyboard event that catches the animation conclusion
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Storyboard_Completed(object sender, EventArgs e)
        {
            // The flag must be set before Close, or Closing would cancel again and restart the
            // fade without end.
            this.closeStoryBoardCompleted = true;
            this.Close();
        }

        /// <summary>
        /// Event that catches the ToastNotificationWindow Window object when his routed event is running
        /// </summary>
        /// <param name="sender">The ToastNotificationWindow window object</param>
        /// <param name="e">The event arguments</param>
        private void ToastNotificationWindowUc_Loaded(object sender, RoutedEventArgs e)
        {
            // Start the window animation on screen
            WindowPopupTransition();
            // Only the timed constructor creates the timer, so the button form and the
            // parameterless form never close on their own.
            if (closeWindowTimer != null)
            {
                closeWindowTimer.Start();
            }
        }
    }
}
