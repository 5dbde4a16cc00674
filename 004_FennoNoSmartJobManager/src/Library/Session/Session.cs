/*
 * Base class for a logged-in session. It caches a user record fetched from the API, listens for
 * UDP packets through a handler each subclass supplies, and shows popup actions carried in those
 * packets. UpdateUser requests a refresh by arming a timer with a random delay. When the timer
 * fires, or when User is read while that refresh is still pending, GetUser reloads the record
 * under a lock and tells SessionManager that the session changed. Dispose stops the timer and
 * detaches the packet handler.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace FennoNo.SmartJobManager.Library.Session
{
    public abstract class Session : IDisposable
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Session));

        private readonly object userLock = new object();

        private Timer _refreshUserTimer;

        public event EventHandler SessionEnded;

        public int UserId { get; private set; }
        public bool UpdatePending => RefreshUserTimer.Enabled;

        private Timer RefreshUserTimer
        {
            get
            {
                if (_refreshUserTimer == null)
                {
                    _refreshUserTimer = new Timer();
                    // Random.Next excludes its upper bound, so the delay is 60 to 299 whole
                    // seconds; a draw of 120 gives 120000 ms.
                    _refreshUserTimer.Interval = new Random().Next(60, 300) * 1000;
                    _refreshUserTimer.Elapsed += RefreshUserTimer_Elapsed;
                }
                return _refreshUserTimer;
            }
        }

        private void RefreshUserTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GetUser();
        }

        public void UpdateUser()
        {
            // Repeated requests while a refresh is pending do not restart the countdown.
            if (RefreshUserTimer.Enabled)
            {
                return;
            }

            RefreshUserTimer.Start();
        }

        public void GetUser()
        {
            // Stopping first makes the timer act once per UpdateUser call and clears
            // UpdatePending, even though the timer would otherwise keep repeating.
            RefreshUserTimer.Stop();

            lock (userLock)
            {
                // Blocking on Result inside the lock serialises reloads, so UserId is always set
                // together with the record it came from.
                _user = Task.Run(() =>
                {
                    return ApiCallerAccessor.Caller.GetUser(_user.Username, true);
                }).Result;
                UserId = _user.Id;
            }
            SessionManager.FireSessionManager();
        }

        private User _user { get; set; }
        public User User
        {
            get
            {
                // A pending refresh is fetched at once on read, which also cancels the timed one.
                if (_user == null || RefreshUserTimer.Enabled)
                {
                    GetUser();
                }
                return _user;
            }
        }

        public string ProjectSearch { get; set; }
        public SearchMode SearchMode { get; set; }
        public SearchProperty SearchProperty { get; set; }
        public bool AreOptionsVisible { get; set; }

        protected Session(User user)
        {
            _user = user;
            UserId = user.Id;
            SearchMode = SearchMode.Contains;
            SearchProperty = SearchProperty.CodeOrName;

            UdpClientHandler.PacketReceived += UdpClientHandlerOnPacketReceived;
        }

        protected void OnSessionEnded()
        {
            // Subscribers are notified before the API logout call is made.
            SessionEnded?.Invoke(this, EventArgs.Empty);
            ApiCallerAccessor.Caller.LogoutUser();
        }

        protected abstract void UdpClientHandlerOnPacketReceived(object sender, Packet e);

        protected void PresentPopupAction(Packet p)
        {
            try
            {
                var action = JsonConvert.DeserializeObject<PopupAction>(p.Message);
                JobManager.ShowNotification(action);
            }
            catch (Exception e)
            {
                log.Error("Invalid data received for popup action", e);
            }
        }

        public virtual void Dispose()
        {
            _refreshUserTimer?.Stop();
            _refreshUserTimer = null;

            // The handler is on a static event, so without this the disposed session would keep
            // receiving packets and stay reachable.
            UdpClientHandler.PacketReceived -= UdpClientHandlerOnPacketReceived;
        }
    }
}
