/*
 * Gives typed access to the assembly's Resources string table. The ResourceManager is created on
 * first use and then reused, and each property looks up its name for the current UI culture.
 */
namespace AllaTia.FallBackSettings.Properties
{
    /// <summary>
    /// The texts of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("AllaTia.FallBackSettings.Properties.Resources", typeof(Resources).Assembly));

        internal static string Job => ResourceManager.GetString("Job");

        internal static string Available => ResourceManager.GetString("Available");

        internal static string Unavailable => ResourceManager.GetString("Unavailable");
    }
}
