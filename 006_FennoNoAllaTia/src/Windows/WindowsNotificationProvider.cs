/*
 * Shows notifications on Windows by localizing them and broadcasting them as JSON on the
 * "SpsNotification" channel through XDMessaging. Title and Body arrive as resource keys with
 * format parameters. The button style chooses which localized button labels are set and whether
 * the notification expects user interaction. WindowsTranslationProvider supplies the strings with
 * the branding placeholder filled in.
 */
using System;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.Providers;
using FennoNo.SmarPrintService.Library.Providers;
using Newtonsoft.Json;
using XDMessaging;
using log4net;

namespace FennoNo.AllaTia.Windows
{
	public class WindowsNotificationProvider : NotificationProviderBase
	{
		public override void Show(Notification notif)
		{
			Show(notif, NotificationButtonStyle.None);
		}

		public override void Show(Notification notif, NotificationButtonStyle buttonStyle)
		{
			try
			{
				// A missing resource key, or a format string needing more parameters than given,
				// throws; the catch below logs it and nothing is sent.
				notif.Title = string.Format(resources.GetString(notif.Title), notif.Titleparam);
				notif.Body = string.Format(resources.GetString(notif.Body), notif.Bodyparam);

				notif.UserInteractive = true;
				switch (buttonStyle)
				{
					case NotificationButtonStyle.BtnRetryCancel:
						notif.YesButtonText = resources.GetString("RetryBtn");
						notif.CancelButtonText = resources.GetString("CancelBtn");
						break;
					case NotificationButtonStyle.BtnYesNo:
						notif.YesButtonText = resources.GetString("YesBtn");
						notif.CancelButtonText = resources.GetString("NoBtn");
						break;
					case NotificationButtonStyle.BtnDismiss:
						notif.CancelButtonText = resources.GetString("DismissBtn");
						break;
					default:
						// None, and any other unlisted style, sends a notification without buttons
						// and marks it non-interactive.
						notif.UserInteractive = false;
						break;
				}

				var value = JsonConvert.SerializeObject(notif);
				log.Info($"IPC SpsNotification command: {value}");
				client.Broadcasters.GetBroadcasterForMode(XDTransportMode.Compatibility)
					.SendToChannel("SpsNotification", value);
			}
			catch (Exception e)
			{
				log.Error($"Failed to show notification for user {notif.DestinationUser}", e);
			}
		}


		private static readonly ILog log = LogManager.GetLogger(typeof(WindowsNotificationProvider));
		public static readonly WindowsTranslationProvider resources = new WindowsTranslationProvider();
		private static XDMessagingClient client = new XDMessagingClient();
	}


	public class WindowsTranslationProvider : TranslationProviderBase
	{
		public override string GetString(string name)
		{
			// Branding is substituted before Show passes the text to string.Format, which would
			// reject the non-numeric {Branding} placeholder.
			return Properties.Resources.ResourceManager.GetString(name)
				.Replace("{Branding}", Constants.Branding);
		}
	}
}
