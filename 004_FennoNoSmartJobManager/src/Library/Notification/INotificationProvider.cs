/*
 * Contract for showing jobs, popups, login and questions; only ShowQuestion is awaitable and
 * returns a bool, and the optional flags default to false.
 */
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.UdpCaller;

namespace FennoNo.SmartJobManager.Library.Notification
{
    public interface INotificationProvider
    {
        void ShowJob(Job job, bool isExternal = false, bool isFailoverPrinting = false);
        void ShowPopup(PopupAction action);
        void ShowLogin(bool isExternal = false);
        Task<bool> ShowQuestion(Question question);
    }
}
