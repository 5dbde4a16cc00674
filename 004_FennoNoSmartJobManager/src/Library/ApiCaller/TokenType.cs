/*
 * Enumerates the token kinds the API caller namespace distinguishes.
 */
namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public enum TokenType
    {
        ClientCredentials,
        TrustedUser,
        LoginInfo
    }
}
