/*
 * Shows a small window where the user types a fallback printer address for a print job and sends
 * it back over a broadcast channel. The constructor fills the display texts, queues placement in
 * the screen's bottom-right corner and pre-fills the box from the saved configuration file. Print
 * or the Enter key saves a changed address and replies with it, while Close replies with a
 * failure; both hide the window. PrintButtonEnabled follows the text box, and its change is
 * announced on each key press and edit.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using log4net;
using Newtonsoft.Json;
using AllaTia.FallBackSettings.Languages;
using XDMessaging;

namespace AllaTia.FallBackSettings
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MainWindow));
        private static XDMessagingClient client = new XDMessagingClient();
        public static readonly WindowsTranslationProvider resources = new WindowsTranslationProvider();

        private string _iconPath;

        public string IconPath
        {
            get
            {
                return _iconPath;
            }
            set
            {
                _iconPath = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(IconPath)));
            }
        }

        private string _appTitle;

        public string AppTitle
        {
            get
            {
                return this._appTitle;
            }
            set
            {
                this._appTitle = value;
                if (this.PropertyChanged == null)
                    return;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(AppTitle)));
            }
        }

        private string _reachedOutServerMessage;

        public string ReachedOutServerMessage
        {
            get
            {
                return this._reachedOutServerMessage;
            }
            set
            {
                this._reachedOutServerMessage = value;
                if (this.PropertyChanged == null)
                    return;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(ReachedOutServerMessage)));
            }
        }

        private string _jobToDisplay;

        public string JobToDisplay
        {
            get
            {
                return this._jobToDisplay;
            }
            set
            {
                this._jobToDisplay = value;
                if (this.PropertyChanged == null)
                    return;
                this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(JobToDisplay)));
            }
        }

        /// <summary>
        /// Full path of the saved manual-entry file, set in the constructor; it is a different file
        /// from the last-used window's.
        /// </summary>
        private string CfgFile { get; set; }

        /// <summary>
        /// Address read at startup; saving is skipped when the new address equals it. Null when no
        /// file existed or reading failed.
        /// </summary>
        private PrinterSettings LoadedFbPrinterSettings { get; set; }

        /// <summary>
        /// True only when the box holds something other than whitespace; since it is computed, it
        /// relies on the change notifications raised by hand below.
        /// </summary>
        public bool PrintButtonEnabled
        {
            get
            {
                return !string.IsNullOrEmpty(textPrinterIp.Text) && !string.IsNullOrWhiteSpace(textPrinterIp.Text);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IXDBroadcaster Broadcaster { get; set; }

        public MainWindow(string jobName)
        {
            var workingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            this.DataContext = this;
            this.IconPath = Path.Combine(workingDirectory, @"Icons\" + Constants.BrandIcon);
            this.AppTitle = resources.GetString("ApplicationTitle");
            this.ReachedOutServerMessage = resources.GetString("ServerNotReached");
            this.JobToDisplay = AllaTia.FallBackSettings.Properties.Resources.Job + ": " + jobName;
            // Must come before the file loading below, which writes to textPrinterIp.
            InitializeComponent();
            // Only queues the placement; it runs once layout has given the window its size.
            CalculatePosition();
            Broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);

            try
            {
                var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS");

                if (!Directory.Exists(localAppData))
                {
                    Directory.CreateDirectory(localAppData);
                }

                // Written by GetFbPrinterSettings whenever the submitted address differs from the
                // loaded one.
                CfgFile = Path.Combine(localAppData, "FbPrinterConfig.json");

                if (File.Exists(CfgFile))
                {
                    log.Info("Loading configuration file:" + CfgFile);

                    using (StreamReader r = new StreamReader(CfgFile))
                    {
                        string json = r.ReadToEnd();
                        LoadedFbPrinterSettings = JsonConvert.DeserializeObject<PrinterSettings>(json);
                    }
                    textPrinterIp.Text = LoadedFbPrinterSettings.PrinterAddress;
                    // Announced so that bindings re-read PrintButtonEnabled after the box was
                    // filled from the saved file.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintButtonEnabled)));
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("Error while loading the last printer selected. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Tells the waiting process that no address was chosen and hides the window without
        /// writing the file.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            log.Info("Application closed, no settings stored.");
            this.Broadcaster.SendToChannel("SpsFallBackNotificationReturnFail", "true");
            Hide();
        }

        /// <summary>
        /// Does nothing for a blank box, so Enter or Print with only spaces leaves the window open.
        /// Otherwise it trims the text, saves it when it differs from the loaded address, sends it
        /// on the reply channel even if saving failed, and hides the window. A loaded address and a
        /// typed copy with surrounding spaces compare equal after trimming, so the file is not
        /// rewritten.
        /// </summary>
        private void GetFbPrinterSettings()
        {
            if (string.IsNullOrEmpty(textPrinterIp.Text) || string.IsNullOrWhiteSpace(textPrinterIp.Text)) { return; }
            PrinterSettings selectedPrinter = new PrinterSettings
            {
                PrinterAddress = textPrinterIp.Text.Trim()
            };

            try
            {
                if (selectedPrinter.PrinterAddress != LoadedFbPrinterSettings?.PrinterAddress)
                {
                    selectedPrinter.SaveAsJsonTo(this.CfgFile);
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("Error while storing the config file {0} to file {1}. {2}", textPrinterIp.Text, this.CfgFile, ex.Message);
            }

            this.Broadcaster.SendToChannel("SpsFallBackNotificationReturn", selectedPrinter.PrinterAddress ?? "");
            Hide();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            GetFbPrinterSettings();
        }

        private void TextPrinterIp_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyDown comes before the key's text reaches the box, so this reflects the previous
            // text; textPrinterIp_TextChanged announces again after the edit.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintButtonEnabled)));
            // Only Enter submits; other keys just refresh the notification.
            if (e.Key != Key.Return) return;
            GetFbPrinterSettings();
        }

        /// <summary>
        /// Places the window in the work area's bottom-right corner; it is queued at Background
        /// priority so that ActualWidth and ActualHeight are set by the time it runs.
        /// </summary>
        private void CalculatePosition()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                // WorkArea is already in device-independent units, as Left and Top are.
                var workingArea = SystemParameters.WorkArea;
                var corner = new System.Windows.Point(workingArea.Right, workingArea.Bottom);

                this.Left = corner.X - this.ActualWidth;
                this.Top = corner.Y - this.ActualHeight;
            }));
        }

        private void textPrinterIp_TextChanged(object sender, TextChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrintButtonEnabled)));
        }
    }
}
