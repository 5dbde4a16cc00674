namespace FennoNo.SmartJobManager.Library.ServerSelection
{
    /// <summary>
    /// A row of the server table; the columns the program reads.
    /// </summary>
    public class ServerInfo
    {
        public string Subnet { get; set; }
    }
}
