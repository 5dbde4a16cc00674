namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    /// <summary>
    /// The one API caller for the server in the settings.
    /// </summary>
    public static class ApiCallerAccessor
    {
        private const string ApiAddress = "/api/v2/";
        private static readonly object CallerLock = new object();
        private static FennoNoApiCaller _caller;

        public static FennoNoApiCaller Caller
        {
            get
            {
                lock (CallerLock)
                {
                    return _caller ?? (_caller = new FennoNoApiCaller($"{(UniversalSettings.Ssl ? "https" : "http")}://{UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}", ApiAddress));
                }
            }
        }

        /// <summary>
        /// Drops the caller, so that the next call goes to the server now in the settings.
        /// </summary>
        public static void RefreshCaller()
        {
            lock (CallerLock)
            {
                _caller?.Dispose();
                _caller = null;
            }
        }
    }
}
