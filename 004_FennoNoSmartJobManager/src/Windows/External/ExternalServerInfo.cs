/*
 * Server address, port and source read from the ServerSettingsResponse message into
 * UniversalSettings.
 */
using FennoNo.SmartJobManager.Library;

namespace FennoNo.SmartJobManager.Windows.External
{
    public class ExternalServerInfo
    {
        public string ServerAddress { get; set; }
        public int Port { get; set; }

        public ServerSource ServerSource { get; set; }
    }
}
