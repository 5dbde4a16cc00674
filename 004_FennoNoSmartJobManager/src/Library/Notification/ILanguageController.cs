/*
 * Culture switching, by default or by name, and translation lookup by key.
 */
namespace FennoNo.SmartJobManager.Library.Notification
{
    public interface ILanguageController
    {
        void ChangeCulture();
        void ChangeCulture(string lang);
        string GetTranslation(string key);
    }
}
