/*
 * Lists the computer's IPv4 addresses and passes the platform's address-change notice on to
 * EventHandler subscribers.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// This computer's IPv4 addresses, and news of their change.
    /// </summary>
    public static class NetworkManager
    {
        public static string[] IpAddresses =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => address.Address.ToString())
                .ToArray();

        public static event EventHandler IpAddressChanged
        {
            add => NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(value);
            // Removing the same handler instance that was added unhooks it, because both wrappers
            // have the same target and method.
            remove => NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(value);
        }
    }
}
