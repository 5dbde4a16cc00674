/*
 * Tests the LPR Server on a free port with a recording default queue, storing jobs in a new temp
 * folder for each test that Dispose deletes. Jobs are sent either with Client.SendPrinterJob or as
 * raw protocol bytes over TCP, where each acknowledgement byte is read and checked. The tests
 * cover storing and handing jobs to queues, routing by queue name, a file-ending zero that arrives
 * in a separate read, rejecting an unknown subcommand, a queue that does not accept jobs, and
 * Verify's errors for a missing or short file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FennoNo.CSharp.Library.LPR;
using FennoNo.CSharp.Library.LPR.Server;
using FennoNo.CSharp.Library.LPR.Shared;
using FennoNo.CSharp.Library.LPR.Shared.Commands;
using Xunit;

namespace FennoNo.CSharp.Library.LPR.Tests
{
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Records each command and then leaves it to the base class, so the server's answer is
        /// unchanged.
        /// </summary>
        private class RecordingQueue : DefaultQueue
        {
            public List<DaemonCommand> Received { get; } = new List<DaemonCommand>();

            public override byte[] ParseCommand(DaemonCommand cmd)
            {
                Received.Add(cmd);
                return base.ParseCommand(cmd);
            }
        }

        /// <summary>
        /// Records like RecordingQueue, but for a queue with its own name.
        /// </summary>
        private class NamedQueue : Queue
        {
            public NamedQueue(string name) : base(name) { }

            public List<DaemonCommand> Received { get; } = new List<DaemonCommand>();

            public override byte[] ParseCommand(DaemonCommand cmd)
            {
                Received.Add(cmd);
                return base.ParseCommand(cmd);
            }
        }

        private readonly RecordingQueue _defaultQueue = new RecordingQueue();
        private readonly Server.Server _server;
        private readonly IPEndPoint _endPoint;

        public ServerTests()
        {
            // StoragePath is static and is set before the server is created, so the server's
            // backing files land in this test's folder.
            Settings.StoragePath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new Server.Server(new IPEndPoint(IPAddress.IPv6Any, port), _defaultQueue);
            _server.Start();
            _endPoint = new IPEndPoint(IPAddress.Loopback, port);
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(Settings.StoragePath, true);
        }

        private void Send(string queue, byte[] document)
        {
            var controlFile = new ControlFile();
            controlFile.AddLine(ControlFile.LineNames.HostName, "WS01");
            controlFile.AddLine(ControlFile.LineNames.JobNameForBannerPage, "report.txt");
            Client.SendPrinterJob(_endPoint, "WS01", queue, false, controlFile, new MemoryStream(document));
        }

        [Fact]
        public void SentJobIsStoredAndHandedToTheQueue()
        {
            var document = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            Send("anything", document);

            // The job has to be with the queue by the time SendPrinterJob returns.
            var cmd = Assert.Single(_defaultQueue.Received);
            Assert.Equal(DaemonCommand.CommandCodes.ReceivePrintJob, cmd.CommandCode);
            Assert.Equal("anything", cmd.Queue);
            // The control file comes first, then the data file.
            Assert.Equal(new[] { ReceiveJobSubCommand.CommandCodes.ReceiveControlFile, ReceiveJobSubCommand.CommandCodes.ReceiveDataFile },
                cmd.SubCommands.Select(x => x.CommandCode).ToArray());
            Assert.All(cmd.SubCommands, x => Assert.StartsWith(Settings.StoragePath, x.BackingDataFilePath));

            var lines = File.ReadAllText(cmd.SubCommands[0].BackingDataFilePath).Split('\n');
            Assert.Contains("HWS01", lines);
            Assert.Contains("Jreport.txt", lines);
            // The client adds a non-empty P (user) line and an l line naming the data file
            // dfA…WS01, besides the H and J lines set in Send.
            Assert.Contains(lines, l => l.StartsWith("P") && l.Length > 1);
            Assert.Contains(lines, l => l.StartsWith("ldfA") && l.EndsWith("WS01"));
            Assert.Equal(document, File.ReadAllBytes(cmd.SubCommands[1].BackingDataFilePath));
            Assert.Equal(document.Length, cmd.SubCommands[1].ByteCount);
            cmd.Verify();

            // Disposing the command deletes its backing files, leaving the storage folder empty.
            cmd.Dispose();
            Assert.Empty(Directory.GetFiles(Settings.StoragePath));
        }

        [Fact]
        public void AddedQueueGetsItsJobsAndOtherNamesGoToTheDefaultQueue()
        {
            var named = new NamedQueue("office");
            _server.AddQueue(named);
            Assert.Same(named, _server.GetQueue("office"));
            // A second queue with a name already in use is refused.
            Assert.Throws<QueueException>(() => _server.AddQueue(new NamedQueue("office")));

            Send("office", new byte[] { 1, 2, 3 });
            // "lobby" names no queue, so the job goes to the default queue and keeps its own queue
            // name.
            Send("lobby", new byte[] { 4 });

            Assert.Equal("office", Assert.Single(named.Received).Queue);
            Assert.Equal("lobby", Assert.Single(_defaultQueue.Received).Queue);
        }

        [Fact]
        public void FileEndingZeroSentApartIsNotTakenForTheNextCommand()
        {
            using (var client = new TcpClient())
            {
                client.Connect(_endPoint);
                var stream = client.GetStream();
                void Write(string text)
                {
                    var bytes = Encoding.ASCII.GetBytes(text);
                    stream.Write(bytes, 0, bytes.Length);
                }
                Write("\x02lp\n");
                Assert.Equal(0, stream.ReadByte());
                // The control file count 11 is "HWS01\n" (6) plus "Pbob\n" (5); the data file
                // count is 4. After each file's content, the ending zero is sent 300 ms later so
                // it arrives in a read of its own.
                foreach (var (command, content) in new[] { ("\x02" + "11 cfA001WS01\n", "HWS01\nPbob\n"), ("\x03" + "4 dfA001WS01\n", "data") })
                {
                    Write(command);
                    Assert.Equal(0, stream.ReadByte());
                    Write(content);
                    System.Threading.Thread.Sleep(300);
                    Write("\0");
                    Assert.Equal(0, stream.ReadByte());
                }
                // Closing the sending side ends the job; the server still answers with a zero
                // before the job reaches the queue.
                client.Client.Shutdown(SocketShutdown.Send);
                Assert.Equal(0, stream.ReadByte());
            }
            var cmd = Assert.Single(_defaultQueue.Received);
            // The data file holds only the 4 counted bytes and not the ending zero.
            Assert.Equal("data", File.ReadAllText(cmd.SubCommands[1].BackingDataFilePath));
        }

        [Fact]
        public void UnknownSubCommandIsRejected()
        {
            using (var client = new TcpClient())
            {
                client.Connect(_endPoint);
                var stream = client.GetStream();
                // 9 is not a subcommand code; the test expects two zero bytes and then Rejected.
                var line = Encoding.ASCII.GetBytes("\x02lp\n\x09bogus\n");
                stream.Write(line, 0, line.Length);
                Assert.Equal(0, stream.ReadByte());
                Assert.Equal(0, stream.ReadByte());
                Assert.Equal((int)Responses.Rejected, stream.ReadByte());
            }
            Assert.Empty(_defaultQueue.Received);
        }

        [Fact]
        public void ClientReportsAQueueThatDoesNotAcceptJobs()
        {
            _defaultQueue.QueueState = Queue.QueueStates.NotAcceptingJobs;
            // The client turns the queue's refusal into an LprException.
            Assert.Throws<LprException>(() => Send("lp", new byte[] { 1 }));
        }

        [Fact]
        public void VerifyReportsMissingAndIncompleteFiles()
        {
            var sub = new ReceiveJobSubCommand();
            // Without a backing file path Verify throws, and the test expects the exception
            // message to be just the property name.
            Assert.Equal("BackingDataFilePath", Assert.Throws<ArgumentNullException>(() => sub.Verify()).Message);

            // Code 3 with count 5 gives a data file; deserializing sets a backing path, but no
            // file exists there yet.
            sub.DeserializeCommand(Encoding.ASCII.GetBytes("\x03" + "5 dfA001host\n"), Guid.NewGuid());
            Assert.Equal(ReceiveJobSubCommand.CommandCodes.ReceiveDataFile, sub.CommandCode);
            Assert.Equal(5, sub.ByteCount);
            Assert.Throws<FileNotFoundException>(() => sub.Verify());
            File.WriteAllBytes(sub.BackingDataFilePath, new byte[] { 1, 2 });
            // A file of 2 bytes where 5 were counted throws FileLoadException.
            Assert.Throws<FileLoadException>(() => sub.Verify());
        }
    }
}
