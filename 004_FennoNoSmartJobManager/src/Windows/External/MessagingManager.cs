/*
 * Links this process to another over XDMessaging string channels in Compatibility mode, exchanging
 * JSON. Incoming print requests are deserialized and raised through PrintRequestReceived, and
 * replies go back through SendPrintResponse. SendServerSettingsRequest broadcasts a request and
 * blocks until ListenerOnMessageReceived gets the response, stores it in UniversalSettings and
 * signals the shared wait handle. Close detaches the listener from its two channels.
 */
using System;
using System.Threading;
using FennoNo.SmartJobManager.Library;
using Newtonsoft.Json;
using log4net;
using XDMessaging;
using XDMessaging.Entities.Listeners;


namespace FennoNo.SmartJobManager.Windows.External
{
	public class MessagingManager
	{
		/// <summary>
		/// The listener hears only ServerSettingsResponse and PrintRequest; the other two names are
		/// used for sending.
		/// </summary>
		private const string ServerSettingsRequestChannel = "ServerSettingsRequest";
		private const string ServerSettingsResponseChannel = "ServerSettingsResponse";
		private const string RequestChannelName = "PrintRequest";
		private const string ResponseChannelName = "PrintResponse";

		private readonly ILog _log;
		private readonly IXDListener _listener;
		private readonly IXDBroadcaster _broadcaster;
		/// <summary>
		/// Shared between SendServerSettingsRequest, which waits on it, and the response handler,
		/// which sets it.
		/// </summary>
		private EventWaitHandle SpsWaitHandle;

		public static MessagingManager Instance { get; } = new MessagingManager();

		public MessagingManager()
		{
			_log = LogManager.GetLogger(typeof(MessagingManager));

			var client = new XDMessagingClient();

			_listener = client.Listeners.GetListenerForMode(XDTransportMode.Compatibility);
			_listener.RegisterChannel(RequestChannelName);
			_listener.RegisterChannel(ServerSettingsResponseChannel);
			// Attached after both channels are registered; Close removes it.
			_listener.MessageReceived += ListenerOnMessageReceived;
			_log.Debug($"Registered listener to channel {RequestChannelName}.");

			_broadcaster = client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility);
			_log.Debug($"Registered broadcaster to channel {ResponseChannelName}.");

			SpsWaitHandle = new AutoResetEvent(false);
		}

		/// <summary>
		/// Raised from the message handler with each deserialized request; exceptions from
		/// subscribers are caught and logged there.
		/// </summary>
		public event EventHandler<PrintRequest> PrintRequestReceived;

		public void SendPrintResponse(PrintResponse printResponse)
		{
			var message = JsonConvert.SerializeObject(printResponse);
			_log.Debug($"Sending message message to channel {ResponseChannelName}." + Environment.NewLine + message);
			_broadcaster.SendToChannel(ResponseChannelName, message);
		}

		/// <summary>
		/// Blocks the calling thread for up to IdleClientTime + 1 minutes, so a value of 5 waits at
		/// most 6. On timeout it only logs, and UniversalSettings keeps its previous values.
		/// Broadcast errors are logged, not rethrown.
		/// </summary>
		public void SendServerSettingsRequest()
		{
			_log.Debug($"Sending message message to channel {ServerSettingsRequestChannel}." + Environment.NewLine + " Requesting Server settings");
			try
			{
				_broadcaster.SendToChannel(ServerSettingsRequestChannel, "GetServerSettings");
				if (SpsWaitHandle.WaitOne(TimeSpan.FromMinutes(UniversalSettings.IdleClientTime + 1)))
					SpsWaitHandle.Reset();
				else
					_log.Info("IPC SendServerSettingsRequest command sent to SPS: TimeOut");
			}
			catch (Exception e)
			{
				_log.Error("Error while sending the request to services to get the settings: " + e.Message);
			}
		}

		/// <summary>
		/// Unregisters both channels the listener hears and detaches the handler; the broadcaster
		/// is left as is.
		/// </summary>
		public void Close()
		{
			_listener.UnRegisterChannel(RequestChannelName);
			_listener.UnRegisterChannel(ServerSettingsResponseChannel);
			_listener.MessageReceived -= ListenerOnMessageReceived;
			_log.Debug($"Unregistered listener to channel {RequestChannelName}.");
			_log.Debug($"Unregistered broadcaster to channel {ResponseChannelName}.");
		}

		private void ListenerOnMessageReceived(object sender, XDMessageEventArgs e)
		{
			_log.Debug($"Received message from channel {e.DataGram.Channel}." + Environment.NewLine + e.DataGram.Message);
			// Messages on any other channel are logged above and otherwise ignored.
			switch (e.DataGram.Channel)
			{
				case ServerSettingsResponseChannel:
					var serverInfo = JsonConvert.DeserializeObject<ExternalServerInfo>(e.DataGram.Message);
					// The settings are written before Set, so the waiting sender sees them once it
					// is released.
					UniversalSettings.FennoNoAddress = serverInfo.ServerAddress;
					UniversalSettings.Port = serverInfo.Port;
					UniversalSettings.ServerSource = serverInfo.ServerSource;
					SpsWaitHandle.Set();
					break;
				case RequestChannelName:
					try
					{
						// A malformed payload or a throwing subscriber lands in the catch below
						// and is only logged.
						var printRequest = JsonConvert.DeserializeObject<PrintRequest>(e.DataGram.Message);
						PrintRequestReceived?.Invoke(this, printRequest);
					}
					catch (Exception ex)
					{
						_log.Error("Processing received message error.", ex);
					}
					break;
			}
		}
	}
}
