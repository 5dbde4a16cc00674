using System.Net.NetworkInformation;
using FennoNo.AllaTia.Library.Service;

namespace FennoNo.AllaTia.Library
{
    /// <summary>
    /// Formats a user name as a user principal name: "user@domain", with the computer's domain.
    /// </summary>
    public class UpnFormatProvider : UsernameFormatter
    {
        public override string ApplyFormatting(string username)
        {
            // Linux reports a machine without a domain as "(none)".
            var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(domain) || domain == "(none)")
            {
                return username;
            }

            // "DOMAIN\user" keeps only the user part.
            var user = username.Substring(username.LastIndexOf('\\') + 1);
            return user.Contains("@") ? user : $"{user}@{domain}";
        }
    }
}
