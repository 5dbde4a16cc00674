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

        private static string ReadConfig(string key)
        {
            try
            {
                var value = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.ini"))
                    .Select(x => x.Split(new[] { '=' }, 2))
                    .Where(x => x.Length == 2 && x[0].Trim() == key)
                    .Select(x => x[1].Trim('"'))
                    .FirstOrDefault();
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
