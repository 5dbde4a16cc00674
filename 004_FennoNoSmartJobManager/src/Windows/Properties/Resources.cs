/*
 * Looks up the program's localized strings. Each property asks one shared ResourceManager for the
 * string under its own key in Culture. Nothing is cached beyond the manager, so a change to
 * Culture affects the next read of every property.
 */
using System.Globalization;
using System.Resources;

namespace FennoNo.SmartJobManager.Windows.Properties
{
    /// <summary>
    /// The texts of Resources.resx, in the culture the program has chosen.
    /// </summary>
    public class Resources
    {
        /// <summary>
        /// Created on first use and then reused for every lookup.
        /// </summary>
        private static ResourceManager resourceMan;

        /// <summary>
        /// The base name has to match the name of the embedded resources in this assembly, or
        /// lookups throw MissingManifestResourceException.
        /// </summary>
        public static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("FennoNo.SmartJobManager.Windows.Properties.Resources", typeof(Resources).Assembly));

        /// <summary>
        /// When null, lookups use the current thread's UI culture. A culture that lacks a key falls
        /// back to its parent culture and then to the neutral resources.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// A key that is absent from the resources of every culture returns null rather than
        /// throwing.
        /// </summary>
        public static string AlreadyRunning => ResourceManager.GetString("AlreadyRunning", Culture);

        public static string AppName => ResourceManager.GetString("AppName", Culture);

        /// <summary>
        /// Returned exactly as stored in the resources; this class fills in no values.
        /// </summary>
        public static string TotalLimit => ResourceManager.GetString("TotalLimit", Culture);

        public static string MonoLimit => ResourceManager.GetString("MonoLimit", Culture);

        public static string ColorLimit => ResourceManager.GetString("ColorLimit", Culture);

        public static string ScanLimit => ResourceManager.GetString("ScanLimit", Culture);

        public static string CreditSpent => ResourceManager.GetString("CreditSpent", Culture);

        public static string QuotaSpent => ResourceManager.GetString("QuotaSpent", Culture);

        /// <summary>
        /// Each property names its key as a literal string, so renaming a key in Resources.resx
        /// needs the matching string changed here.
        /// </summary>
        public static string TotalPagesName => ResourceManager.GetString("TotalPagesName", Culture);

        public static string MonoPagesName => ResourceManager.GetString("MonoPagesName", Culture);

        public static string ColorPagesName => ResourceManager.GetString("ColorPagesName", Culture);

        public static string QuotaCostBalance => ResourceManager.GetString("QuotaCostBalance", Culture);

        public static string ScanPagesName => ResourceManager.GetString("ScanPagesName", Culture);

        public static string CreditBalance => ResourceManager.GetString("CreditBalance", Culture);

        public static string CreditBalanceExternal => ResourceManager.GetString("CreditBalanceExternal", Culture);

        /// <summary>
        /// Singular and plural forms are separate keys, and this class does not choose between
        /// them.
        /// </summary>
        public static string Second => ResourceManager.GetString("Second", Culture);

        public static string Seconds => ResourceManager.GetString("Seconds", Culture);

        public static string Minute => ResourceManager.GetString("Minute", Culture);

        public static string Minutes => ResourceManager.GetString("Minutes", Culture);

        public static string Hour => ResourceManager.GetString("Hour", Culture);

        public static string Hours => ResourceManager.GetString("Hours", Culture);

        public static string Day => ResourceManager.GetString("Day", Culture);

        public static string Days => ResourceManager.GetString("Days", Culture);

        public static string Month => ResourceManager.GetString("Month", Culture);

        public static string Months => ResourceManager.GetString("Months", Culture);

        /// <summary>
        /// Like the others, these are read afresh on each access, so a Culture change while the
        /// program runs shows up in them at once.
        /// </summary>
        public static string CostQuotaDescription => ResourceManager.GetString("CostQuotaDescription", Culture);

        public static string PagesQuotaDescription => ResourceManager.GetString("PagesQuotaDescription", Culture);

        public static string LastXDaysCostQuotaDescription => ResourceManager.GetString("LastXDaysCostQuotaDescription", Culture);

        public static string LastXDaysPagesQuotaDescription => ResourceManager.GetString("LastXDaysPagesQuotaDescription", Culture);

        /// <summary>
        /// Each read makes one ResourceManager lookup; nothing is kept between reads.
        /// </summary>
        public static string Jobs => ResourceManager.GetString("Jobs", Culture);

        public static string Pages => ResourceManager.GetString("Pages", Culture);

        public static string Copies => ResourceManager.GetString("Copies", Culture);

        public static string Color => ResourceManager.GetString("Color", Culture);

        public static string BlackAndWhite => ResourceManager.GetString("BlackAndWhite", Culture);

        public static string Duplex => ResourceManager.GetString("Duplex", Culture);

        public static string TotalPages => ResourceManager.GetString("TotalPages", Culture);

        public static string Account => ResourceManager.GetString("Account", Culture);

        /// <summary>
        /// As with the rest, a missing key gives null, which the caller receives as it is.
        /// </summary>
        public static string Offline => ResourceManager.GetString("Offline", Culture);

        public static string SelectAccount => ResourceManager.GetString("SelectAccount", Culture);

        public static string SelectProject => ResourceManager.GetString("SelectProject", Culture);

        public static string PleaseLogin => ResourceManager.GetString("PleaseLogin", Culture);

        public static string ServerOffline => ResourceManager.GetString("ServerOffline", Culture);

        public static string IncorrectServerVersion => ResourceManager.GetString("IncorrectServerVersion", Culture);

        /// <summary>
        /// The key of each property is its own name, digits included, so these two are separate
        /// resource entries.
        /// </summary>
        public static string Version82LowerThanMinimum => ResourceManager.GetString("Version82LowerThanMinimum", Culture);

        public static string Version90LowerThanMinimum => ResourceManager.GetString("Version90LowerThanMinimum", Culture);
    }
}
