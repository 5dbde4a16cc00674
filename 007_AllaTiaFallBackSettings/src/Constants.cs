using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AllaTia.FallBackSettings
{
    public static class Constants
    {
        public const string AlterFallbackPrintingDialog = "AlterFallbackPrintingDialog";

        /// <summary>
        /// File name of the brand's icon under Icons, from config.ini beside the program; Print.ico
        /// when none is set.
        /// </summary>
        public static string BrandIcon => ReadConfig("BrandIcon") ?? "Print.ico";

        public static string Branding => ReadConfig("Brand") ?? string.Empty;

        // config.ini is read once, on first use.
        private static readonly Lazy<ILookup<string, string>> Config = new Lazy<ILookup<string, string>>(() =>
        {
            try
            {
                return File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.ini"))
                    .Select(x => x.Split(new[] { '=' }, 2))
                    .Where(x => x.Length == 2)
                    .ToLookup(x => x[0].Trim(), x => x[1].Trim('"'));
            }
            catch (IOException)
            {
                return new string[0].ToLookup(x => x);
            }
        });

        private static string ReadConfig(string key)
        {
            var value = Config.Value[key].FirstOrDefault();
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
