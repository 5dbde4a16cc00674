/*
 * Distinguishes generic input from password input; Generic is the zero default.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public enum InputTypes
    {
        Generic,
        Password
    }
}
