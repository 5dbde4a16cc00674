using System;
using System.Management;

using static FennoNo.AllaTia.Library.PrintDevice;

namespace FennoNo.AllaTia.Windows.AllaTia.Library.Utils
{
    /// <summary>
    /// Windows based implementation of the printer utilities
    /// </summary>
    static class PrinterUtils
    {
        /// <summary>
        /// Builds ipp url in the format given be the PrintingProtocol
        /// </summary>
        internal static string BuildIppUrl(PrintingProtocols protocol, string template, string address, int port)
        {
            // The template supplies the path. Port and host always override it, and IPPS maps to
            // https while every other protocol maps to http.
            var uriBuilder = new UriBuilder(template)
            {
                Port = port,
                Host = address,
                Scheme = protocol == PrintingProtocols.IPPS ? "https" : "http"
            };

            return uriBuilder.ToString();
        }
    }
}
