/*
 * Reacts to network address changes by refreshing the server settings and then starting a
 * last-used-printer update in the background.
 */
using log4net;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Windows.ServerConfiguration;
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace FennoNo.AllaTia.Library
{
    public class NetworkAddressChanged
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(NetworkAddressChanged));

        public NetworkAddressChanged()
        {
            // Each constructed instance adds one more subscription of the same static handler.
            NetworkChange.NetworkAddressChanged += AddressChangedCallback;
        }

        private static void AddressChangedCallback(object sender, EventArgs e)
        {
            log.Info("AddressChangedCallback event");
            ServerSettingsHelper.RefreshUpdateServerSettings(true);
            // Not awaited; UpdateLastUsedPrinters logs its own errors.
            Task.Run(() => FallbackPrintingHelper.UpdateLastUsedPrinters());
        }
    }
}
