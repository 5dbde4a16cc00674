/*
 * Checks where UniversalSettings takes the server from. With ServerSource=2 it uses a CSV table
 * matched on the local /24 subnet. With ServerSource=1 it asks the central server for the site and
 * caches the result in Site.config under the application-data folder. Further tests cover the
 * encrypted credential store and one-time encryption of the CSV table. Dispose deletes the
 * temporary table and the site cache after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Windows.ServerConfiguration;
using Wsf.Crypto;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// How the service picks its server (CSV table, central server's sites) and keeps its credentials.
    /// </summary>
    public class ServerSelectionTests : IDisposable
    {
        private readonly string _table = Path.GetTempFileName();
        private readonly string _siteCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Site.config");

        public void Dispose()
        {
            File.Delete(_table);
            File.Delete(_siteCache);
        }

        private static string LocalSubnet()
        {
            var address = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).GetAddressBytes();
            return $"{address[0]}.{address[1]}.{address[2]}.0/24";
        }

        [Fact]
        public void CsvTableRowOfTheLocalSubnetChoosesTheServer()
        {
            // The first row's subnet is not local, so only the second row matches. Its values set
            // the address, the server port and the LPR port.
            File.WriteAllText(_table, $"Subnet,ServerAddress,ServerPort,LPRPort\n10.255.255.0/24,10.255.255.1,1,2\n{LocalSubnet()},127.0.0.9,9443,9515\n");
            TestEnvironment.InstallSettings(@"Settings\ServerSource=2", $@"Settings\Other\AlterServerTableInfo={_table}");
            Assert.Equal(("127.0.0.9", 9443, 9515), (UniversalSettings.FennoNoAddress, UniversalSettings.Port, UniversalSettings.LprPort));

            // Without a matching row the registry's server stays.
            File.WriteAllText(_table, "subnet,serveraddress,serverport,lprport\n10.255.255.0/24,10.255.255.1,1,2\n");
            // The rewritten table takes effect through this explicit refresh.
            ServerSettingsHelper.RefreshUpdateServerSettings(true);
            Assert.Equal(("127.0.0.1", 8443), (UniversalSettings.FennoNoAddress, UniversalSettings.Port));
        }

        [Fact]
        public void CentralServerSiteIsLookedUpAndCached()
        {
            // Deleting the cache first forces the address to come from the ServerStandIn's --site
            // entry for the local subnet. That entry is then written to the cache as address:port.
            File.Delete(_siteCache);
            using (new ServerStandIn("--site", $"{LocalSubnet()}=127.0.0.7:7443"))
            {
                TestEnvironment.InstallSettings(@"Settings\ServerSource=1", $@"Settings\ServerPort={TestEnvironment.ServerPort}");
                Assert.Equal(("127.0.0.7", 7443), (UniversalSettings.FennoNoAddress, UniversalSettings.Port));
                Assert.Equal("127.0.0.7:7443", File.ReadAllText(_siteCache));
            }

            // A later start takes the cached site without asking the central server.
            File.WriteAllText(_siteCache, "127.0.0.8:8444");
            // The installer rewrites the settings and ResetSettings clears the loaded values, so
            // the refresh reads the hand-written cache. No ServerStandIn is running at this point,
            // so the expected port 8444 can only come from that file.
            Installer.Program.Main(new[] { @"Settings\ServerSource=1", $@"Settings\ServerPort={TestEnvironment.ServerPort}" });
            UniversalSettings.ResetSettings();
            ServerSettingsHelper.RefreshUpdateServerSettings(false);
            Assert.Equal(("127.0.0.8", 8444), (UniversalSettings.FennoNoAddress, UniversalSettings.Port));
        }

        [Fact]
        public void CredentialsAreStoredEncryptedAndReadBack()
        {
            // InstallSettings with no arguments installs the default settings.
            TestEnvironment.InstallSettings();
            UniversalSettings.StoreSpsCredentials("client-1", "secret-1");
            // Clearing both in-memory values shows that LoadSpsCredentials really reads them back
            // from the stored file.
            UniversalSettings.ClientID = UniversalSettings.ClientPassword = null;

            Assert.True(UniversalSettings.LoadSpsCredentials());
            Assert.Equal(("client-1", "secret-1"), (UniversalSettings.ClientID, UniversalSettings.ClientPassword));
            // The password must not appear as plain text in SPS.dat.
            Assert.DoesNotContain("secret-1", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SPS.dat")));
        }

        [Fact]
        public void CsvTableIsEncryptedOnce()
        {
            const string table = "Subnet,ServerAddress,ServerPort,LPRPort\n10.0.0.0/8,10.0.0.1,8443,515\n";
            File.WriteAllText(_table, table);

            // A second call must leave the already encrypted file as it is. Decrypting with
            // UniversalSettings.Entropy must give back the original table.
            ServerSettingsHelper.EncryptCsvFile(_table);
            var encrypted = File.ReadAllText(_table);
            ServerSettingsHelper.EncryptCsvFile(_table);

            Assert.NotEqual(table, encrypted);
            Assert.Equal(encrypted, File.ReadAllText(_table));
            Assert.Equal(table, encrypted.Decrypt(UniversalSettings.Entropy));
        }
    }
}
