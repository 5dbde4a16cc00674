/*
 * Reply codes; the server sends Accepted and Rejected to clients as single bytes.
 */
namespace FennoNo.CSharp.Library.LPR.Shared
{
    public enum Responses
    {
        Accepted = 0,
        QueueNotAcceptingJobs = 1,
        QueueFull = 2,
        BadJobFormat = 3,
        Rejected = 4,
        NoResult = 5
    }
}
