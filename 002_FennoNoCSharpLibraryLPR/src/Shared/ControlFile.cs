/*
 * Holds control-file lines in the order they were added and turns them into the file's bytes. Each
 * LineNames value is the command letter itself, so a cast to char gives the line's first
 * character.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FennoNo.CSharp.Library.LPR.Shared
{
    /// <summary>
    /// RFC 1179 control file: one line per command, a command letter followed by its operand.
    /// </summary>
    public class ControlFile
    {
        public enum LineNames
        {
            ClassForBannerPage = 'C',
            HostName = 'H',
            IndentPrinting = 'I',
            JobNameForBannerPage = 'J',
            PrintBannerPage = 'L',
            MailWhenPrinted = 'M',
            NameOfSourceFile = 'N',
            UserIdentification = 'P',
            SymbolicLinkData = 'S',
            TitleForPr = 'T',
            UnlinkDataFile = 'U',
            WidthOfOutput = 'W',
            PrintFormattedFile = 'f',
            PrintFileLeavingControlCharacters = 'l',
            PrintPostScriptFile = 'o',
            PrintWithPr = 'p',
        }

        private readonly List<KeyValuePair<LineNames, string>> _lines = new List<KeyValuePair<LineNames, string>>();

        public void AddLine(LineNames name, string value)
        {
            // Duplicates are not checked: adding a name twice writes two lines.
            _lines.Add(new KeyValuePair<LineNames, string>(name, value));
        }

        public bool HasLine(LineNames name) => _lines.Any(x => x.Key == name);

        public byte[] Serialize()
        {
            var sb = new StringBuilder();
            foreach (var line in _lines)
            {
                // For example, UserIdentification with "user1" becomes "Puser1" plus a line feed;
                // values are written as given.
                sb.Append((char)line.Key).Append(line.Value).Append('\n');
            }
            // UTF-8, so a non-ASCII value takes more bytes than characters.
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
