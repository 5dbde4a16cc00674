/*
 * Which field a search compares against, including code-or-name matching.
 */
namespace FennoNo.SmartJobManager.Library.Search
{
    public enum SearchProperty
    {
        Code,
        Name,
        CodeOrName
    }
}
