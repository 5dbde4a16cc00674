namespace FennoNo.CSharp.Library.LPR.Shared
{
    /// <summary>
    /// Single status bytes sent to the client; 0 also serves as the acknowledgement byte.
    /// </summary>
    public enum Responses
    {
        Accepted = (byte)0,
        QueueNotAcceptingJobs = (byte)1,
        QueueFull = (byte)2,
        BadJobFormat = (byte)3,
        Rejected = (byte)4,
        NoResult = (byte)5
    }
}
