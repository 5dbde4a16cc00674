/*
 * Holds the client's connection and login settings as one lazily loaded static instance and
 * exposes them through static properties. The first read of any such property loads it. On
 * Windows, the machine registry settings are overlaid by the current user's, and the API key and
 * secret are read from an encrypted data file. The login type then defaults to "p", and a stored
 * login is erased unless remember-me is on. Instance methods write a configured object back to the
 * machine registry, which UniversalSettingsExtensions later reads. Other helpers read single
 * registry flags and fall back to defaults.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using System.IO;
using FennoNo.SmartJobManager.Windows;
using System.Reflection;
using System.DirectoryServices.ActiveDirectory;
using FennoNo.SmartJobManager.Windows.External;
using Wsf.Crypto;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// Most flag fields are ints where nonzero means on. The static members read them through the
    /// single shared loaded copy.
    /// </summary>
    public class UniversalSettings
    {
        public const string RegistryFolderName = "AllaTia";

        /// <summary>
        /// This stays null until the first load, and stays null when the registry has no usable
        /// settings.
        /// </summary>
        [JsonIgnore]
        private static UniversalSettings _loadedSettings;
        public string SetupFennoNoAddress { get; set; }
        public int SetupPort { get; set; }
        public int SetupSsl { get; set; }
        public string SetupLoginType { get; set; }
        public int SetupAuthenticationType { get; set; }
        public int RememberMe { get; set; }
        public AuthInfo UserAuthInfo { get; set; }
        public int IdleClientTimeChecker { get; set; }
        public int ConnectAfterStart { get; set; }
        public int EnabledDeletePendingJobs { get; set; }
        public int AllowUnsecureCommunication { get; set; }
        public ServerSource ServerSourceType { get; set; }

        [JsonIgnore]
        private static UniversalSettings loadedSettings
        {
            get
            {
                // A null result is not cached, so while the registry lacks settings every read
                // repeats the whole load.
                if (_loadedSettings == null)
                {
                    LoadSettings();
                }
                return _loadedSettings;
            }
        }

        /// <summary>
        /// Only the Windows platform loads anything. On other platforms _loadedSettings stays null,
        /// and the ?.-guarded getters return false, 0 or Null. Exceptions are logged and swallowed,
        /// so callers may see no settings or a partly finished load.
        /// </summary>
        private static void LoadSettings()
        {
            try
            {
                log.Info("Loading the settings.");
                switch (Constants.CurrentPlatform)
                {
                    case Constants.Platforms.Windows:
                        LoadSettingsForWindows();
                        break;
                    default:
                        break;
                }
                // These steps run only after a successful load. If reading the API key file
                // throws, they are skipped, because the catch is reached first.
                if (_loadedSettings != null)
                {
                    if (string.IsNullOrEmpty(_loadedSettings.SetupLoginType))
                        _loadedSettings.SetupLoginType = "p";
                    // HasUserAuthenticationInfo reads through loadedSettings, which does not
                    // reload here because _loadedSettings is already set. Without remember-me, a
                    // login stored by an earlier session is deleted from storage and from memory
                    // on every load.
                    if (HasUserAuthenticationInfo && !RememberMeOption)
                        ResetUserAuthInfoSettings();
                }
            }
            catch (Exception exception)
            {
                log.Error("Error on load settings.", exception);
            }
        }

        private static void LoadSettingsForWindows()
        {
            // Settings come from the registry first, and then the API key and secret fill the
            // static properties, which are separate from the instance.
            _loadedSettings = UniversalSettingsExtensions.LoadWindowsRegisterSettings();
            LoadApiKeyAndSecretForWindows();
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(UniversalSettings));
        /// <summary>
        /// These plist paths back HasGlobalSettings and HasUserSettingsAvailable, which only test
        /// whether the files exist.
        /// </summary>
        private static readonly string SettingsPreferencesFile = Path.Combine("/Library/Preferences/", "cz.fennono.mdc.settings.plist");
        private static readonly string SettingsUserFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Preferences/cz.fennono.mdc.settings.plist");
        public static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/logs/MDC/DesktopClient.log");

        public static bool HasGlobalSettings
        {
            get
            {
                return File.Exists(SettingsPreferencesFile);
            }
        }

        public static bool HasUserSettingsAvailable
        {
            get
            {
                return File.Exists(SettingsUserFile);
            }
        }

        /// <summary>
        /// FennoNoAddress, Port and ServerSource use the settings without ?. and need a successful
        /// load, unlike the guarded getters. Their setters change only the in-memory copy.
        /// </summary>
        public static string FennoNoAddress
        {
            get { return loadedSettings.SetupFennoNoAddress; }
            set { loadedSettings.SetupFennoNoAddress = value; }
        }

        public static int Port
        {
            get { return loadedSettings.SetupPort; }
            set { loadedSettings.SetupPort = value; }
        }

        public static bool Ssl
        {
            // Convert.ToBoolean gives false for a null boxed int and true for any nonzero value,
            // so missing settings read as off. For example, SetupSsl 1 gives true.
            get { return Convert.ToBoolean(loadedSettings?.SetupSsl); }
        }

        public static string ApiKey { get; private set; }

        public static string ApiSecret { get; private set; }

        public static int IdleClientTime
        {
            // Missing settings give 0, because Convert.ToInt32 of null is 0.
            get { return Convert.ToInt32(loadedSettings?.IdleClientTimeChecker); }
        }

        public static bool IsEnabledDeletePendingJob
        {
            get { return Convert.ToBoolean(loadedSettings?.EnabledDeletePendingJobs); }
        }

        public static AuthenticationModes AuthenticationType
        {
            get
            {
                // The stored number is cast without a range check. A value of 1 means
                // Authentication, which VerifyAuthenticationType requires.
                if (loadedSettings == null)
                    return AuthenticationModes.Null;
                else
                    return (AuthenticationModes)loadedSettings.SetupAuthenticationType;
            }
        }

        public static ServerSource ServerSource
        {
            get { return loadedSettings.ServerSourceType; }
            set { loadedSettings.ServerSourceType = value; }
        }

        public static bool HasAuthenticationByPin
        {
            get { return VerifyAuthenticationType("p"); }
        }

        public static bool HasAuthenticationByUserAndPassword
        {
            get { return VerifyAuthenticationType("u"); }
        }

        public static bool HasAuthenticationByCard
        {
            get { return VerifyAuthenticationType("c"); }
        }

        public static bool RememberMeOption
        {
            get { return Convert.ToBoolean(loadedSettings?.RememberMe); }
        }

        public static bool ConnectToServerAfterStart
        {
            get { return Convert.ToBoolean(loadedSettings?.ConnectAfterStart); }
        }

        /// <summary>
        /// Login methods are enabled only when SetupAuthenticationType is 1. SetupLoginType is a
        /// string of letters, so "pu" turns on both HasAuthenticationByPin ("p") and
        /// HasAuthenticationByUserAndPassword ("u").
        /// </summary>
        private static bool VerifyAuthenticationType(string typeToVerify)
        {
            return loadedSettings != null
                   && loadedSettings.SetupAuthenticationType == 1
                   && loadedSettings.SetupLoginType.Contains(typeToVerify);
        }

        public static readonly byte[] Entropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// The file holds the "key:secret" text that SaveApiKeyAndSecretForWindows writes with
        /// Encrypt and Entropy. A missing file leaves both values null. A secret containing ':'
        /// keeps only the text before that colon. Text with no colon makes index 1 throw, which
        /// LoadSettings catches.
        /// </summary>
        private static void LoadApiKeyAndSecretForWindows()
        {
            var dataFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartJobManager", "data", "SmartJobManager.dat");
            if (File.Exists(dataFile))
            {
                string[] credentialsArray = File.ReadAllText(dataFile).Decrypt(Entropy).Split(':');
                ApiKey = credentialsArray[0];
                ApiSecret = credentialsArray[1];
            }
        }

        /// <summary>
        /// Moves the credentials file from its older place in the user profile to destFilePath,
        /// creating the target folder first. File.Move throws an IOException when a file already
        /// exists at destFilePath.
        /// </summary>
        private static void MigrateApiKeyOld(string destFilePath)
        {
            var credentialsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "com.fennono.smart-job-manager.credentials.plist");
            var destDir = Path.GetDirectoryName(destFilePath);
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }
            if (File.Exists(credentialsFile))
            {
                File.Move(credentialsFile, destFilePath);
            }
        }

        /// <summary>
        /// Uses the same "key:secret" layout as the Windows file but reads it with DecryptAes,
        /// after any older file has been moved into place.
        /// </summary>
        private static void LoadApiKeyAndSecretForMac()
        {
            var credentialsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/MDC/cz.fennono.mdc.credentials.conf");
            MigrateApiKeyOld(credentialsFile);
            if (File.Exists(credentialsFile))
            {
                string[] credentialsArray = File.ReadAllText(credentialsFile).DecryptAes(Entropy).Split(':');
                ApiKey = credentialsArray[0];
                ApiSecret = credentialsArray[1];
            }
        }

        /// <summary>
        /// Skipped when SetupAuthenticationType is 2 (MachineSession). Password and PIN are stored
        /// encrypted in the JSON and decrypted here, while user and card are used as stored.
        /// </summary>
        private static void LoadUserAuthInfoForMac()
        {
            var userAuthInfoFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "com.fennono.smart-job-manager.usersettings.plist");
            if (File.Exists(userAuthInfoFile) && _loadedSettings?.SetupAuthenticationType != 2)
            {
                AuthInfo authInfo = JsonConvert.DeserializeObject<AuthInfo>(File.ReadAllText(userAuthInfoFile));
                authInfo.Pwd = authInfo.Pwd?.DecryptAes(Entropy);
                authInfo.Pin = authInfo.Pin?.DecryptAes(Entropy);
                _loadedSettings.UserAuthInfo = authInfo;
            }
        }

        public static bool HasUserAuthenticationInfo
        {
            get
            {
                // A null UserAuthInfo triggers another read of the stored login, so a login saved
                // after startup is still found.
                if (loadedSettings?.UserAuthInfo == null)
                {
                    // Only the stored login is read again; the other settings stay as loaded.
                    if (Constants.CurrentPlatform == Constants.Platforms.Windows)
                    {
                        // LoadWindowsRegisterSettings builds a whole new settings object, and only
                        // its UserAuthInfo is kept. That value is null when the user key has no
                        // Login subkey.
                        if (_loadedSettings != null)
                            _loadedSettings.UserAuthInfo = UniversalSettingsExtensions.LoadWindowsRegisterSettings()?.UserAuthInfo;
                    }
                    else
                        LoadUserAuthInfoForMac();
                }

                // Overlap creates an AuthInfo for any Login subkey, even an empty one, so this can
                // be true while every field is empty.
                return loadedSettings?.UserAuthInfo != null;
            }
        }

        public static AuthInfo UserAuthenticationInfo
        {
            get
            {
                return loadedSettings?.UserAuthInfo;
            }
        }

        /// <summary>
        /// Erases the stored login, either the user registry Login subtree or the usersettings
        /// file, and then clears it in memory. The HasUserAuthenticationInfo check may first reload
        /// a login saved after start, so that login is cleared too.
        /// </summary>
        public static void ResetUserAuthInfoSettings()
        {
            if (HasUserAuthenticationInfo)
            {
                if (Constants.CurrentPlatform == Constants.Platforms.Windows)
                {
                    UniversalSettingsExtensions.DeleteUserWindowsSettings();
                }
                else 
                {
                    var userAuthInfoFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "com.fennono.smart-job-manager.usersettings.plist");
                    if (File.Exists(userAuthInfoFile))
                    {
                        File.Delete(userAuthInfoFile);
                    }
                }
               _loadedSettings.UserAuthInfo = null;
            }
        }

        /// <summary>
        /// The static values are set before the save, so they are in use even if the write throws.
        /// The save always goes to the Windows data file, and its folder is created when absent.
        /// </summary>
        public static void UpdateApiKeyAndSecret(string apiKey, string apiSecret)
        {
            ApiKey = apiKey;
            ApiSecret = apiSecret;
            SaveApiKeyAndSecretForWindows();
        }

        private static void SaveApiKeyAndSecretForWindows()
        {
            var credentialsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartJobManager", "data");
            if (!Directory.Exists(credentialsDir))
            {
                Directory.CreateDirectory(credentialsDir);
            }
            var credentialsFile = Path.Combine(credentialsDir, "SmartJobManager.dat");
            // LoadApiKeyAndSecretForWindows splits this "key:secret" form on ':'.
            var credentialsData = (ApiKey + ":" + ApiSecret).Encrypt(Entropy);
            File.WriteAllText(credentialsFile, credentialsData);
        }

        private static void SaveApiKeyAndSecretForMac()
        {
            var credentialsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/MDC/cz.fennono.mdc.credentials.conf");
            var credentialsData = (ApiKey + ":" + ApiSecret).EncryptAes(Entropy);
            File.WriteAllText(credentialsFile, credentialsData);
        }

        /// <summary>
        /// Only a string value of exactly "1" counts as allowed. A missing key or value, a
        /// non-string value (which "as string" turns into null), or a registry error all give
        /// false.
        /// </summary>
        public static bool IsUnsecureCommunicationAllowed()
        {
            try
            {
                var softwareRoot = $"Software\\{Constants.Branding}\\AllaTia\\Settings";
                var result = Registry.LocalMachine.OpenSubKey(softwareRoot, writable: false)?.GetValue("AllowUnsecureCommunication") as string;
                if (result != null)
                    return result == "1";
            }
            catch (Exception ex)
            {
                log.Warn("Reading from registry error", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns false without writing when log is null. Otherwise, any exception from the
        /// registry writes, such as lacking rights to HKLM, is logged and reported as false.
        /// </summary>
        public bool StoreInRegistry(ILog log)
        {
            if (log == null)
                return false;

            try
            {
                StoreInRegistry();
                log.Info("Setup finished successfully!");
            }
            catch (Exception exc)
            {
                log.Error("Setup failed!", exc);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every setting is written as a string, with ints as their text, because
        /// ToUniversalSettings casts each value to string before int.Parse. The empty Other subkey
        /// must exist, since ToUniversalSettings returns null without it and the whole Windows load
        /// then yields no settings.
        /// </summary>
        private void StoreInRegistry()
        {
            var softwareRoot = $"Software\\{Constants.Branding}\\AllaTia";
            RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(softwareRoot + @"\Settings", writable: true);
            if (settingsKey == null)
            {
                settingsKey = Registry.LocalMachine.CreateSubKey(softwareRoot + @"\Settings");
            }
            if (Registry.LocalMachine.OpenSubKey(softwareRoot + @"\Settings\Other", writable: true) == null)
                Registry.LocalMachine.CreateSubKey(softwareRoot + @"\Settings\Other");
            settingsKey.SetValue("AuthenticationType", SetupAuthenticationType, RegistryValueKind.String);
            settingsKey.SetValue("LoginType", SetupLoginType, RegistryValueKind.String);
            settingsKey.SetValue("RememberMe", RememberMe, RegistryValueKind.String);
            settingsKey.SetValue("ServerAddress", SetupFennoNoAddress, RegistryValueKind.String);
            settingsKey.SetValue("ServerPort", SetupPort, RegistryValueKind.String);
            settingsKey.SetValue("ServerSSL", SetupSsl, RegistryValueKind.String);
            settingsKey.SetValue("EnabledDeletePendingJobs", EnabledDeletePendingJobs, RegistryValueKind.String);
            settingsKey.SetValue("InactivityTimeout", IdleClientTimeChecker, RegistryValueKind.String);
            var softwareRootSubKey = Registry.LocalMachine.OpenSubKey(softwareRoot ?? "", writable: true);
            // Records the folder of the executing assembly and the entry assembly's version on the
            // root key, beside the Settings key.
            softwareRootSubKey.SetValue("Path", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            softwareRootSubKey.SetValue("Version", Assembly.GetEntryAssembly().GetName().Version);
        }

        /// <summary>
        /// These are the numeric values of SetupAuthenticationType stored in the registry.
        /// AuthenticationType returns Null when no settings are loaded.
        /// </summary>
        public enum AuthenticationModes
        {
            UserList = 0,
            Authentication = 1,
            MachineSession = 2,
            Null = 3
        }

        /// <summary>
        /// Uses the same rule as IsUnsecureCommunicationAllowed, reading LPMEnabled under
        /// Settings\LPM.
        /// </summary>
        public static bool IsSpsLpmEnabled()
        {
            try
            {
                var prefix = $"Software\\{Constants.Branding}\\AllaTia\\Settings\\LPM";
                var result = Registry.LocalMachine.OpenSubKey(prefix, writable: false)?.GetValue("LPMEnabled") as string;
                if (result != null)
                    return result == "1";
            }
            catch (Exception ex)
            {
                log.Warn("Reading from registry error", ex);
            }
            return false;
        }

        /// <summary>
        /// The value must be a string holding an integer, and it is cast to AccountingMode without
        /// a range check. For example, "0" becomes (AccountingMode)0. A missing value, text that is
        /// not a number, or a registry error falls back to Always.
        /// </summary>
        public static AccountingMode GetAccountingModeFromRegistry()
        {
            try
            {
                var prefix = $"Software\\{Constants.Branding}\\AllaTia\\Settings\\LPM";
                var result = Registry.LocalMachine.OpenSubKey(prefix, writable: false)?.GetValue("AccountingMode") as string;
                if (result != null)
                    if (int.TryParse(result, out int mode))
                        return (AccountingMode)mode;
            }
            catch (Exception ex)
            {
                log.Warn("Reading from registry error", ex);
            }
            return AccountingMode.Always;
        }

        /// <summary>
        /// Parses the same way as GetAccountingModeFromRegistry, but reads FbOfflineMode under
        /// Settings\FallbackPrinter.
        /// </summary>
        public static AccountingMode GetFbAccountingModeFromRegistry()
        {
            try
            {
                var prefix = $"Software\\{Constants.Branding}\\AllaTia\\Settings\\FallbackPrinter";
                var result = Registry.LocalMachine.OpenSubKey(prefix, writable: false)?.GetValue("FbOfflineMode") as string;
                if (result != null)
                    if (int.TryParse(result, out int mode))
                        return (AccountingMode)mode;
            }
            catch (Exception ex)
            {
                log.Warn("Reading from registry error", ex);
            }
            return AccountingMode.Always;
        }

        public static bool IsAppendDomainEnabled()
        {
            try
            {
                var prefix = $"Software\\{Constants.Branding}\\AllaTia\\Settings\\Other";
                var result = Registry.LocalMachine.OpenSubKey(prefix, writable: false)?.GetValue("AppendDomainToUsername") as string;
                if (result != null)
                    return result == "1";
            }
            catch (Exception ex)
            {
                log.Warn("Reading from registry error", ex);
            }
            return false;
        }

        public static string GetEnvironmentUser()
        {
            if(IsAppendDomainEnabled())
            {
                try
                {
                    return Environment.UserName + $"@{Domain.GetComputerDomain()}";
                }
                catch
                {
                    log.Warn("UPN format enabled, the workstation is not on the domain!");
                }
            }
            return Environment.UserName;
        }
    }

    /// <summary>
    /// Reads settings from the registry, where HKLM is the base and each HKCU value overrides its
    /// HKLM counterpart. HKCU's Login subkey holds the remembered login, and this class also writes
    /// and deletes that subkey.
    /// </summary>
    public static class UniversalSettingsExtensions
    {

        #region Constants

        /// <summary>
        /// These registry value names are shared by ToUniversalSettings and Overlap, and they match
        /// the names StoreInRegistry writes.
        /// </summary>
        private const string ServerAddress = "ServerAddress";
        private const string ServerPort = "ServerPort";
        private const string ServerSSL = "ServerSSL";
        private const string AuthenticationType = "AuthenticationType";
        private const string LoginType = "LoginType";
        private const string RememberMe = "RememberMe";
        private const string AlterServer = "AlterServer";
        private const string AlterServerCsvFile = "AlterServerTableInfo";
        private const string EnabledDeletePendingJobs = "EnabledDeletePendingJobs";
        private const string IdleClientTime = "InactivityTimeout";

        #endregion

        /// <summary>
        /// The first LoadWindowsRegisterSettings call sets this, so the key-presence diagnostics
        /// are logged only once per process.
        /// </summary>
        private static bool _logFirstApproach;

        #region Windows Settings

        private static readonly object _logLocker = new object();

        private static log4net.ILog _log;
        private static log4net.ILog Logger
        {
            get
            {
                // The logger is created lazily under a lock, so concurrent first uses share one
                // instance.
                lock (_logLocker)
                {
                    if (_log == null)
                        _log = LogManager.GetLogger(typeof(UniversalSettingsExtensions));
                    return _log;
                }
            }
        }

        public static void DeleteUserWindowsSettings()
        {
            var log = Logger;
            log.Debug("Deleting user settings on the registry");
            try
            {
                // GetSettings opens the key read-only, and OpenSubKey with an empty name reopens
                // that same key writable so Login can be deleted. The false argument means no
                // error when Login is absent, and any other failure is only logged.
                var baseKey = GetSettings(Registry.CurrentUser);
                using (var softwareSubKey = baseKey?.OpenSubKey("", true))
                    softwareSubKey?.DeleteSubKeyTree("Login", false);
            }
            catch (Exception e){ log.Error(e); }
        }

        /// <summary>
        /// Save to users' registry if it's possible
        /// </summary>
        /// <param name="info">Object filled by user</param>
        public static void StoreUserWindowsRegisterSettings(AuthInfo info)
        {
            var log = Logger;

            var osVersion = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
            log.Debug("Updating user settings on the registry");
            log.Debug("operation system version: " + osVersion);
            try
            {
                GetSettings(Registry.CurrentUser)?.Dispose();
                // CreateSubKey opens the Login key or creates it with any missing parents. Null
                // fields are written as empty strings, and Overlap later reads them back as string
                // values.
                using (var keyLogin = Registry.CurrentUser?.CreateSubKey(
                    $"Software\\{Constants.Branding}\\AllaTia\\Settings\\Login",
                    RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    keyLogin.SetValue("username", info.User ?? string.Empty);
                    keyLogin.SetValue("pwd", info.Pwd ?? string.Empty);
                    keyLogin.SetValue("pin", info.Pin ?? string.Empty);
                    keyLogin.SetValue("card", info.Card ?? string.Empty);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        /// <summary>
        /// Function Loads Users Settings from Registry, overload existing values from HKEY_LOCAL_MACHINE.
        /// </summary>
        /// <returns>New instance of Settings, If it was possible otherwise null.</returns>
        public static UniversalSettings LoadWindowsRegisterSettings()
        {
            // Settings stays null when anything throws, so any parse error in the HKLM values
            // makes the whole load log and return null.
            UniversalSettings settings = null;
            var log = Logger;

            // Records whether this is the first call before the flag is set, so only the first
            // load logs the null checks.
            bool logIt = !_logFirstApproach;
            if (!_logFirstApproach)
                _logFirstApproach = true;

            var osVersion = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
            log.Debug("operation system version: " + osVersion);
            try
            {
                var localMachine = Registry.LocalMachine;
                var currentUser = Registry.CurrentUser;
                LogIfTrue("hklm", localMachine, allowLog: logIt);
                LogIfTrue("hkcu", currentUser, allowLog: logIt);

                using (var baseUserKey = GetSettings(currentUser))
                {
                    using (var localMachineKey = GetSettings(localMachine))
                    {
                        LogIfTrue("currentUser", baseUserKey, allowLog: logIt);
                        LogIfTrue("localMachine", localMachineKey, allowLog: logIt);

                        // HKLM is required. Without its settings key, its Other subkey, or one of
                        // its required values, there are no settings at all, whatever HKCU holds.
                        // Returning here still disposes both keys through the using blocks.
                        var machineSettings = localMachineKey.ToUniversalSettings();
                        if (machineSettings == null)
                            return null;

                        // The user key may be null, and Overlap then returns the machine settings
                        // unchanged.
                        settings = machineSettings.Overlap(baseUserKey);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error on load settings.", ex);
            }
            return settings;
        }

        private static void LogIfTrue(string message, RegistryKey key, bool allowLog)
        {
            if(allowLog)
            {
                var isNullString = GetIsNullString(key);
                Logger.Debug($"{message}: {isNullString}");
            }
        }

        private static string GetIsNullString(RegistryKey key)
        {
            if(key == null)
                return "null";
            return "not null";
        }

        /// <summary>
        /// Tries the path under Software first and then the same path directly under the base key.
        /// Returns null when neither exists, and the caller disposes the returned key.
        /// </summary>
        private static RegistryKey GetSettings(RegistryKey baseKey)
        {
            var softwareRoot = $"Software\\{Constants.Branding}\\AllaTia\\Settings";
            var wowSoftwareRoot = $"{Constants.Branding}\\AllaTia\\Settings";
            Logger.Debug(softwareRoot);
            Logger.Debug(wowSoftwareRoot);
            RegistryKey settingsKey = baseKey.OpenSubKey(softwareRoot);
            RegistryKey wowSettingsKey = baseKey.OpenSubKey(wowSoftwareRoot);
            if (settingsKey == null)
            {
                settingsKey = wowSettingsKey;
            }
            return settingsKey;
        }

        /// <summary>
        /// Returns null unless the Other subkey exists. ServerPort, AuthenticationType, RememberMe,
        /// EnabledDeletePendingJobs and InactivityTimeout must be string values holding integers. A
        /// missing one makes int.Parse(null) throw ArgumentNullException, and a DWORD throws
        /// InvalidCastException; LoadWindowsRegisterSettings catches both. A missing ServerAddress
        /// leaves null.
        /// </summary>
        public static UniversalSettings ToUniversalSettings(this RegistryKey settingsKey)
        {
            if (settingsKey == null)
                return null;
            if (settingsKey.OpenSubKey("Other") == null)
                return null;

            return new UniversalSettings
            {
                SetupFennoNoAddress = (string)settingsKey.GetValue(ServerAddress),
                SetupPort = int.Parse((string)settingsKey.GetValue(ServerPort)),
                SetupAuthenticationType = int.Parse((string)settingsKey.GetValue(AuthenticationType)),
                SetupLoginType = (string)settingsKey.GetValue(LoginType, string.Empty),
                RememberMe = int.Parse((string)settingsKey.GetValue(RememberMe)),
                EnabledDeletePendingJobs = int.Parse((string)settingsKey.GetValue(EnabledDeletePendingJobs)),
                IdleClientTimeChecker = int.Parse((string)settingsKey.GetValue(IdleClientTime)),
                // StoreInRegistry writes no ConnectAfterStart, ServerSource or ServerSSL: missing is 0.
                ConnectAfterStart = int.Parse((string)settingsKey.GetValue("ConnectAfterStart", "0")),
                ServerSourceType = (ServerSource)int.Parse((string)settingsKey.GetValue("ServerSource", "0")),
                SetupSsl = int.Parse((string)settingsKey.GetValue(ServerSSL, "0")),
            };
        }

        /// <summary>
        /// Each value present in the user key replaces the machine value, and missing ones keep it.
        /// For example, HKLM ServerPort "443" with HKCU ServerPort "8443" gives 8443. A null key
        /// changes nothing, since every read goes through ?. and TryGetRegistryValue. The same
        /// object is modified and returned.
        /// </summary>
        public static UniversalSettings Overlap(this UniversalSettings settings, RegistryKey registerBaseKey)
        {
            string address;
            if (registerBaseKey.TryGetRegistryValue(ServerAddress, out address))
                settings.SetupFennoNoAddress = address;


            int port;
            if (registerBaseKey.TryGetRegistryValue(ServerPort, out port))
                settings.SetupPort = port;

            int ssl;
            if (registerBaseKey.TryGetRegistryValue(ServerSSL, out ssl))
                settings.SetupSsl = ssl;


            int authenticationType;
            if (registerBaseKey.TryGetRegistryValue(AuthenticationType, out authenticationType))
                settings.SetupAuthenticationType = authenticationType;

            string loginType;
            if (registerBaseKey.TryGetRegistryValue(LoginType, out loginType))
                settings.SetupLoginType = loginType;

            int rememberMe;
            if (registerBaseKey.TryGetRegistryValue(RememberMe, out rememberMe))
                settings.RememberMe = rememberMe;

            int enabledDeletePendingJobs;
            if (registerBaseKey.TryGetRegistryValue(EnabledDeletePendingJobs, out enabledDeletePendingJobs))
                settings.EnabledDeletePendingJobs = enabledDeletePendingJobs;

            int idleClientTime;
            if (registerBaseKey.TryGetRegistryValue(IdleClientTime, out idleClientTime))
                settings.IdleClientTimeChecker = idleClientTime;

            // Any Login subkey replaces UserAuthInfo with a fresh AuthInfo, even when it holds no
            // values. ToUniversalSettings never sets UserAuthInfo, so a remembered login comes
            // only from this key.
            using (var loginKey = registerBaseKey?.OpenSubKey("Login"))
            {
                if (loginKey != null)
                {
                    settings.UserAuthInfo = new AuthInfo();
                    string card;
                    if (loginKey.TryGetRegistryValue("card", out card))
                        settings.UserAuthInfo.Card = card;

                    string pin;
                    if (loginKey.TryGetRegistryValue("pin", out pin))
                        settings.UserAuthInfo.Pin = pin;

                    string pwd;
                    if (loginKey.TryGetRegistryValue("pwd", out pwd))
                        settings.UserAuthInfo.Pwd = pwd;

                    string username;
                    if (loginKey.TryGetRegistryValue("username", out username))
                        settings.UserAuthInfo.User = username;
                }
            }

            return settings;
        }


        /// <summary>
        /// Returns false with default(T) when the key or the value is missing. For string, the
        /// value is cast directly, so a DWORD throws InvalidCastException. For int, the value is
        /// parsed from its string, so "abc" throws FormatException. Any other T throws
        /// InvalidCastException.
        /// </summary>
        private static bool TryGetRegistryValue<T>(this RegistryKey settingsKey, string key, out T value)
        {
            value = default(T);
            var container = settingsKey?.GetValue(key);
            if (container == null)
                return false;

            if (typeof(T) == typeof(string))
            {
                value = (T)container;
                return true;
            }

            if (typeof(T) == typeof(int))
            {
                value = (T)(object)int.Parse((string)container);
                return true;
            }

            throw new InvalidCastException($"unexpected type of generic method: {typeof(T)}");
        }

        #endregion
    }
}
