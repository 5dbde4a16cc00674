/*
 * Login method codes; the default value 0 matches no member.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
    public enum LoginInfoType
    {
        Unknown = -1,
        Card = 1,
        Pin = 2,
        UserPass = 3
    }
}
