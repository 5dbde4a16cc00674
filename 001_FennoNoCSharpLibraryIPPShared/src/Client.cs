using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using FennoNo.CSharp.Library.IPP.Shared;
using FennoNo.CSharp.Library.IPP.Shared.Models.Requests;

namespace FennoNo.CSharp.Library.IPP
{
    public static class Client
    {
        /// <summary>
        /// Prints <paramref name="data"/> with a Print-Job request to the printer at
        /// <paramref name="address"/> (ipp, ipps, http or https); the client is disposed afterwards.
        /// Throws IppException when the printer does not accept the job.
        /// </summary>
        public static void Send(string address, Stream data, HttpClient client)
        {
            var printerUri = Regex.Replace(address, "^http", "ipp", RegexOptions.IgnoreCase);
            using (var connection = new Connection(client))
            {
                connection.SendData(address, new PrintJobRequest(printerUri, Environment.UserName), data);
            }
        }
    }
}
