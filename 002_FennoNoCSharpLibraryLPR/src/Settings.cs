namespace FennoNo.CSharp.Library.LPR
{
    /// <summary>
    /// Settings shared by the LPR server and its commands.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Folder where received control and data files are written.
        /// </summary>
        public static string StoragePath { get; set; } = System.IO.Path.GetTempPath();
    }
}
