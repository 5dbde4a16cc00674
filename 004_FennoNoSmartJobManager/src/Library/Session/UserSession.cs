/*
 * Keeps a logged-in user's session alive and ends it on idle, timeout, an empty job list or
 * logout. The constructor picks at most one ending timer from settings and starts a keep-alive
 * sent over UDP every 30 seconds. UDP packets addressed to this user trigger settings, resource or
 * popup updates. Each ending path goes through OnSessionEnded. Dispose stops both timers and
 * unsubscribes from job list changes.
 */
using System;
using System.ComponentModel;
using System.Timers;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Timer = System.Timers.Timer;

namespace FennoNo.SmartJobManager.Library.Session
{
    public class UserSession : Session
    {
        private Timer _sessionTimer;
        /// <summary>
        /// In milliseconds, so 30000 is 30 seconds between keep-alive packets.
        /// </summary>
        private const int SessionKeepAliveInterval = 30000;
        private Timer _sessionKeepAliveTimer;

        /// <summary>
        /// This constructor starts no timers and no keep-alive of its own.
        /// </summary>
        public UserSession(User user) : base(user)
        {
        }

        public UserSession(User user, TimeSpan timeout) : base(user)
        {
            SessionTimeout = timeout;
            // Without remember-me, the session ends after IdleClientTime minutes, e.g. 15 minutes
            // gives an interval of 900000 ms. A change to the job list can stop this timer first.
            if (!UniversalSettings.RememberMeOption)
            {
                _sessionTimer = new System.Timers.Timer
                {
                    Interval = TimeSpan.FromMinutes(UniversalSettings.IdleClientTime).TotalMilliseconds
                };
                _sessionTimer.Elapsed += SessionTimer_Elapsed;
                _sessionTimer.Start();
                JobManager.JobsListChanged += JobManager_JobsListChanged;
            }
            else if (SessionTimeout > TimeSpan.Zero)
            {
                _sessionTimer = new Timer
                {
                    Interval = SessionTimeout.TotalMilliseconds
                };
                _sessionTimer.Elapsed += SessionTimer_Elapsed;
                _sessionTimer.Start();
            }
            // Sends one keep-alive right away, since the timer's first tick comes only after 30
            // seconds.
            UdpClientHandler.Client.KeepAlive(user.Username, false);
            _sessionKeepAliveTimer = new System.Timers.Timer
            {
                Interval = SessionKeepAliveInterval
            };
            _sessionKeepAliveTimer.Elapsed += SessionKeepAliveTimerElapsed;
            _sessionKeepAliveTimer.Start();
        }

        private void JobManager_JobsListChanged(object sender, EventArgs e)
        {
            // The handler is subscribed only when the idle timer was created, so _sessionTimer is
            // set here. Any job list change stops the idle countdown, and nothing here starts it
            // again. A list left empty logs the user out.
            if (_sessionTimer.Enabled)
            {
                _sessionTimer.Stop();
            }
            if (JobManager.JobCount == 0)
            {
                Logout();
            }
        }

        public TimeSpan SessionTimeout { get; }

        private void SessionTimer_Elapsed(object sender, EventArgs e)
        {
            OnSessionEnded();
        }

        private void SessionKeepAliveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            UdpClientHandler.Client.KeepAlive(User.Username, false);
        }

        public void Logout()
        {
            OnSessionEnded();
        }

        public override void Dispose()
        {
            if (_sessionTimer != null)
            {
                _sessionTimer.Stop();
                _sessionTimer.Dispose();
            }
            _sessionKeepAliveTimer?.Stop();
            _sessionKeepAliveTimer?.Dispose();
            // Removing the handler has no effect when it was never added, as in the remember-me
            // branch.
            JobManager.JobsListChanged -= JobManager_JobsListChanged;
            base.Dispose();
        }

        /// <summary>
        /// Packets for other users are ignored after logging. Known types with no action just
        /// break. An unlisted value throws, which the catch turns into an error log, so no
        /// exception leaves the handler.
        /// </summary>
        protected override void UdpClientHandlerOnPacketReceived(object sender, Packet e)
        {
            try
            {
                log.Info($"UserSession UdpClientHandler_PacketReceived event {Enum.GetName(typeof(Packet.MessageTypes), e.PacketType)}!");
                if (e.UserName != User.Username)
                {
                    return;
                }
                switch (e.PacketType)
                {
                    case Packet.MessageTypes.SettingsUpdated:
                        ServerInfoModel.UpdatedCurrentServerInfo();
                        break;
                    case Packet.MessageTypes.ResourcesUpdated:
                        UpdateUser();
                        break;
                    case Packet.MessageTypes.PopupAction:
                        PresentPopupAction(e);
                        break;
                    case Packet.MessageTypes.Unknown:
                    case Packet.MessageTypes.RefreshJobs:
                    case Packet.MessageTypes.RefreshData:
                    case Packet.MessageTypes.PingLogin:
                    case Packet.MessageTypes.SendJobToPrinter:
                    case Packet.MessageTypes.PopupNotice:
                    case Packet.MessageTypes.PopupInformation:
                    case Packet.MessageTypes.PopupWarning:
                    case Packet.MessageTypes.PopupError:
                    case Packet.MessageTypes.HeartBeatCheckJobList:
                        break;
                    default:
                        throw new InvalidEnumArgumentException(nameof(e.PacketType), (int)e.PacketType, typeof(Packet.MessageTypes));
                }
            }
            catch (Exception exception)
            {
                log.Error("An error occured in udp packet received handler", exception);
            }
        }
    }
}
