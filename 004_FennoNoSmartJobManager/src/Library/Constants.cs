using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// Constants of the program; the brand and its icons come from config.ini next to the program.
    /// </summary>
    public static class Constants
    {
        private static IDictionary<string, string> _configurationSjm;
        private static string _hostname;

        public enum Brands
        {
            aQrate
        }

        public enum Platforms
        {
            Windows,
            Mac
        }

        /// <summary>
        /// This build is the Windows program.
        /// </summary>
        public static Platforms CurrentPlatform => Platforms.Windows;

        /// <summary>
        /// The "key=value" lines of config.ini: Brand, BrandIcon, BrandGrayIcon.
        /// </summary>
        public static IDictionary<string, string> ConfigurationSJM =>
            _configurationSjm ?? (_configurationSjm = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.ini"))
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim().Trim('"')));

        public static string Branding => ConfigurationSJM["Brand"];

        public static string Hostname => _hostname ?? (_hostname = Dns.GetHostName().ToUpper(CultureInfo.InvariantCulture));
    }
}
