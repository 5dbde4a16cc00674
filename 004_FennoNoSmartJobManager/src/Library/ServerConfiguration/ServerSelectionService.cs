/*
 * Loads a list of servers from a comma-separated file and picks the first one whose subnet
 * contains one of the given IP addresses. Initialize must run before SelectServer, because lookups
 * read the Servers list it fills. Addresses are tried in the order given and rows in file order.
 * The first address that matches any row wins, even if a later address would match an earlier row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using CsvHelper;
using CsvHelper.Configuration;
using log4net;
using FennoNo.SmartJobManager.Library.ServerSelection;

namespace FennoNo.SmartJobManager.Library.ServerConfiguration
{
    public class ServerSelectionService: IServerSelectionService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ServerSelectionService));

        public IReadOnlyList<ServerInfo> Servers { get; private set; }

        public void Initialize(string serverConfigCsvFile)
        {
            using (var text = new StringReader(File.ReadAllText(serverConfigCsvFile)))
            using (var csvReader = new CsvReader(text, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ",", 
                IgnoreBlankLines = true, 
                TrimOptions = TrimOptions.Trim, 
                PrepareHeaderForMatch = (header, index) => header.ToLower().Trim()
            }))
            {
                // ToList reads every row now, while the reader is still open.
                Servers = csvReader.GetRecords<ServerInfo>().ToList();
            }
        }

        public ServerInfo SelectServer(string[] ipAddresses)
        {
            // A null array gives null, as does an empty array, because the loop never runs.
            if (ipAddresses == null)
            {
                return null;
            }

            foreach (var ipAddressStr in ipAddresses)
            {
                var currentServer = GetServer(ipAddressStr);
                if (currentServer != null)
                {
                    return currentServer;
                }
            }

            return null;
        }

        private ServerInfo GetServer(string ipAddressStr)
        {
            try
            {
                _log.Info($"Servers: {Servers?.Count}");
                // An invalid address makes Parse throw, and Servers not yet set throws in the
                // loop. Both land in the catch, which logs and returns null, so SelectServer moves
                // on to the next address.
                var ipAddress = IPAddress.Parse(ipAddressStr);
                foreach (var serverInfo in Servers)
                {
                    // A malformed subnet row is skipped, so the rows after it are still checked.
                    if (!IPNetwork.TryParse(serverInfo.Subnet, out IPNetwork ipNetwork)) continue;
                    if (ipNetwork.Contains(ipAddress))
                    {
                        _log.Info($"Matched ip address {ipAddress} to subnet {ipNetwork}");
                        return serverInfo;
                    }
                    _log.Info($"Not matched ip address {ipAddress} to subnet {ipNetwork}");
                }

                _log.Info($"No match for ip address {ipAddress}");
            }
            catch (Exception ex)
            {
                _log.Info("Error while getting the server for the current IP " + ipAddressStr + ":", ex);
            }

            return null;
        }
    }
}
