/*
 * Shows a small window listing the printers the current user last used, read from a per-user CSV
 * file, and sends the chosen printer's address back over a broadcast channel. The constructor
 * loads the saved last choice, reads the CSV, marks the saved printer as selected and pings every
 * printer once. Its ThereIsPrintersAvailable result tells the caller whether to show the window at
 * all. Once the window is loaded, a timer repeats the ping check every three seconds. Print saves
 * a changed choice and replies with its address, while Close replies with a failure; both stop the
 * timer and hide the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CsvHelper;
using CsvHelper.Configuration;
using log4net;
using Newtonsoft.Json;
using AllaTia.FallBackSettings.Languages;
using AllaTia.FallBackSettings.Models;
using AllaTia.FallBackSettings.Properties;
using XDMessaging;
using Timer = System.Timers.Timer;

namespace AllaTia.FallBackSettings
{
    public partial class LastUsedPrintersFallback : Window, INotifyPropertyChanged
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LastUsedPrintersFallback));
        private static XDMessagingClient client = new XDMessagingClient();
        public static readonly WindowsTranslationProvider resources = new WindowsTranslationProvider();

        private List<FennoNoPrinter> _printers;

        public List<FennoNoPrinter> Printers
        {
            get
            {
                return _printers;
            }
            set
            {
                _printers = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(Printers)));
            }
        }

        private FennoNoPrinter _selectedPrinter;

        public FennoNoPrinter SelectedPrinter
        {
            get
            {
                return _selectedPrinter;
            }
            set
            {
                _selectedPrinter = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(SelectedPrinter)));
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

        private string _iconPath;

        public string IconPath
        {
            get
            {
                return this._iconPath;
            }
            set
            {
                this._iconPath = value;
                if (this.PropertyChanged == null)
                    return;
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
        /// Starts true and is set false when loading throws or a ping round finds no active
        /// printer; nothing here sets it back to true.
        /// </summary>
        public bool ThereIsPrintersAvailable { get; set; } = true;

        private bool _isPrintEnabled;

        /// <summary>
        /// Loaded sets it false and an availability check with no active printer clears it; the
        /// Print button itself is enabled directly in the selection handler.
        /// </summary>
        public bool IsPrintEnabled
        {
            get
            {
                return this._isPrintEnabled;
            }
            set
            {
                this._isPrintEnabled = value;
                if (this.PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(IsPrintEnabled)));
            }
        }

        private readonly string FallbackLastUsedPrintersFile = "printers.csv";
        /// <summary>
        /// Holds only the address of the last printer printed to, kept apart from the manual-entry
        /// window's file.
        /// </summary>
        private readonly string FallbackConfigurationFileName = "FbLastUsedPrinter.json";
        private string ConfigurationFile { get; set; }

        /// <summary>
        /// Settings read at startup; Print compares against their address so an unchanged choice is
        /// not rewritten. Null when no file existed or reading failed.
        /// </summary>
        private PrinterSettings LoadedFbPrinterSettings { get; set; }

        public IXDBroadcaster Broadcaster { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Built disabled here, enabled on Loaded and disabled again by Close and Print.
        /// </summary>
        private Timer refreshPrinterAvailability = new Timer();

        public LastUsedPrintersFallback(string jobName)
        {
            // Set before InitializeComponent so the XAML bindings pick up the values loaded below.
            this.DataContext = this;
            this.JobToDisplay = AllaTia.FallBackSettings.Properties.Resources.Job + ": " + jobName;

            try
            {
                // Must run before the CSV is read: it seeds SelectedPrinter from the saved file,
                // which the loop below matches against the list.
                CreateConfigurationFile();

                var printers = ReadPrintersCSVContent();

                // The saved printer carries only an address, so it is matched by address and given
                // that row's Id, because the selection handler compares printers by Id. With a
                // saved address equal to the second row's, row 2 is marked and SelectedPrinter.Id
                // becomes 2.
                if (SelectedPrinter != null)
                {
                    foreach (var p in printers)
                    {
                        if (p.IpAddress == SelectedPrinter.IpAddress)
                        {
                            p.IsSelected = true;
                            SelectedPrinter.Id = p.Id;
                            break;
                        }
                    }
                }

                Printers = printers;

                // Pings once now, synchronously, so the availability flag is settled before the
                // caller decides to show the window; each unreachable printer can add up to about
                // a second.
                CheckPrinterAvailability(null, null);
            }
            catch (Exception ex)
            {
                log.Error("Error loading last used printers. ", ex);
                ThereIsPrintersAvailable = false;
            }

            InitializeComponent();

            // Replies go through this broadcaster; App also uses it to report that no printers are
            // available.
            Broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);

            Loaded += this.LastUsedPrintersFallback_Loaded;

            refreshPrinterAvailability.Interval = 3000;
            refreshPrinterAvailability.Elapsed += CheckPrinterAvailability;
            refreshPrinterAvailability.AutoReset = true;
            refreshPrinterAvailability.Enabled = false;
        }

        /// <summary>
        /// Ensures the shared SPS data directory exists and, when the last-used file is present,
        /// loads it and seeds SelectedPrinter with its address. Any failure is logged as a warning
        /// and leaves SelectedPrinter null, so the first listed printer is picked on load instead.
        /// </summary>
        private void CreateConfigurationFile()
        {
            try
            {
                var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS");

                if (!Directory.Exists(localAppData))
                {
                    Directory.CreateDirectory(localAppData);
                }

                ConfigurationFile = Path.Combine(localAppData, FallbackConfigurationFileName);

                if (File.Exists(ConfigurationFile))
                {
                    log.Info("Loading configuration file:" + ConfigurationFile);

                    using (StreamReader r = new StreamReader(ConfigurationFile))
                    {
                        string json = r.ReadToEnd();
                        LoadedFbPrinterSettings = JsonConvert.DeserializeObject<PrinterSettings>(json);
                    }

                    SelectedPrinter = new FennoNoPrinter { IpAddress = LoadedFbPrinterSettings.PrinterAddress };
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("Error while loading the last printer selected. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Runs after the window is shown: fills the display texts, starts the timer and, when
        /// nothing is selected, picks the first printer through the selection handler, which also
        /// enables Print. It unhooks itself so a later Loaded does not repeat this.
        /// </summary>
        private void LastUsedPrintersFallback_Loaded(object sender, RoutedEventArgs e)
        {
            var workingDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            this.ReachedOutServerMessage = resources.GetString("ServerNotReached");
            this.IconPath = Path.Combine(workingDirectory, @"Icons\" + Constants.BrandIcon);
            this.AppTitle = resources.GetString("ApplicationTitle");

            this.refreshPrinterAvailability.Enabled = true;
            this.IsPrintEnabled = false;

            if (SelectedPrinter == null)
            {
                PrintersListView.SelectedItem = this.Printers?.FirstOrDefault();
                // Called by hand with null event args; the handler only uses the sender.
                PrintersListView_SelectionChanged(PrintersListView, null);
            }

            PrintersListView.Focus();
            Loaded -= LastUsedPrintersFallback_Loaded;
            this.CalculatePosition();
        }

        /// <summary>
        /// Reports failure to the waiting process, stops pinging and hides the window; the window
        /// is not closed, and App builds a new one for the next message.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            log.Info("Last Used Printers Application closed.");

            Broadcaster.SendToChannel("SpsFallBackNotificationReturnFail", "true");
            this.refreshPrinterAvailability.Enabled = false;
            Hide();
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // The availability check may drop the selection while Print is still enabled; that
            // click answers as Close does.
            if (SelectedPrinter == null)
            {
                CloseBtn_Click(sender, e);
                return;
            }

            PrinterSettings selectedPrinterSettings = new PrinterSettings
            {
                PrinterAddress = SelectedPrinter.IpAddress
            };

            try
            {
                // Writes only when the address changed; with no loaded settings the
                // null-conditional yields null, so any non-null address is saved.
                if (selectedPrinterSettings.PrinterAddress != LoadedFbPrinterSettings?.PrinterAddress)
                {
                    selectedPrinterSettings.SaveAsJsonTo(this.ConfigurationFile);
                }
            }
            catch (Exception ex)
            {
                log.WarnFormat("Error while storing the config file {0} to file {1}. {2}", SelectedPrinter.IpAddress, this.ConfigurationFile, ex.Message);
            }

            // Sent even when saving failed; a null address goes out as an empty string.
            Broadcaster.SendToChannel("SpsFallBackNotificationReturn", selectedPrinterSettings.PrinterAddress ?? "");
            this.refreshPrinterAvailability.Enabled = false;
            Hide();
        }

        /// <summary>
        /// Keeps each printer's IsSelected flag in step with the list view: clears the first
        /// flagged printer, reads the view's selected item, enables Print when there is one and
        /// flags the printer with the same Id. Printers is reassigned to the same list so that
        /// bindings get a change notification.
        /// </summary>
        private void PrintersListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var newPrinters = this.Printers;

            foreach (var printer in newPrinters)
            {
                if (printer.IsSelected)
                {
                    printer.IsSelected = false;
                    break;
                }
            }

            this.Printers = newPrinters;

            SelectedPrinter = (sender as ListView).SelectedItem as FennoNoPrinter;
            PrintButton.IsEnabled = SelectedPrinter != null;

            if (SelectedPrinter != null)
            {
                foreach (var printer in newPrinters)
                {
                    if (printer.Id == SelectedPrinter.Id)
                    {
                        printer.IsSelected = true;
                        break;
                    }
                }
            }

            this.Printers = newPrinters;
        }

        /// <summary>
        /// Reads the last-used printers CSV from the shared SPS data directory, in a folder named
        /// after the Windows user. The first record is taken as the header and each later row
        /// becomes a printer numbered from 1 in file order, so three data rows get Ids 1, 2 and 3.
        /// A missing file throws from the StreamReader, which the constructor catches.
        /// </summary>
        private List<FennoNoPrinter> ReadPrintersCSVContent()
        {
            var userName = Environment.UserName;

            var fullFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SPS",
                "Users",
                userName,
                FallbackLastUsedPrintersFile);

            log.Info("Reading CSV file from ->" + fullFilePath);

            List<FennoNoPrinter> printers = new List<FennoNoPrinter>();

            using (var reader = new StreamReader(fullFilePath))
            {
                using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                {
                    csv.Configuration.Delimiter = ",";
                    csv.Configuration.IgnoreBlankLines = true;
                    csv.Configuration.TrimOptions = TrimOptions.Trim;
                    // Turning these callbacks off stops CsvHelper from raising errors when
                    // expected headers or fields are missing.
                    csv.Configuration.HeaderValidated = null;
                    csv.Configuration.MissingFieldFound = null;

                    csv.Read();
                    csv.ReadHeader();

                    int id = 1;
                    while (csv.Read())
                    {
                        // Fields are read by header name; after trimming, a Location of only
                        // spaces also counts as empty.
                        var record = new FennoNoPrinter()
                        {
                            Id = id,
                            Name = csv.GetField("DeviceName"),
                            IpAddress = csv.GetField("IpAddress"),
                            Location = csv.GetField("Location"),
                            IsLocationEmpty = string.IsNullOrEmpty(csv.GetField("Location")),
                            IsSelected = false
                        };

                        printers.Add(record);
                        id = id + 1;
                    }
                }
            }

            return printers;
        }

        private void CalculatePosition()
        {
            // Queued at Background priority so it runs after layout, when ActualWidth and
            // ActualHeight are known.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                // WorkArea is already in device-independent units, as Left and Top are.
                var workingArea = SystemParameters.WorkArea;
                var corner = new System.Windows.Point(workingArea.Right, workingArea.Bottom);

                // A work area ending at 1920×1040 and a 300×200 window give Left 1620 and Top 840.
                this.Left = corner.X - this.ActualWidth;
                this.Top = corner.Y - this.ActualHeight;
            }));
        }

        /// <summary>
        /// Pings every printer once with a one-second timeout and records Available or Unavailable
        /// text and an IsActive flag; a ping that throws, for example on a malformed address,
        /// counts as unavailable. Runs from the constructor and on each timer tick.
        /// </summary>
        private void CheckPrinterAvailability(object source, System.Timers.ElapsedEventArgs e)
        {
            var checkedPrinters = new List<FennoNoPrinter>();

            foreach (var printer in Printers)
            {
                try
                {
                    var ping = new Ping();
                    var pingAnswer = ping.Send(printer.IpAddress, 1000);

                    printer.IsActive = pingAnswer.Status == IPStatus.Success;
                    if (pingAnswer.Status == IPStatus.Success)
                    {
                        printer.Status = AllaTia.FallBackSettings.Properties.Resources.Available;
                        printer.IsActive = true;
                    }
                    else
                    {
                        printer.Status = AllaTia.FallBackSettings.Properties.Resources.Unavailable;
                        printer.IsActive = false;
                    }
                }
                catch (Exception)
                {
                    printer.Status = AllaTia.FallBackSettings.Properties.Resources.Unavailable;
                    printer.IsActive = false;
                }
                finally
                {
                    // Placed in finally so every printer stays in the new list, in its original
                    // order, whatever the ping did.
                    checkedPrinters.Add(printer);
                }
            }
            this.Printers = checkedPrinters;

            // Also true for an empty list: a CSV with only a header gives no printers, so the
            // window counts as having none. Clearing SelectedPrinter makes a later Print click
            // behave like Close.
            if (!Printers.Any(printer => printer.IsActive))
            {
                ThereIsPrintersAvailable = false;
                SelectedPrinter = null;
                IsPrintEnabled = false;
            }
        }
    }
}
