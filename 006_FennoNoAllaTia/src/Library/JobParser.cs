using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FennoNo.AllaTia.Library.ApiModels;

namespace FennoNo.AllaTia.Library
{
    /// <summary>
    /// Reads job facts from spooled job data: the PJL header (copies, duplex, render mode) and the
    /// PostScript page markers. Whatever the data does not tell stays null.
    /// </summary>
    public static class JobParser
    {
        private static readonly Regex PjlSet = new Regex(@"@PJL\s+SET\s+(\w+)\s*=\s*""?([^""\r\n]*)", RegexOptions.IgnoreCase);
        private static readonly Regex PostScriptPage = new Regex(@"^%%Page:", RegexOptions.Multiline);

        public static JobInfo Parse(string dataFilePath)
        {
            // Latin-1 keeps every byte as one character, so binary data does not disturb the search.
            var data = File.ReadAllText(dataFilePath, Encoding.GetEncoding("ISO-8859-1"));
            var info = new JobInfo();
            string renderMode = null;

            foreach (Match match in PjlSet.Matches(data))
            {
                var value = match.Groups[2].Value.Trim();
                switch (match.Groups[1].Value.ToUpperInvariant())
                {
                    case "COPIES":
                    case "QTY":
                        info.Copies = int.TryParse(value, out var copies) ? copies : info.Copies;
                        break;
                    case "DUPLEX":
                        info.Duplex = value.Equals("ON", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                        break;
                    case "RENDERMODE":
                        renderMode = value.ToUpperInvariant();
                        break;
                }
            }

            var pages = PostScriptPage.Matches(data).Count;
            if (pages > 0 && renderMode != null)
            {
                var color = renderMode == "COLOR";
                info.ColorCount = color ? pages : 0;
                info.MonoCount = color ? 0 : pages;
            }

            return info;
        }
    }
}
