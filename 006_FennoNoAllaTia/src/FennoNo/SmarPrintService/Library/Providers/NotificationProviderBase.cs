/*
 * Defines an abstract sink that shows a Notification, with an overload that also takes a button
 * style, and the mutable Notification payload: title and body with their parameter arrays, target
 * user, timeout, interactivity flag and button texts.
 */
namespace FennoNo.SmarPrintService.Library.Providers
{
    public abstract class NotificationProviderBase
    {
        public abstract void Show(Notification notif);
        public abstract void Show(Notification notif, NotificationButtonStyle buttonStyle);
    }


    public class Notification
    {
        public string Title { get; set; }
        /// <summary>
        /// The parameter arrays start empty rather than null, so a caller can read them without a
        /// null check unless they are set to null.
        /// </summary>
        public string[] Titleparam { get; set; } = new string[0];
        public string Body { get; set; }
        public string[] Bodyparam { get; set; } = new string[0];
        public string DestinationUser { get; set; }
        public int Timeout { get; set; }
        public bool UserInteractive { get; set; }

        public string YesButtonText { get; set; }
        public string CancelButtonText { get; set; }
    }
}
