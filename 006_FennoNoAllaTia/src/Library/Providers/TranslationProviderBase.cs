namespace FennoNo.AllaTia.Library.Providers
{
    public abstract class TranslationProviderBase
    {
        /// <summary>
        /// Returns the text of the resource with the given name.
        /// </summary>
        public abstract string GetString(string name);
    }
}
