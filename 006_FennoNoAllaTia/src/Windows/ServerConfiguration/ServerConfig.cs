/*
 * Chooses which server the service connects to, then refreshes its credentials and logs its
 * configuration. RefreshUpdateServerSettings is the entry point and works under a lock. Depending
 * on UniversalSettings.ServerSource, it either reuses a cached address or asks the central server
 * for the site of one of the machine's IPv4 addresses. Otherwise it loads a CSV table of subnets
 * and takes the first row whose subnet contains a local address. Both routes write the chosen
 * address and port into the static UniversalSettings and then call RefreshSettings. EncryptCsvFile
 * encrypts a file in place unless it already decrypts.
 */
using CsvHelper;
using CsvHelper.Configuration;
using log4net;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.ApiCaller;
using FennoNo.AllaTia.Windows.AllaTia.Library.ApiModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Wsf.Crypto;

namespace FennoNo.AllaTia.Windows.ServerConfiguration
{
    /// <summary>
    /// One row of the server CSV; columns are matched to these property names case-insensitively
    /// after trimming.
    /// </summary>
    class ServerConfig
    {
        public string Subnet { get; set; }
        public string ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public int LPRPort { get; set; }
    }

    public class ServerSettingsHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ServerSettingsHelper));
        /// <summary>
        /// Stays null if the CSV could not be read, because the constructor logs the error instead
        /// of throwing.
        /// </summary>
        private readonly List<ServerConfig> serversSettings;
        /// <summary>
        /// Serializes RefreshUpdateServerSettings so two refreshes do not interleave their writes
        /// to the static UniversalSettings.
        /// </summary>
        private static object _updateServerSettingsLock = new object();

        public ServerSettingsHelper(string csvServerConfigPath)
        {
            try
            {

                log.Info($"Loading server table information from file {csvServerConfigPath}");
                using (var reader = new StreamReader(csvServerConfigPath))
                using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
                {

                    csv.Configuration.Delimiter = ",";
                    csv.Configuration.IgnoreBlankLines = true;
                    csv.Configuration.TrimOptions = TrimOptions.Trim;
                    // Applied to both header text and property names, so a header such as "
                    // SERVERPORT " matches ServerPort.
                    csv.Configuration.PrepareHeaderForMatch = (header, index) => header.ToLower().Trim();

                    serversSettings = csv.GetRecords<ServerConfig>().ToList();
                }
            }
            catch (Exception e)
            {
                log.Error($"Error while loading the csv file: {e.Message}");
            }
        }

        private ServerConfig GetServer(string clientIpAddress)
        {
            foreach (var item in serversSettings)
            {

                var ipNetwork = System.Net.IPNetwork.Parse(item.Subnet);
                var ipAddress = IPAddress.Parse(clientIpAddress);

                if (ipNetwork.Contains(ipAddress))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when a row matched and the refresh completed; no match or any
        /// exception gives false.
        /// </summary>
        public bool UpdateServerSettings(string clientIpAddress)
        {

            try
            {
                log.Info($"Detecting server for {clientIpAddress}");

                var server = GetServer(clientIpAddress);

                if (server == null)
                {
                    return false;
                }

                UniversalSettings.FennoNoAddress = server.ServerAddress;
                UniversalSettings.Port = server.ServerPort;
                UniversalSettings.LprPort = server.LPRPort;

                log.Info($"Updating the settings to connect to the new server: {server.ServerAddress}");

                // Runs after the assignments, so credential registration and the logged
                // configuration use the newly chosen server.
                RefreshSettings();
            }
            catch (Exception e)
            {
                log.Error("Updating the settings failed! Service is running with default settings (from registry).", e);
                return false;
            }
            return true;
        }

        private static void RegisterSPSClient()
        {
            log.Debug($"Getting the client credentials from the server: {UniversalSettings.FennoNoAddress}");
            try
            {
                // The ready flag is cleared before new credentials are requested; any failure is
                // only logged, so callers carry on.
                FennoNoApiCaller._credentialsReady = false;
                FennoNoApiCaller.Caller.UpdateSpsCredentials();
                log.Debug("Client credentials successfully created!");
            }
            catch (Exception e)
            {
                log.Error("Error while getting the client credentials from the server", e);
            }
        }

        public static void UpdateCredentials(bool force = false)
        {
            // The single '|' evaluates both sides, so LoadSpsCredentials always runs, even when
            // force is true. Registration follows when loading fails or force is set.
            if (!UniversalSettings.LoadSpsCredentials() | force)
            {
                RegisterSPSClient();
            }
        }

        public static void RefreshSettings()
        {
            UpdateCredentials();
            // The JSON round trip builds a separate object, so masking the password does not touch
            // the live settings.
            var loggedSettings = JsonConvert.DeserializeObject<UniversalSettings>(JsonConvert.SerializeObject(UniversalSettings.Instance));
            loggedSettings.SetupClientPassword = String.IsNullOrEmpty(loggedSettings.SetupClientPassword) ? string.Empty : "******";
            log.Info("New Service Configuration: \n\r" + JsonConvert.SerializeObject(loggedSettings, Formatting.Indented));
        }

        /// <summary>
        /// Returns every address of the local host name, including IPv6 and loopback, so callers
        /// filter the list.
        /// </summary>
        private static IPAddress[] LocalIPAddress()
        {
            int attempts = 0;

            // Polls up to three times with 2-second sleeps, and throws if the network is still
            // unavailable after the last one.
            while (!NetworkInterface.GetIsNetworkAvailable() && attempts < 3)
            {
                attempts++;
                Thread.Sleep(2000);
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                throw new Exception("No network connection is available.");
            }

            var host = Dns.GetHostEntry(Dns.GetHostName());
            return host.AddressList;
        }


        /// <summary>
        /// With force, credentials are marked not ready, the settings are reset and the cache is
        /// bypassed.
        /// </summary>
        public static void RefreshUpdateServerSettings(bool force = false)
        {
            lock (_updateServerSettingsLock)
            {
                var settingsUpdated = false;
                if (force)
                {
                    FennoNoApiCaller._credentialsReady = false;
                    UniversalSettings.ResetSettings();
                }

                // A source other than CentralServer or CsvFile leaves the settings as they are.
                if (UniversalSettings.ServerSource == ServerSource.CentralServer)
                {
                    if (CacheHelper.IsCached() && !force)
                    {
                        log.Info("Loading Site settings from the cache!");
                        var cacheData = CacheHelper.GetDataFromCache();
                        if (cacheData != null)
                        {
                            UniversalSettings.FennoNoAddress = cacheData.Split(':')[0];
                            UniversalSettings.Port = Convert.ToInt32(cacheData.Split(':')[1]);
                            // After the switch to StandAlone, a later call without force runs no
                            // discovery.
                            UniversalSettings.ServerSource = ServerSource.StandAlone;
                        }
                    }
                    else
                    {
                        log.Info($"Starting the update server settings from Central Server:{UniversalSettings.FennoNoAddress}");
                        try
                        {
                            foreach (var addr in LocalIPAddress())
                            {
                                if (addr.AddressFamily == AddressFamily.InterNetwork && !addr.ToString().Contains("127.0.0.1"))
                                {
                                    // .Result blocks this thread, with the lock held, until the
                                    // query ends; its failures arrive as an AggregateException
                                    // caught below.
                                    var sites = FennoNoApiCaller.Caller.GetSites(addr.ToString()).Result;

                                    if (sites.Count > 0)
                                    {
                                        var site = sites.Sites.FirstOrDefault();
                                        if (site == null)
                                        {
                                            break;
                                        }

                                        // site.address has the same "host:port" form as the cache
                                        // and is cached as is, so a later call can skip the query.
                                        UniversalSettings.FennoNoAddress = site.address.Split(':')[0];
                                        UniversalSettings.Port = Convert.ToInt32(site.address.Split(':')[1]);
                                        UniversalSettings.ServerSource = ServerSource.StandAlone;
                                        log.Info("Storing site settings to the cache");
                                        CacheHelper.SaveToCache(site.address);
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error($"Error during updating the settings from the central server:{ex.Message}");
                        }
                    }

                    log.Info($"Updating the settings to connect to the new server: {UniversalSettings.FennoNoAddress}");

                    // Runs even when discovery failed, so credentials and the log reflect whatever
                    // server is set.
                    RefreshSettings();
                }
                else if (UniversalSettings.ServerSource == ServerSource.CsvFile)
                {
                    log.Info("Starting the update server settings from csv.");
                    try
                    {
                        // The table is reread from disk on each refresh, so CSV edits apply on the
                        // next call.
                        var serverTable = new ServerSettingsHelper(UniversalSettings.CsvTableServerInfo);
                        foreach (var addr in LocalIPAddress())
                        {
                            // Unlike the central-server route, this does not exclude loopback; it
                            // matches only if some row's subnet contains it.
                            if (addr.AddressFamily == AddressFamily.InterNetwork)
                            {
                                if (serverTable.UpdateServerSettings(addr.ToString()))
                                {
                                    settingsUpdated = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Error during update the server settings.", e);
                    }
                    finally
                    {
                        // Logs the fallback both when no address matched and when an exception
                        // ended the search.
                        if (!settingsUpdated)
                        {
                            log.Info("There is not matching server default settings to connect to the server loaded from registry.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A successful decrypt means the file is already encrypted. A FormatException from Decrypt
        /// is taken to mean plain text, which is then encrypted in place with the same entropy.
        /// </summary>
        public static void EncryptCsvFile(string file)
        {
            try
            {
                log.Info($"Encoding {file}");
                var decryptedText = File.ReadAllText(file).Decrypt(UniversalSettings.Entropy);
                log.Info($"{file} already encoded!");
            }
            catch (System.FormatException)
            {
                File.WriteAllText(file, File.ReadAllText(file).Encrypt(UniversalSettings.Entropy));
                log.Info($"{file} Encoded");
            }
            catch (Exception e)
            {
                // Other errors, such as a missing file, are logged and rethrown to the caller.
                log.Error("Error while encoding the file!", e);
                throw e;
            }
        }
    }
}
