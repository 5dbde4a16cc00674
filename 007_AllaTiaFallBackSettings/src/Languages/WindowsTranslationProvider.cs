namespace AllaTia.FallBackSettings.Languages
{
    public class WindowsTranslationProvider
    {
        /// <summary>
        /// The resource text with its {Branding} placeholder replaced by the brand name.
        /// </summary>
        public string GetString(string name)
        {
            return Properties.Resources.ResourceManager.GetString(name)
                .Replace("{Branding}", Constants.Branding);
        }
    }
}
