/*
 * Presentation kind of a question; Form is the zero default.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public enum QuestionTypes
    {
        Form,
        Dialog
    }
}
