/*
 * Origin of server settings, carried in ExternalServerInfo to UniversalSettings.
 */
namespace FennoNo.SmartJobManager.Library
{
    public enum ServerSource
    {
        StandAlone,
        CentralServer,
        CsvFile
    }
}
