/*
 * Loads the client's configuration from the local machine registry into one shared object, exposes
 * it through static properties, and can write it back. The first read of any static property goes
 * through Instance, which creates the object under a lock, fills it with LoadSettings and keeps it
 * until ResetSettings clears it. Many static getters turn stored integer flags into booleans or
 * scale values, multiplying the folder size by 1024² and the heartbeat timeout by 1000. Setters
 * change only the in-memory object, and StoreInRegistry must be called on it to persist them. SPS
 * credentials follow a separate path: they are encrypted into a file in the user's application
 * data folder and later read back into the cached id and password.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Wsf.Crypto;

namespace FennoNo.AllaTia.Library
{
    /// <summary>
    /// Process-wide settings cache: the static accessors all read and write one lazily loaded
    /// instance, kept under Software\&lt;Branding&gt;\AllaTia\Settings in HKLM and its
    /// FallbackPrinter, LPM, Storage and Other subkeys.
    /// </summary>
    public class UniversalSettings
    {
        /// <summary>
        /// This is a file name only; both credential methods combine it with the current user's
        /// ApplicationData folder, so each Windows user has a separate copy.
        /// </summary>
        private const string SpsCredentialsFile = "SPS.dat";
        /// <summary>
        /// Passed unchanged to both Encrypt and Decrypt, so the same bytes are used to write and to
        /// read the credentials file.
        /// </summary>
        public static readonly byte[] Entropy = new byte[] { 0, 0, 0, 0, 0, 0 };
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(UniversalSettings));
        public static readonly string SoftwareId = "SOFTWARE_ID_PLACEHOLDER";
        public static readonly string SoftwareSecret = "SOFTWARE_SECRET_PLACEHOLDER";

        /// <summary>
        /// Guards only the creation and the reset of _loadedSettings; reads and writes of the
        /// instance's properties happen outside it.
        /// </summary>
        private static object _universalSettingsLock = new object();

        #region Internal File Settings

        /// <summary>
        /// Null until the first Instance access and again after ResetSettings; every static
        /// accessor reaches the data through it.
        /// </summary>
        [JsonIgnore]
        private static UniversalSettings _loadedSettings;

        /// <summary>
        /// These instance properties mirror registry values; LoadSettings fills them and
        /// StoreInRegistry writes most of them back. Flags are kept as ints, and the static
        /// accessors treat any nonzero value as on.
        /// </summary>
        public string SetupFennoNoAddress { get; set; }
        public int SetupPort { get; set; }
        public int SetupLprPort { get; set; }
        public string SetupClientId { get; set; }
        public string SetupClientPassword { get; set; }
        public int ClientSpooling { get; set; }
        public int JobParser { get; set; }
        public ServerSource ServerSourceType { get; set; }
        public int LocalPrintMonitoring { get; set; }
        public int LocalPrintMonitoringParser { get; set; }
        public string[] LocalPrintMonitoringPorts { get; set; }
        public int AlterFallbackPrinter { get; set; }
        public int AccountJobAfter { get; set; }
        public int FallbackParseJob { get; set; }
        public OfflineMode FallbackOfflineMode { get; set; }
        public int FallbackPrinting { get; set; }
        public string FallbackPrinterAddress { get; set; }
        public int PrinterPort { get; set; }
        public string FallbackPrinterQueue { get; set; }
        public PrintDevice.PrintingProtocols PrinterProtocol { get; set; }
        public int JobExpirationInterval { get; set; }
        public int MaxJobStorageFolderSizeMb { get; set; }
        public int AppendDomainToUsername { get; set; }
        public int HeartBeatTimeout { get; set; }
        public string AlterServerTableInfo { get; set; }
        public int LastPrintersUsed { get; set; }
        /// <summary>
        /// Holds the inverse of the registry value AllowUnsecureCommunication; the value is negated
        /// both on load and on store.
        /// </summary>
        public bool ValidateCertificate { get; set; }
        public int SecurePrinting { get; set; }
        public int ConnectAfterStart { get; set; }
        public OfflineMode OfflineModeBehavior { get; set; }
        public int InactivityTimeout { get; set; }

        #endregion Internal File Settings

        [JsonIgnore]
        internal static UniversalSettings Instance
        {
            get
            {
                lock (_universalSettingsLock)
                {
                    if (_loadedSettings == null)
                    {
                        // The instance is kept only once it is loaded, so if LoadSettings throws,
                        // the exception reaches this caller and the next access reads again.
                        var settings = new UniversalSettings();
                        settings.LoadSettings();
                        _loadedSettings = settings;
                    }
                    // Applied on every access, not just after loading, so a zero heartbeat that is
                    // set later is also replaced by 60 the next time Instance is read; a negative
                    // value is kept.
                    if (_loadedSettings.HeartBeatTimeout == 0) { _loadedSettings.HeartBeatTimeout = 60; }
                }
                return _loadedSettings;
            }
        }

        /// <summary>
        /// Forces the next Instance access to read the registry again. Callers still holding the
        /// old object keep its values, and unsaved changes on it drop out of the shared cache.
        /// </summary>
        public static void ResetSettings()
        {
            lock (_universalSettingsLock)
            {
                _loadedSettings = null;
            }
        }

        public static bool RunRefreshServices { get; set; } = true;

        /// <summary>
        /// The setters here change only the cached object; nothing reaches the registry until
        /// StoreInRegistry is called on Instance.
        /// </summary>
        public static string FennoNoAddress
        {
            get { return Instance.SetupFennoNoAddress; }
            set { Instance.SetupFennoNoAddress = value; }
        }

        public static int Port
        {
            get { return Instance.SetupPort; }
            set { Instance.SetupPort = value; }
        }

        public static int LprPort
        {
            get { return Instance.SetupLprPort; }
            set { Instance.SetupLprPort = value; }
        }

        public static string ClientID
        {
            get { return Instance.SetupClientId; }
            set { Instance.SetupClientId = value; }
        }

        public static string ClientPassword
        {
            get { return Instance.SetupClientPassword; }
            set { Instance.SetupClientPassword = value; }
        }

        public static bool ClientSpool
        {
            // Convert.ToBoolean on an int is true for any nonzero value, so a stored 2 also counts
            // as enabled.
            get { return Convert.ToBoolean(Instance.ClientSpooling); }
        }

        public static bool SecurePrintSpool
        {
            get { return Convert.ToBoolean(Instance.SecurePrinting); }
        }

        public static bool JobParserEnabled
        {
            get { return Convert.ToBoolean(Instance.JobParser); }
        }

        public static bool LpmEnabled
        {
            get { return Convert.ToBoolean(Instance.LocalPrintMonitoring); }
        }

        public static OfflineMode OfflineModeBehaviour
        {
            get { return Instance.OfflineModeBehavior; }
        }

        public static int SjmInactivityTimeout
        {
            get { return Instance.InactivityTimeout; }
        }

        public static string[] LpmPorts
        {
            get { return Instance.LocalPrintMonitoringPorts; }
        }

        public static bool FallbackPrint
        {
            get
            {
                // Fallback printing counts only when one of the spooling modes is also on. For
                // example, FallbackPrinting 1 with ClientSpooling 0 and SecurePrinting 0 gives
                // false.
                return Convert.ToBoolean(Instance.FallbackPrinting) &&
                       (ClientSpool || SecurePrintSpool);
            }
        }

        public static bool AlterFallbackPrint
        {
            get { return Convert.ToBoolean(Instance.AlterFallbackPrinter); }
        }

        public static bool AccountJobAfterFallbackPrint
        {
            get { return Convert.ToBoolean(Instance.AccountJobAfter); }
        }

        public static ServerSource ServerSource
        {
            get { return Instance.ServerSourceType; }
            set { Instance.ServerSourceType = value; }
        }

        public static string FallbackAddress
        {
            get { return Instance.FallbackPrinterAddress; }
        }

        public static int ReleasePrinterPort
        {
            get { return Instance.PrinterPort; }
        }

        public static string FallbackQueue
        {
            get { return Instance.FallbackPrinterQueue; }
        }

        public static OfflineMode FbOfflineModeBehaviour
        {
            get { return Instance.FallbackOfflineMode; }
        }

        public static PrintDevice.PrintingProtocols ReleasePrinterProtocol
        {
            get { return Instance.PrinterProtocol; }
        }

        public static double MaxJobsFolderSize
        {
            // Scales by 1024², so a stored 500 gives 524,288,000 and a stored 0 gives 0.
            get { return (Instance.MaxJobStorageFolderSizeMb) * Math.Pow(1024, 2); }
        }

        public static TimeSpan JobExpirationTime
        {
            get
            {
                // A stored 0 falls back to seven days, so 0 gives 7 days and 3 gives 3 days; a
                // negative number is kept as a negative span.
                return TimeSpan.FromDays(Instance.JobExpirationInterval) != TimeSpan.FromDays(0) ?
                    TimeSpan.FromDays(Instance.JobExpirationInterval) :
                    TimeSpan.FromDays(7);
            }
        }

        public static bool AppendDomain
        {
            get { return Convert.ToBoolean(Instance.AppendDomainToUsername); }
        }

        public static int ClientSpoolingHeartBeatTimeout
        {
            // Multiplies by 1000; with the default of 60 that Instance supplies for a zero, this
            // returns 60000.
            get { return Instance.HeartBeatTimeout * 1000; }
        }

        public static int LastNPrinterUsed
        {
            get { return Instance.LastPrintersUsed; }
        }

        public static string CsvTableServerInfo
        {
            get { return Instance.AlterServerTableInfo; }
        }

        public static bool ConnectToServerAfterStart
        {
            get { return Convert.ToBoolean(Instance.ConnectAfterStart); }
        }

        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "Microsoft.Win32.RegistryKey.CreateSubKey(System.String)"),
         SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        public void LoadSettings()
        {
            try
            {
                // OpenSubKey returns null for a missing key. Any exception raised while reading is
                // logged and rethrown below, and Instance then leaves the cache empty.
                RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey("Software\\" + Constants.Branding + "\\AllaTia\\Settings");

                RegistryKey fallbackKey = settingsKey.OpenSubKey("FallbackPrinter");
                PrintDevice.PrintingProtocols printDevProtocol = PrintDevice.PrintingProtocols.Unknown;
                // If the text names no member, TryParse returns false and sets the out value to
                // the enum's default instead of throwing. StoreInRegistry writes the member name,
                // which this parse reads back.
                Enum.TryParse(fallbackKey.GetValueString("PrinterProtocol"), out printDevProtocol);

                RegistryKey lpmKey = settingsKey.OpenSubKey("LPM");
                RegistryKey storageKey = settingsKey.OpenSubKey("Storage");
                RegistryKey otherKey = settingsKey.OpenSubKey("Other");

                SetupFennoNoAddress = settingsKey.GetValueString("ServerAddress");
                SetupPort = settingsKey.GetValueInt("ServerPort");
                SetupLprPort = settingsKey.GetValueInt("ServerLPRPort");
                ClientSpooling = settingsKey.GetValueInt("ClientSpooling");
                SecurePrinting = settingsKey.GetValueInt("SecurePrinting");
                JobParser = settingsKey.GetValueInt("CsJobParserEnabled");
                // Casting an integer to an enum does no range check, so a number with no matching
                // member is kept as it is.
                ServerSourceType = (ServerSource)settingsKey.GetValueInt("ServerSource");
                ConnectAfterStart = settingsKey.GetValueInt("ConnectAfterStart");
                LastPrintersUsed = settingsKey.GetValueInt("LastNPrinterUsed");
                ValidateCertificate = !Convert.ToBoolean(settingsKey.GetValueInt("AllowUnsecureCommunication"));

                LocalPrintMonitoring = lpmKey.GetValueInt("LPMEnabled");
                LocalPrintMonitoringParser = lpmKey.GetValueInt("LPMJobParserEnabled");
                // Stored as one comma-separated string; an empty string splits into a single empty
                // entry. StoreInRegistry joins the array back together with commas.
                LocalPrintMonitoringPorts = lpmKey.GetValueString("LPMPorts").Split(',');
                OfflineModeBehavior = (OfflineMode)lpmKey.GetValueInt("AccountingMode");

                JobExpirationInterval = storageKey.GetValueInt("JobExpiration");
                MaxJobStorageFolderSizeMb = storageKey.GetValueInt("MaxJobStorageFolderSize");

                FallbackPrinting = fallbackKey.GetValueInt("FallbackEnabled");
                AlterFallbackPrinter = fallbackKey.GetValueInt("AlterFallbackPrinter");
                AccountJobAfter = fallbackKey.GetValueInt("AccountJobAfter");
                FallbackParseJob = fallbackKey.GetValueInt("ParseJob");
                FallbackOfflineMode = (OfflineMode)fallbackKey.GetValueInt("FbOfflineMode");
                FallbackPrinterAddress = fallbackKey.GetValueString("PrinterAddress");
                PrinterPort = fallbackKey.GetValueInt("PrinterPort");
                PrinterProtocol = printDevProtocol;
                FallbackPrinterQueue = fallbackKey.GetValueString("PrinterQueue");

                AppendDomainToUsername = otherKey.GetValueInt("AppendDomainToUsername");
                HeartBeatTimeout = otherKey.GetValueInt("HeartBeatTimeout");
                AlterServerTableInfo = otherKey.GetValueString("AlterServerTableInfo");

                // Read from the top Settings key rather than from a subkey.
                InactivityTimeout = settingsKey.GetValueInt("InactivityTimeout");

                settingsKey.Close();
                fallbackKey.Close();
                lpmKey.Close();
                storageKey.Close();
                otherKey.Close();
            }
            catch (Exception ex)
            {
                log.Info("Loading values from registry fail!", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Joins the id and secret as "id:secret", encrypts the result with Entropy and overwrites
        /// the file. Failures are only logged, so the caller gets no signal that storing failed.
        /// </summary>
        public static void StoreSpsCredentials(string clientId, string clientSecret)
        {
            try
            {
                var credentials = $"{clientId}:{clientSecret}";
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SpsCredentialsFile),
                    credentials.Encrypt(Entropy));
                log.Info("Credentials stored successfully!");
            }
            catch (Exception ex)
            {
                log.Error("Error while storing the credentials.", ex);
            }
        }

        /// <summary>
        /// Returns true only when the file exists and decrypts into text with at least one colon.
        /// The id and password then go into the cached Instance, which loads the registry settings
        /// first if needed, and they are not written to the registry.
        /// </summary>
        public static bool LoadSpsCredentials()
        {
            try
            {
                log.Info("Loading credentials!");
                var credentialsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SpsCredentialsFile);
                if (File.Exists(credentialsFilePath))
                {
                    var credentialsPlainText = File.ReadAllText(credentialsFilePath).Decrypt(Entropy);
                    // The id is the text before the first colon, and the password is the text
                    // between the first and second colons. With no colon, ClientID has already
                    // been set when index 1 throws, and the method returns false.
                    ClientID = credentialsPlainText.Split(':')[0];
                    ClientPassword = credentialsPlainText.Split(':')[1];
                    log.Info("Credentials loaded successfully!");
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error("Error while storing the credentials.", ex);
            }
            return false;
        }

        /// <summary>
        /// Writes the instance's values to HKLM, creating missing keys, and logs and rethrows any
        /// exception. Values not written here, such as ServerSource, SecurePrinting or
        /// InactivityTimeout, keep whatever the registry already holds.
        /// </summary>
        public void StoreInRegistry()
        {
            try
            {
                log.Info("Storing values in registry finished successfully!");
                string settingsRegPath = "Software\\" + Constants.Branding + "\\AllaTia";
                RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(settingsRegPath + "\\Settings", true);

                if (settingsKey == null)
                    settingsKey = Registry.LocalMachine.CreateSubKey(settingsRegPath + "\\Settings", true);

                // RegistryValueKind.String stores these ints as text.
                settingsKey.SetValue("ClientSpooling", ClientSpooling, RegistryValueKind.String);
                settingsKey.SetValue("CsJobParserEnabled", JobParser, RegistryValueKind.String);

                settingsKey.SetValue("ServerAddress", SetupFennoNoAddress);
                settingsKey.SetValue("ServerLPRPort", SetupLprPort, RegistryValueKind.String);
                settingsKey.SetValue("ServerPort", SetupPort, RegistryValueKind.String);
                settingsKey.SetValue("LastNPrinterUsed", LastPrintersUsed, RegistryValueKind.String);
                // Writes 1 when certificates are not validated and 0 when they are, the inverse of
                // what LoadSettings applies.
                settingsKey.SetValue("AllowUnsecureCommunication", Convert.ToInt16(!ValidateCertificate), RegistryValueKind.String);

                // Opens the parent AllaTia key, which exists once the Settings key below it does.
                // It records the executing assembly's folder and the entry assembly's version
                // there.
                RegistryKey spsKey = Registry.LocalMachine.OpenSubKey(settingsRegPath, true);
                spsKey.SetValue("Path", Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
                spsKey.SetValue("Version", System.Reflection.Assembly.GetEntryAssembly().GetName().Version);

                // Each subkey is opened writable and created when absent, so a first run on a
                // machine without these keys builds the whole tree.
                var fallbackPrint = settingsKey.OpenSubKey("FallbackPrinter", true);
                if (fallbackPrint == null)
                    fallbackPrint = settingsKey.CreateSubKey("FallbackPrinter", true);
                fallbackPrint.SetValue("AlterFallbackPrinter", AlterFallbackPrinter, RegistryValueKind.String);
                fallbackPrint.SetValue("FallbackEnabled", FallbackPrinting, RegistryValueKind.String);
                fallbackPrint.SetValue("PrinterAddress", FallbackPrinterAddress);
                fallbackPrint.SetValue("PrinterPort", PrinterPort, RegistryValueKind.String);
                // The enum is passed as an object, so it is stored as its member name, the form
                // that Enum.TryParse in LoadSettings expects.
                fallbackPrint.SetValue("PrinterProtocol", PrinterProtocol);
                fallbackPrint.SetValue("PrinterQueue", FallbackPrinterQueue);
                var lpm = settingsKey.OpenSubKey("LPM", true);
                if (lpm == null)
                    lpm = settingsKey.CreateSubKey("LPM", true);
                lpm.SetValue("LPMEnabled", LocalPrintMonitoring, RegistryValueKind.String);
                lpm.SetValue("LPMJobParserEnabled", LocalPrintMonitoringParser, RegistryValueKind.String);
                // String.Join throws ArgumentNullException if LocalPrintMonitoringPorts is null,
                // and the catch then logs and rethrows it.
                lpm.SetValue("LPMPorts", String.Join(",", LocalPrintMonitoringPorts));
                // Written as its number, which LoadSettings reads back.
                lpm.SetValue("AccountingMode", (int)OfflineModeBehavior, RegistryValueKind.String);

                var storage = settingsKey.OpenSubKey("Storage", true);
                if (storage == null)
                    storage = settingsKey.CreateSubKey("Storage", true);
                storage.SetValue("JobExpiration", JobExpirationInterval, RegistryValueKind.String);
                storage.SetValue("MaxJobStorageFolderSize", MaxJobStorageFolderSizeMb, RegistryValueKind.String);

                var other = settingsKey.OpenSubKey("Other", true);
                if (other == null)
                    other = settingsKey.CreateSubKey("Other", true);
                other.SetValue("AppendDomainToUsername", AppendDomainToUsername, RegistryValueKind.String);
                // HeartBeatTimeout is written as it is held, so a 60 that Instance supplied for a
                // stored 0 is saved as 60.
                other.SetValue("HeartBeatTimeout", HeartBeatTimeout, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                log.Info("Error during storing values in registry!", ex);
                throw ex;
            }
        }
    }
}
