/*
 * Supplies a title bar control whose close button either raises CloseButtonClicked or, if nothing
 * subscribes, closes the window that hosts the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FennoNo.SmartJobManager.Windows.UI.Controls
{
    /// <summary>
    /// Interaction logic for TitleBar.xaml
    /// </summary>
    public partial class TitleBar : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public static readonly DependencyProperty CanCloseProperty = DependencyProperty.Register(nameof(CanClose), typeof(bool), typeof(TitleBar), new PropertyMetadata(false));
        public event EventHandler CloseButtonClicked;

        public bool CanClose
        {
            get { return (bool)GetValue(CanCloseProperty); }
            set { SetValue(CanCloseProperty, value); }
        }

        public TitleBar()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber, the host window found by Window.GetWindow is closed directly;
            // once any handler is attached, closing is left to that handler.
            if (CloseButtonClicked == null)
            {
                SystemCommands.CloseWindow(Window.GetWindow(this));
                return;
            }
            CloseButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
