using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using XDMessaging;

namespace FennoNo.AllaTia.Windows.Notifier
{
    internal static class Program
    {
        private const string SpsToastNotificationReturn = "SpsToastNotificationReturn";
        private static Dictionary<string, string> configSps;

        /// <summary>
        /// The wait handle, to never end the application until the SPS send a stop message.
        /// </summary>
        private static EventWaitHandle waitHandle = new AutoResetEvent(false);

        /// <summary>
        /// The mutex that allows only one running instance to listen for notifications.<br/>
        /// Further instances only forward a close request to the running one.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{6F6F0AC4-B9A1-45fd-A8CF-01F04E6BDE8F}");

        /// <summary>
        /// the directory of the running application
        /// </summary>
        private static string runningPath;

        private static object LockToastWindow;
        private static ToastNotification.ToastNotificationWindow notificationWindow;

        private static IXDBroadcaster broadcastToSPS;

        /// <summary>
        /// Defines the entry point of the application.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // A zero timeout tests the mutex without blocking, so a second process gets false at
            // once and only forwards a close request.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // app instance path
                runningPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                var messenger = new XDMessaging.XDMessagingClient();

                LockToastWindow = new object();

                //load the configuration of the config.ini file 
                //to verify if the branded client the icon was defined in the config.ini
                try
                {
                    // A missing config.ini or a repeated key throws here. The fallback leaves
                    // BrandIcon empty, so the default icon path is kept.
                    configSps = LoadConfigINI(runningPath);
                }
                catch
                {
                    configSps = new Dictionary<string, string>();
                    configSps.Add("Brand", string.Empty);
                    configSps.Add("BrandIcon", string.Empty);
                }
                // when the SPS is branded, the config.ini has the property of  BrandIcon=Name

                string brandIcon;
                if (configSps.TryGetValue("BrandIcon", out brandIcon) && !string.IsNullOrEmpty(brandIcon))
                {
                    // if the icon is different the Print.ico, then the notification will use the correct branded icon.
                    BrandIconPath = Path.Combine(runningPath, "Icons\\" + brandIcon);
                }

                //Create the object to wait messages from the windows service
                var listener = messenger.Listeners.GetListenerForMode(XDTransportMode.Compatibility);

                //Create the object to send messages
                broadcastToSPS = messenger.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);

                //if it receives a new notification
                listener.RegisterChannel("SpsNotification");
                //to close the notification
                listener.RegisterChannel("CloseSpsNotification");
                //handle the received messages
                listener.MessageReceived += Listener_MessageReceived;

                // Stay alive for notifications from SPS
                waitHandle.WaitOne();
            }
            else
            {
                //close the instance of the notification
                if (args.Length > 0)
                {
                    // This is a substring match, so any argument containing "close" sends the
                    // request. With no such argument the second instance exits without doing
                    // anything.
                    if (args.Any(s => s.Contains("close")))
                    {
                        var messenger = new XDMessaging.XDMessagingClient();

                        var broadcaster = messenger.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);

                        broadcaster.SendToChannel("CloseSpsNotification", "close");
                    }
                }
            }
        }

        private static void Listener_MessageReceived(object sender, XDMessaging.XDMessageEventArgs e)
        {
            // The match ignores case and looks for a substring. Any other message, including one
            // on the close channel without "close", is parsed as notification JSON.
            if (e.DataGram.Channel == "CloseSpsNotification" && e.DataGram.Message.ToLower().Contains("close"))
            {
                waitHandle.Set();
            }
            else
            {
                //Get the JSON data from SPS
                var notificationData = JsonConvert.DeserializeObject<Notification>(e.DataGram.Message);

                // Each notification gets its own STA thread because WPF windows need one. The
                // shared lock lets only one window exist at a time, so notificationWindow always
                // refers to the window being shown.
                Thread thread;
                //Read the message and check if the user interactive notification is check
                if (notificationData.UserInteractive)
                {
                    // create a new thread to show the notification
                    thread = new Thread(() =>
                    {
                        //lock when closing the notification
                        lock (LockToastWindow)
                        {
                            //Create the new instance of the toast notification with request from the user
                            notificationWindow = new ToastNotification.ToastNotificationWindow(BrandIconPath, notificationData.Title, notificationData.Body, notificationData.YesButtonText, notificationData.CancelButtonText);

                            //attach the handlers only for the buttons that have a text
                            if (!string.IsNullOrEmpty(notificationData.CancelButtonText))
                                notificationWindow.BtnNo.Click += BtnNo_Click;
                            // A button with no text gets no handler, so no answer is sent for it.
                            if (!string.IsNullOrEmpty(notificationData.YesButtonText))
                                notificationWindow.BtnYes.Click += BtnYes_Click;

                            // ShowDialog blocks while holding the lock, so later notifications
                            // wait until this window closes.
                            notificationWindow.ShowDialog();
                        }
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                }
                else
                {
                    // create a new thread to show the notification
                    thread = new Thread(() =>
                    {
                        //lock when closing the notification
                        lock (LockToastWindow)
                        {
                            // A Timeout of 0, which is also the value when the JSON omits it,
                            // becomes 5. Negative values pass through unchanged.
                            if (notificationData.Timeout == 0)
                                notificationData.Timeout = 5;

                            //Create the new instance of the toast notification with the simple timeout
                            notificationWindow = new ToastNotification.ToastNotificationWindow(BrandIconPath, notificationData.Title, notificationData.Body, notificationData.Timeout);
                            notificationWindow.ShowDialog();
                        }
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                }
                // Foreground threads keep the process alive until an open window closes, even
                // after Main returns.
                thread.IsBackground = false;
                thread.Start();
            }
        }

        /// <summary>
        /// When the user confirms the notification, send the answer to SPS and close it.
        /// </summary>
        private static void BtnYes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The answer is sent as the string "true" or "false" on the return channel. The
            // handler runs on the window's own thread, while that thread still holds the lock.
            broadcastToSPS.SendToChannel(SpsToastNotificationReturn, "true");
            // close the window
            notificationWindow.Close();
        }

        /// <summary>
        /// When the user declines the notification, send the answer to SPS and close it.
        /// </summary>
        private static void BtnNo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            broadcastToSPS.SendToChannel(SpsToastNotificationReturn, "false");
            notificationWindow.Close();
        }

        /// <summary>
        /// Each line is split at the first '=' only, so values may contain '='. Lines without '='
        /// are skipped. Keys are trimmed of spaces, values only of double quotes: BrandIcon="b.ico"
        /// gives b.ico. A repeated key throws from ToDictionary.
        /// </summary>
        public static Dictionary<string, string> LoadConfigINI(string configDataPath)
        {
            return File.ReadAllLines(Path.Combine(configDataPath, "config.ini"))
                .Select(x => x.Split(new[] { '=' }, 2))
                .Where(x => x.Length == 2)
                .ToDictionary(x => x[0].Trim(), x => x[1].Trim(new[] { '\"' }));
        }

        /// <summary>
        /// This stays empty unless config.ini names a BrandIcon. It is set before the listener
        /// starts.
        /// </summary>
        private static string BrandIconPath = string.Empty;
    }

    /// <summary>
    /// This is the JSON shape sent by the service. Omitted properties keep their defaults: null, 0
    /// or false.
    /// </summary>
    public class Notification
    {
        public string Title { get; set; }

        public string Body { get; set; }

        public string DestinationUser { get; set; }

        public int Timeout { get; set; }

        public bool UserInteractive { get; set; }

        public string YesButtonText { get; set; }
        public string CancelButtonText { get; set; }
    }
}
