/*
 * Handles UDP packets for a machine session. Each packet's type is logged, and packets whose user
 * name differs from the environment user are dropped. The rest are dispatched by type to refresh
 * server settings, update the user, refresh jobs or show a popup action. Any exception in this
 * path is logged and not rethrown.
 */
using log4net;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.UdpCaller;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace FennoNo.SmartJobManager.Library.Session
{
    public class MachineSession : Session
    {
        public MachineSession(ApiModels.User user) : base(user) { }

        protected override void UdpClientHandlerOnPacketReceived(object sender, Packet e)
        {
            try
            {
                log.Info($"MachineSession UdpClientHandler_PacketReceived event {Enum.GetName(typeof(Packet.MessageTypes), e.PacketType)}! ");
                // The comparison uses the string inequality operator, so it is ordinal and
                // case-sensitive.
                if (e.UserName != UniversalSettings.GetEnvironmentUser())
                {
                    return;
                }

                switch (e.PacketType)
                {
                    case Packet.MessageTypes.SettingsUpdated:
                        ApiModels.ServerInfoModel.UpdatedCurrentServerInfo();
                        break;
                    case Packet.MessageTypes.ResourcesUpdated:
                        // Resource updates reach UpdateUser only when authentication runs in
                        // MachineSession mode; in any other mode they are ignored.
                        if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession)
                        {
                            break;
                        }
                        UpdateUser();
                        break;
                    case Packet.MessageTypes.RefreshJobs:
                        SessionManager.ResetIdleChecker();
                        // The refresh is awaited synchronously, so this handler blocks until the
                        // job refresh finishes.
                        JobManager.RefreshJobs(true).GetAwaiter().GetResult();
                        break;
                    case Packet.MessageTypes.PopupAction:
                        // The popup is skipped only when both conditions hold. For example, in
                        // another mode with no UserSession, the popup is still presented.
                        if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession
                            && SessionManager.UserSession != null)
                        {
                            break;
                        }
                        PresentPopupAction(e);
                        break;
                    // These types are listed so they do nothing instead of reaching the default
                    // branch.
                    case Packet.MessageTypes.Unknown:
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
                        // Any value not listed above throws here, and the catch below logs it.
                        throw new InvalidEnumArgumentException(
                            nameof(e.PacketType), (int)e.PacketType, typeof(Packet.MessageTypes));
                }
            }
            catch (Exception exception)
            {
                log.Error("An error occured in udp packet received handler", exception);
            }
        }
    }
}
