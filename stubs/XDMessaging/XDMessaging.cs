// Stand-in for the XDMessaging library (cross-process string messages on named channels), which no
// registry serves. Messages travel through a folder that every user may write to: each registered
// listener owns a mailbox folder per channel, and a broadcaster drops the message as a file into the
// mailbox of every listener registered on that channel at that moment.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using XDMessaging.Entities.Listeners;

namespace XDMessaging
{
    public enum XDTransportMode
    {
        Compatibility
    }

    public class DataGram
    {
        public DataGram(string channel, string message)
        {
            Channel = channel;
            Message = message;
        }

        public string Channel { get; }

        public string Message { get; }
    }

    public class XDMessageEventArgs : EventArgs
    {
        public XDMessageEventArgs(DataGram dataGram)
        {
            DataGram = dataGram;
        }

        public DataGram DataGram { get; }
    }

    public interface IXDListener
    {
        event EventHandler<XDMessageEventArgs> MessageReceived;

        void RegisterChannel(string channelName);

        void UnRegisterChannel(string channelName);
    }

    public interface IXDBroadcaster
    {
        void SendToChannel(string channelName, string message);
    }

    public class XDListenerFactory
    {
        public IXDListener GetListenerForMode(XDTransportMode mode) => new MailboxListener();
    }

    public class XDBroadcasterFactory
    {
        public IXDBroadcaster GetBroadcasterForMode(XDTransportMode mode) => new MailboxBroadcaster();
    }

    public class XDMessagingClient
    {
        public XDListenerFactory Listeners { get; } = new XDListenerFactory();

        public XDBroadcasterFactory Broadcasters { get; } = new XDBroadcasterFactory();
    }

    internal static class Mailboxes
    {
        // On Windows the temp folder is per user, so the mailboxes live in the machine-wide application data folder.
        public static readonly string Root = Path.Combine(Environment.OSVersion.Platform == PlatformID.Unix ? Path.GetTempPath() : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XDMessaging");

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        /// <summary>
        /// Creates a folder that the programs of every user (the service runs as another) may write to.
        /// </summary>
        public static string CreateShared(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    chmod(path, Convert.ToUInt32("777", 8));
                }
            }
            return path;
        }

        public static string ChannelFolder(string channelName) => CreateShared(Path.Combine(CreateShared(Root), channelName));

        public static bool IsOwnerAlive(string mailbox)
        {
            try
            {
                Process.GetProcessById(int.Parse(Path.GetFileName(mailbox).Split('-')[0])).Dispose();
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    internal class MailboxBroadcaster : IXDBroadcaster
    {
        public void SendToChannel(string channelName, string message)
        {
            var fileName = $"{DateTime.UtcNow.Ticks:D20}-{Guid.NewGuid():N}.msg";
            foreach (var mailbox in Directory.GetDirectories(Mailboxes.ChannelFolder(channelName)))
            {
                try
                {
                    if (!Mailboxes.IsOwnerAlive(mailbox))
                    {
                        Directory.Delete(mailbox, true);
                        continue;
                    }
                    // Written under another name first so the listener never reads half a message.
                    var partial = Path.Combine(mailbox, fileName + ".part");
                    File.WriteAllText(partial, message);
                    File.Move(partial, Path.Combine(mailbox, fileName));
                }
                catch (IOException)
                {
                    // The listener unregistered meanwhile.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}

namespace XDMessaging.Entities.Listeners
{
    /// <summary>
    /// Listens on the mailbox folders of its channels and raises MessageReceived for each message,
    /// in the order they were sent on its channel, on the thread pool.
    /// </summary>
    public class MailboxListener : IXDListener
    {
        private readonly string _id = $"{Process.GetCurrentProcess().Id}-{Guid.NewGuid():N}";
        private readonly Dictionary<string, string> _mailboxes = new Dictionary<string, string>();
        private readonly Dictionary<string, Task> _raised = new Dictionary<string, Task>();

        public MailboxListener()
        {
            // A thread rather than a timer: it keeps listening even when the caller drops the listener.
            new Thread(() =>
            {
                while (true)
                {
                    Poll();
                    Thread.Sleep(50);
                }
            }) { IsBackground = true, Name = "XDMessaging listener" }.Start();
        }

        public event EventHandler<XDMessageEventArgs> MessageReceived;

        public void RegisterChannel(string channelName)
        {
            lock (_mailboxes)
            {
                if (!_mailboxes.ContainsKey(channelName))
                {
                    _mailboxes[channelName] = Mailboxes.CreateShared(Path.Combine(Mailboxes.ChannelFolder(channelName), _id));
                }
            }
        }

        public void UnRegisterChannel(string channelName)
        {
            lock (_mailboxes)
            {
                if (_mailboxes.TryGetValue(channelName, out var mailbox))
                {
                    _mailboxes.Remove(channelName);
                    Directory.Delete(mailbox, true);
                }
            }
        }

        private void Poll()
        {
            try
            {
                KeyValuePair<string, string>[] mailboxes;
                lock (_mailboxes)
                {
                    mailboxes = new List<KeyValuePair<string, string>>(_mailboxes).ToArray();
                }
                foreach (var mailbox in mailboxes)
                {
                    string[] files;
                    try
                    {
                        files = Directory.GetFiles(mailbox.Value, "*.msg");
                    }
                    catch (DirectoryNotFoundException)
                    {
                        continue;
                    }
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (var file in files)
                    {
                        var message = File.ReadAllText(file);
                        File.Delete(file);
                        // Raised on the thread pool, one message of a channel after the other, so a handler that
                        // waits for a message on another channel does not hold that message back.
                        var args = new XDMessageEventArgs(new DataGram(mailbox.Key, message));
                        _raised.TryGetValue(mailbox.Key, out var previous);
                        _raised[mailbox.Key] = (previous ?? Task.CompletedTask).ContinueWith(raised => MessageReceived?.Invoke(this, args), TaskScheduler.Default);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("XDMessaging listener: " + e);
            }
        }
    }
}
