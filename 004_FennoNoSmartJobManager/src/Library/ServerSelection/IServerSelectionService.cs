/*
 * Loads server entries from a CSV file, then picks one for a set of IP addresses.
 */
using System.Collections.Generic;

namespace FennoNo.SmartJobManager.Library.ServerSelection
{
    public interface IServerSelectionService
    {
        IReadOnlyList<ServerInfo> Servers { get; }
        void Initialize(string serverConfigCsvFile);
        ServerInfo SelectServer(string[] ipAddresses);
    }
}
