namespace FennoNo.AllaTia.Library
{
    /// <summary>
    /// Where the server settings come from; the numbers are the registry's and the Smart Job
    /// Manager's.
    /// </summary>
    public enum ServerSource
    {
        StandAlone,
        CentralServer,
        CsvFile
    }

    /// <summary>
    /// How jobs are handled while the server cannot confirm them; the numbers are the registry's and
    /// the Smart Job Manager's accounting modes.
    /// </summary>
    public enum OfflineMode
    {
        Always,
        Restricted,
        OnlyOnline
    }

    public enum FallbackPrinterOperationResult
    {
        FbPrinterReady,
        SendToFbPrinterSucceed,
        SendToFbPrinterFail,
        UserCancelFbPrinter,
        NoFbPrinterAvailable,
        FallbackPrinterOfflineModeError
    }
}
