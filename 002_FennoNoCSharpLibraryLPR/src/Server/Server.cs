/*
 * Runs a TCP print server that reads a queue command line from each client, then receives a
 * control file and a data file as subcommands, and passes the assembled command to the named queue
 * or to the queue keyed "default". Start launches an accept loop without awaiting it. Stop cancels
 * the token and closes the listener, which ends that loop. Clients are handled one at a time under
 * a lock. Each command line is read byte by byte up to a line feed and answered with one Accepted
 * byte, and each file payload is written to disk and acknowledged the same way.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using FennoNo.CSharp.Library.LPR.Shared;
using FennoNo.CSharp.Library.LPR.Shared.Commands;

namespace FennoNo.CSharp.Library.LPR.Server
{
    public class Server
    {
        private CancellationTokenSource cts;
        private static readonly ILog log = LogManager.GetLogger(typeof(Server));
        private readonly TcpListener _listener;
        public bool IsStarted { get; set; } = false;
        public bool AcceptOnlyLocalConnections { get; set; } = true;
        /// <summary>
        /// Upper bound on the length of one command line, checked in ReadCommand after each
        /// appended byte.
        /// </summary>
        private readonly int MaxSizeOfCommand = 5242880;

        public Server() : this(new DefaultQueue()) { }

        public Server(DefaultQueue customDefaultQueue) : this(new IPEndPoint(IPAddress.IPv6Any, 515), customDefaultQueue) { }

        private readonly Dictionary<string, Queue> _queues = new Dictionary<string, Queue>();

        public Server(IPEndPoint endpoint, DefaultQueue defQ)
        {
            _listener = new TcpListener(endpoint);
            // With IPv6Only off, IPv4 peers arrive as IPv4-mapped IPv6 addresses, which is why the
            // loopback test in HandleClient also tries MapToIPv4.
            _listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
            _queues.Add(defQ.Name, defQ);
        }

        private readonly object _locker = new object();

        public void Start()
        {
            // Calling Start while running does nothing.
            if (IsStarted) { return; }
            try
            {
                cts = new CancellationTokenSource();
                log.Debug("Starting LPR server...");
                _listener.Start();
                // The returned task is not awaited, so Start returns at once; errors inside the
                // loop are caught and logged there.
                AcceptClientsAsync(cts.Token);
                log.Debug("LPR server started");
                // Set only after the listener started; on a SocketException it stays false and the
                // error is rethrown wrapped in LprPortException.
                IsStarted = true;
            }
            catch (SocketException e)
            {
                log.Warn("Failed to start LPR server");
                throw new LprPortException("Server cannot be started", e);
            }
        }

        public void Stop()
        {
            if (!IsStarted) { return; }
            // Cancel comes first so that when closing the listener makes the pending accept fail,
            // the loop sees the cancelled token and exits instead of accepting again.
            cts.Cancel();
            _listener.Stop();
            log.Debug("Stopped LPR server");
            IsStarted = false;
            // A fresh token source is created on the next Start.
            cts = null;
        }

        public void AddQueue(Queue queue)
        {
            // Names are unique; a second queue with the same name is refused instead of replacing
            // the first.
            if (_queues.ContainsKey(queue.Name))
            {
                throw new QueueException("Queue already exists on this server");
            }
            _queues.Add(queue.Name, queue);
        }

        public Queue GetQueue(string queuename)
        {
            // Unknown names yield null rather than an exception.
            Queue result = null;
            if (_queues.ContainsKey(queuename))
            {
                result = _queues[queuename];
            }
            return result;
        }

        private async Task AcceptClientsAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    log.Debug("Connection accepted");
                    lock (_locker)
                    {
                        // HandleClient is synchronous and runs under the lock, so the next accept
                        // waits until this client is finished.
                        HandleClient(client, ct);
                    }
                }
                catch (ObjectDisposedException)
                {
                    log.Info("LPR server is being stopped, listener has been closed");
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop goes on to accept the next client.
                    log.Error($"Error while handling the request in AcceptClientsAsync method: {ex}");
                    log.Info("LPR server continues running.");
                }
            }
            log.Info("LPR server AcceptClientsAsync thread stopped after cancellation");
        }

        private byte[] ReadCommand(NetworkStream stream)
        {
            StringBuilder sb = new StringBuilder();
            byte[] tmp = new byte[1];
            while (true)
            {
                // One byte per read, so nothing past the line feed is consumed and a following
                // file payload stays in the stream for HandleFile.
                var bytesRead = stream.Read(tmp, 0, 1);
                if (bytesRead == 0)
                {
                    throw new InvalidOperationException("Connection closed unexpectedly.");
                }
                // Each byte becomes a char and is re-encoded as ASCII on return, so bytes above
                // 127 come back as '?'.
                sb.Append((char)tmp[0]);
                // 10 is the line feed; it is kept in the returned bytes.
                if (tmp[0] == 10)
                {
                    break;
                }
                if (sb.Length > MaxSizeOfCommand)
                {
                    throw new InvalidOperationException($"Command data are too big: {sb.Length} bytes");
                }
            }
            // The acknowledgement goes out only after the whole line has arrived.
            SendAck(stream);
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private void SendAck(NetworkStream stream)
        {
            byte[] ack = new byte[1];
            // Accepted is 0, so the acknowledgement is a single zero byte.
            ack[0] = (byte)Responses.Accepted;
            stream.Write(ack, 0, 1);
            stream.Flush();
        }

        private void HandleFile(NetworkStream stream, CancellationToken ct,
            ReceiveJobSubCommand currentSubCommand)
        {
            string outPath = currentSubCommand.BackingDataFilePath;
            byte[] buf = new byte[4096];
            long bytes = 0;
            int lastRead = 0;
            int remaining;
            using (var fileStream = new System.IO.FileStream(outPath, System.IO.FileMode.OpenOrCreate))
            {
                // The payload is ByteCount bytes plus one terminating zero byte, so ByteCount + 1
                // bytes are read. With ByteCount 10, the first read asks for Min(4096, 11) = 11;
                // if all arrive, remaining becomes -1, the last byte is dropped, 10 bytes are
                // written and the loop ends.
                remaining = currentSubCommand.ByteCount;
                // Reads up to and including the terminating \0, never into the next command.
                while (remaining >= 0 && !ct.IsCancellationRequested)
                {
                    var nrOfBytes = stream.Read(buf, 0, Math.Min(buf.Length, remaining + 1));
                    if (nrOfBytes == 0)
                    {
                        // If the peer closes early the loop just stops; the short file is kept and
                        // still acknowledged.
                        break;
                    }
                    lastRead = nrOfBytes;
                    bytes += nrOfBytes;
                    remaining -= nrOfBytes;
                    if (remaining < 0)
                    {
                        nrOfBytes--; //remove last \0 character! otherwise the file will be corrupted!
                    }
                    fileStream.Write(buf, 0, nrOfBytes);
                }
            }
            var fileInf = new System.IO.FileInfo(outPath);
            // The size mismatch is only logged, never acted on.
            var diff = currentSubCommand.ByteCount != fileInf.Length;
            log.Debug($"## recieved size= {bytes}; expected size (bytecount)={currentSubCommand.ByteCount}; count= {remaining}; last count={lastRead}; fileInfo={fileInf.Length}; difference={diff}");
            SendAck(stream);
        }

        private void HandleClient(TcpClient client, CancellationToken ct)
        {
            ReceiveJobSubCommand
                currentSubCommand = null; //the subcommand, which we are currently handling
            DaemonCommand receivedCommand = null;
            try
            {
                // A stalled read fails after 90000 ms with an IOException, which the handler below
                // answers with Rejected.
                client.ReceiveTimeout = 90000;
                using (client)
                {
                    if (AcceptOnlyLocalConnections)
                    {
                        //accept only local connections
                        IPAddress addr = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                        bool isLocal = IPAddress.IsLoopback(addr) || IPAddress.IsLoopback(addr.MapToIPv4());
                        if (!isLocal)
                        {
                            log.Warn($"Connection from ip address {addr} refused by the LPR Server. Only localhost/loopback addresses are allowed.");
                            // Returning disposes the client, closing the connection without any
                            // reply.
                            return;
                        }
                    }

                    using (NetworkStream stream = client.GetStream())
                    {
                        log.Debug($"Processing connection from {client.Client.RemoteEndPoint}");
                        try
                        {
                            //at first we have to read the "main" command (PRINT QUEUE)
                            receivedCommand = new DaemonCommand();
                            receivedCommand.DeserializeCommand(ReadCommand(stream));

                            //our subcommands are created and handled in the while cycle until we read 1) control file and 2) data file
                            while (stream.CanRead && receivedCommand.SubCommands.Count < 2)
                            {
                                currentSubCommand = new ReceiveJobSubCommand();
                                // Each subcommand gets a new Guid.
                                currentSubCommand.DeserializeCommand(ReadCommand(stream), Guid.NewGuid());
                                //and here we decide, how to continue with reading (it depends on the next subcommands format)
                                if (currentSubCommand.CommandCode == ReceiveJobSubCommand.CommandCodes.ReceiveControlFile ||
                                    currentSubCommand.CommandCode == ReceiveJobSubCommand.CommandCodes.ReceiveDataFile)
                                {
                                    //handle receive queue control file or data file command 
                                    HandleFile(stream, ct, currentSubCommand);
                                    receivedCommand.AddSubcommand(currentSubCommand);
                                }
                                else
                                {
                                    //unknown or unhandled command - reject
                                    if (client.Connected)
                                    {
                                        // The line itself was already acknowledged by ReadCommand,
                                        // so the client receives Accepted followed by Rejected.
                                        stream.WriteByte((byte)Responses.Rejected);
                                    }
                                    // This is not an IOException, so it reaches the outer catch
                                    // and is only logged.
                                    throw new LprException("Invalid data received, rejecting command.");
                                }
                            }

                            // Fewer than two subcommands means the stream stopped being readable;
                            // no reply is sent then.
                            if (receivedCommand.SubCommands.Count == 2)
                            {
                                //now both control file and data file were received (as subcommands of main command)
                                //and the command is passed to the requested queue
                                byte[] result = GetCurrentQueue(receivedCommand).ParseCommand(receivedCommand);
                                //send response
                                if (client.Connected)
                                {
                                    // The queue's result bytes are sent as they are, as the job's
                                    // final reply.
                                    stream.Write(result, 0, result.Length);
                                }
                            }
                        }
                        catch (System.IO.IOException ioe)
                        {
                            log.Warn($"Encountered error reading data from client {client.Client.RemoteEndPoint}", ioe);
                            if (client.Connected)
                            {
                                stream.WriteByte((byte)Responses.Rejected);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure ends here so the accept loop is never interrupted by a single
                // client.
                log.Error($"Exception while handling LPR server client: {e}");
            }
        }


        private Queue GetCurrentQueue(DaemonCommand daemonCmd)
        {
            //use the requested queue, or the "default" queue

            if (_queues.ContainsKey(daemonCmd.Queue))
            {
                return _queues[daemonCmd.Queue];
            }

            // If no queue was registered under "default", this lookup throws KeyNotFoundException.
            return _queues["default"];
        }
    }
}
