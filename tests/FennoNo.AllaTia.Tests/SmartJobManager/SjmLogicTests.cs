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
            var prices = new UserPriceList { counterPrice = new List<double> { 0.1, 0.5, 0, 0, 0, 0, 0.02 } };
            var job = new Job { PageCount = 10, ColorCount = 4, Copies = 2, Paper = 6, Duplex = true };

            PriceCalculator.UpdateJobPrice(job, prices);
            Assert.Equal(10.5, job.PriceRange.Min, 6);

            var old = job.PriceRange;
            job.Paper = 7;
            PriceCalculator.UpdateJobPrice(job, prices);
            Assert.Same(old, job.PriceRange);
        }

        [Fact]
        public void KeepAliveReachesTheServerAndItsAnswerComesBack()
        {
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11112)))
            {
                TestEnvironment.InstallSettings();
                UniversalSettings.FennoNoAddress = "127.0.0.1";
                var received = new TaskCompletionSource<Packet>();
                EventHandler<Packet> handler = (sender, packet) => received.TrySetResult(packet);
                UdpClientHandler.PacketReceived += handler;
                try
                {
                    UdpClientHandler.Client.KeepAlive("bob", true);
                    var receiveTask = server.ReceiveAsync();
                    Assert.True(receiveTask.Wait(10000));
                    var keepAlive = new Packet(receiveTask.Result.Buffer);
                    Assert.Equal((Packet.MessageTypes.PingLogin, "bob", Constants.Hostname), (keepAlive.PacketType, keepAlive.UserName, keepAlive.Message));

                    var answer = new Packet { PacketType = Packet.MessageTypes.RefreshJobs, UserName = "bob" }.ToByte();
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
            Assert.Null(service.SelectServer(new[] { "172.16.0.1" }));
            File.Delete(table);
        }
    }
}
