/*
 * Whether a search matches text anywhere or only at its start.
 */
namespace FennoNo.SmartJobManager.Library.Search
{
    public enum SearchMode
    {
        Contains,
        StartsWith
    }
}
