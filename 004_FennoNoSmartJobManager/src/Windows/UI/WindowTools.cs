using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;

namespace FennoNo.SmartJobManager.Windows.UI;

/// <summary>
/// Places the program's windows at the bottom right of the screen, the notification windows
/// stacked one above the other, and animates them.
/// </summary>
public static class WindowTools
{
    private static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(300);
    private static bool _mouseOverNotifications;

    public static event EventHandler OnNotificationMouseOverChange;

    public static bool MouseOverNotifications
    {
        get => _mouseOverNotifications;
        set
        {
            _mouseOverNotifications = value;
            OnNotificationMouseOverChange?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Called before Show, when the window has no size yet: it is placed once WPF has measured it,
    /// and the notification windows are stacked again when the UI is idle, after a new window has
    /// rendered and is showing.
    /// </summary>
    public static void AlignToBottomRight(Window window)
    {
        SizeChangedEventHandler place = null;
        place = (sender, e) =>
        {
            window.SizeChanged -= place;
            var workArea = SystemParameters.WorkArea;
            window.Left = workArea.Right - window.ActualWidth;
            window.Top = workArea.Bottom - window.ActualHeight;
            RequestRealign(false);
        };
        window.SizeChanged += place;
    }

    public static void AnimateMargin(FrameworkElement element, Thickness margin, IEasingFunction easing, Action onCompleted = null)
    {
        var animation = new ThicknessAnimation(margin, AnimationDuration) { EasingFunction = easing };
        if (onCompleted != null)
        {
            animation.Completed += (sender, e) => onCompleted();
        }
        element.BeginAnimation(FrameworkElement.MarginProperty, animation);
    }

    public static void AnimateOpacity(UIElement element, double opacity)
    {
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, AnimationDuration));
    }

    /// <summary>
    /// Stacks the showing notification windows upwards from the bottom of the screen, the oldest
    /// lowest.
    /// </summary>
    public static void RealignPopups()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            var bottom = SystemParameters.WorkArea.Bottom;
            foreach (var window in Application.Current.Windows.OfType<Window>().Where(window => window is INotificationWindow notification && notification.Showing))
            {
                window.Top = bottom - window.ActualHeight;
                bottom = window.Top;
            }
        });
    }

    /// <summary>
    /// A window the service waits on (external) is realigned at once, others when the UI is idle.
    /// </summary>
    public static void RequestRealign(bool isExternal)
    {
        if (isExternal)
        {
            RealignPopups();
        }
        else
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(RealignPopups), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }
}
