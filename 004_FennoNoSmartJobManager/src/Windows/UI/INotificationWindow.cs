/*
 * Visibility flag plus vertical position and height of a notification window.
 */
namespace FennoNo.SmartJobManager.Windows.UI
{
    public interface INotificationWindow 
    {
        bool Showing { get; set; }
        double Top { get; set; }
        double Height { get; set; }
    }
}
