/*
 * Tests single Smart Job Manager library parts that work without a live server: offline pricing,
 * offline quota, reading machine settings from the registry, the stored-login lookup, resetting
 * the language, disposing a session, a UDP keep-alive round trip and choosing a server by subnet.
 * Several tests change static state such as UniversalSettings or the registry and put it back
 * before they finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.ServerConfiguration;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Windows.External;
using Xunit;

namespace FennoNo.AllaTia.Tests.SmartJobManager
{
    public class SjmLogicTests
    {
        [Fact]
        public void OfflinePriceCountsClicksColourAndPaper()
        {
            // A price is made for the session's user, so the session manager needs its settings.
            TestEnvironment.InstallSettings();
            // From the expected total, index 0 prices a mono click at 0.1, index 1 a colour click
            // at 0.5 and index 6 a sheet at 0.02.
            var prices = new UserPriceList { counterPrice = new List<double> { 0.1, 0.5, 0, 0, 0, 0, 0.02 } };
            // Clicks: 5 mono and 4 colour pages, two clicks each, two copies; paper: 5 sheets a copy.
            var job = new Job { PageCount = 9, ColorCount = 4, Copies = 2, Paper = 6, Duplex = true };

            PriceCalculator.UpdateJobPrice(job, prices);
            // 5 mono pages × 2 clicks × 2 copies × 0.1 = 2, 4 colour × 2 × 2 × 0.5 = 8, and 5
            // sheets × 2 copies × 0.02 = 0.2; compared to 6 decimal places because the sum is a
            // double.
            Assert.Equal(2 + 8 + 0.2, job.PriceRange.Min, 6);

            // Assert.Same expects the same PriceRange object after Paper becomes 7 and the price
            // is worked out again.
            var old = job.PriceRange;
            job.Paper = 7;
            PriceCalculator.UpdateJobPrice(job, prices);
            Assert.Same(old, job.PriceRange);
        }

        [Fact]
        public void OfflineQuotaIsLoweredForEveryCopy()
        {
            var cache = new CacheManager();
            var limits = new AccountLimits { Total = 100, Color = 50, Mono = 50 };
            cache.User.Accounts = new List<Account> { new Account { Type = "quota", Reference = "q1", Limits = limits } };

            // Picks the account by its Reference "q1".
            cache.DecreaseAccountLimitsOffline(new Job { PageCount = 10, ColorCount = 4, Copies = 2 }, "q1");

            // Total 100 − 10 pages × 2 copies = 80, Color 50 − 4 × 2 = 42, Mono 50 − 6 × 2 = 38.
            Assert.Equal((80, 42, 38), (limits.Total, limits.Color, limits.Mono));
        }

        [Fact]
        public void MachineSettingsAreReadWithoutTheValuesSetupLeavesOut()
        {
            TestEnvironment.InstallSettings(@"Settings\ServerSSL=1");
            using (var settings = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"Software\{Constants.Branding}\AllaTia\Settings", true))
            {
                // Removes the two values so the key looks as if setup had never written them.
                settings.DeleteValue("ConnectAfterStart");
                settings.DeleteValue("ServerSource");
            }

            var loaded = UniversalSettingsExtensions.LoadWindowsRegisterSettings();
            // Put back before the assert, so a failing assert does not leave SSL on for later
            // tests.
            TestEnvironment.InstallSettings(@"Settings\ServerSSL=0");

            // ConnectAfterStart comes back as 0 while the missing value is read, and SetupSsl
            // keeps the 1 that was installed.
            Assert.Equal((0, 1), (loaded.ConnectAfterStart, loaded.SetupSsl));
        }

        [Fact]
        public void LookingForAStoredLoginKeepsTheSettingsInMemory()
        {
            UniversalSettings.ResetUserAuthInfoSettings();
            var port = UniversalSettings.Port;
            // Set only in memory: if the lookup below read the settings again, the port would no
            // longer be 1234.
            UniversalSettings.Port = 1234;
            try
            {
                Assert.False(UniversalSettings.HasUserAuthenticationInfo);
                Assert.Equal(1234, UniversalSettings.Port);
            }
            finally
            {
                // UniversalSettings is static, so the old port is restored for the tests that run
                // after this one.
                UniversalSettings.Port = port;
            }
        }

        [Fact]
        public void ResettingTheLanguageRestoresTheOriginalOne()
        {
            var controller = new FennoNo.SmartJobManager.Windows.Control.LanguageController();
            controller.ChangeCulture("de");
            // With no argument the culture is reset; the test only checks that it is no longer
            // "de".
            controller.ChangeCulture();
            Assert.NotEqual("de", System.Globalization.CultureInfo.CurrentUICulture.Name);
        }

        [Fact]
        public void ASessionForAUserAloneCanBeDisposed()
        {
            // Passes as long as Dispose does not throw for a session that holds nothing but a
            // user.
            new FennoNo.SmartJobManager.Library.Session.UserSession(new User { Id = 7, Username = "bob" }).Dispose();
        }

        [Fact]
        public void KeepAliveReachesTheServerAndItsAnswerComesBack()
        {
            // Plays the server on loopback port 11112; the keep-alive has to reach this port once
            // the server address is 127.0.0.1.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11112)))
            {
                TestEnvironment.InstallSettings();
                UniversalSettings.FennoNoAddress = "127.0.0.1";
                // TrySetResult keeps any later packets from throwing; only the first one is
                // checked.
                var received = new TaskCompletionSource<Packet>();
                EventHandler<Packet> handler = (sender, packet) => received.TrySetResult(packet);
                UdpClientHandler.PacketReceived += handler;
                try
                {
                    UdpClientHandler.Client.KeepAlive("bob", true);
                    // The socket is bound before KeepAlive is sent, so the datagram waits in its
                    // buffer even though ReceiveAsync starts afterwards.
                    var receiveTask = server.ReceiveAsync();
                    Assert.True(receiveTask.Wait(10000));
                    var keepAlive = new Packet(receiveTask.Result.Buffer);
                    Assert.Equal((Packet.MessageTypes.PingLogin, "bob", Constants.Hostname), (keepAlive.PacketType, keepAlive.UserName, keepAlive.Message));

                    var answer = new Packet { PacketType = Packet.MessageTypes.RefreshJobs, UserName = "bob" }.ToByte();
                    // Sent back to the endpoint the keep-alive came from, which is the only way it
                    // reaches the client's socket.
                    server.Send(answer, answer.Length, receiveTask.Result.RemoteEndPoint);
                    Assert.True(received.Task.Wait(10000));
                    Assert.Equal((Packet.MessageTypes.RefreshJobs, "bob"), (received.Task.Result.PacketType, received.Task.Result.UserName));
                }
                finally
                {
                    UdpClientHandler.PacketReceived -= handler;
                }
            }
        }

        [Fact]
        public void ServerIsChosenByTheFirstAddressInASubnetOfTheTable()
        {
            var table = Path.GetTempFileName();
            File.WriteAllText(table, " Subnet ,ServerAddress\n10.1.0.0/16,ten.example\n192.168.1.0/24,home.example\n");
            var service = new ServerSelectionService();
            service.Initialize(table);

            Assert.Equal("192.168.1.0/24", service.SelectServer(new[] { "172.16.0.1", "192.168.1.20", "10.1.2.3" }).Subnet);
            // An address that fits no subnet gives null, not a default server.
            Assert.Null(service.SelectServer(new[] { "172.16.0.1" }));
            File.Delete(table);
        }
    }
}
