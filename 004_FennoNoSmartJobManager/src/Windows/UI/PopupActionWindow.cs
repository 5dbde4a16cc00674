using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FennoNo.SmartJobManager.Library.UdpCaller;

namespace FennoNo.SmartJobManager.Windows.UI;

/// <summary>
/// Shows a popup action's title and text until the user closes it; the same popup is not shown
/// twice while it is open.
/// </summary>
public class PopupActionWindow : Window, INotificationWindow
{
    private static readonly HashSet<string> OpenPopups = new HashSet<string>();
    private readonly string _key;

    public PopupActionWindow(PopupAction action)
    {
        _key = Key(action);
        Title = action.Title ?? string.Empty;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.ToolWindow;
        ShowInTaskbar = false;
        Topmost = true;
        var close = new Button { Content = "OK", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(10), Padding = new Thickness(20, 2, 20, 2) };
        close.Click += (sender, e) => Close();
        var panel = new StackPanel { Background = action.Type == PopupAction.ActionTypes.Error ? Brushes.MistyRose : action.Type == PopupAction.ActionTypes.Warning ? Brushes.LightYellow : Brushes.White };
        panel.Children.Add(new TextBlock { Text = action.Title, FontWeight = FontWeights.Bold, Margin = new Thickness(10, 10, 10, 0) });
        panel.Children.Add(new TextBlock { Text = action.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) });
        panel.Children.Add(close);
        Content = panel;
        WindowTools.AlignToBottomRight(this);
        Closed += (sender, e) =>
        {
            Showing = false;
            lock (OpenPopups) OpenPopups.Remove(_key);
            WindowTools.RealignPopups();
        };
    }

    public bool Showing { get; set; } = true;

    /// <summary>
    /// True when the same popup is open; otherwise the popup is counted as open from now on.
    /// </summary>
    public static bool IsDuplicate(PopupAction action)
    {
        lock (OpenPopups)
        {
            return !OpenPopups.Add(Key(action));
        }
    }

    private static string Key(PopupAction action) => action.Uuid ?? $"{action.Type}{action.Title}{action.Text}";
}
