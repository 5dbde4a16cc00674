/*
 * Outcome of a server version check: compatible, or which minimum failed.
 */
namespace FennoNo.SmartJobManager.Library.Session
{
    public enum ServerCompatibility
    {
        Compatible,
        Version82LowerThanMinimum,
        Version90LowerThanMinimum
    }
}
