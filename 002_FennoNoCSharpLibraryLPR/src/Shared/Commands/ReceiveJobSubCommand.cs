/*
 * Parses a receive-job sub-command line and tracks the file stored for it. DeserializeCommand sets
 * the byte count and a path under Settings.StoragePath named by the caller's Guid. GetDataStream
 * reads that file, Verify compares its size with the announced count, and Delete removes it.
 */
using System;
using System.IO;
using System.Text;

namespace FennoNo.CSharp.Library.LPR.Shared.Commands
{
    /// <summary>
    /// Sub-command of "receive a printer job" (RFC 1179 section 6): a control or data file
    /// announced as "&lt;code&gt;&lt;count&gt; &lt;name&gt;\n" and stored under Settings.StoragePath.
    /// </summary>
    public class ReceiveJobSubCommand
    {
        public enum CommandCodes
        {
            AbortJob = 0x01,
            ReceiveControlFile = 0x02,
            ReceiveDataFile = 0x03
        }

        public CommandCodes CommandCode { get; set; }

        public int ByteCount { get; set; }

        public string BackingDataFilePath { get; set; }

        public void DeserializeCommand(byte[] line, Guid id)
        {
            var text = Encoding.ASCII.GetString(line).TrimEnd('\n');
            if (text.Length == 0)
            {
                throw new LprException("Empty sub-command");
            }
            CommandCode = (CommandCodes)text[0];
            if (CommandCode != CommandCodes.ReceiveControlFile && CommandCode != CommandCodes.ReceiveDataFile)
            {
                // Abort and unknown codes carry no count or file, so ByteCount and
                // BackingDataFilePath keep their earlier values.
                return;
            }
            // The file name sent in the line is ignored. For example, a control-file line ending
            // in "123 cfA001host" gives a ByteCount of 123 and a path of the Guid plus ".cf". A
            // non-numeric count makes int.Parse throw.
            ByteCount = int.Parse(text.Substring(1).Split(' ')[0]);
            var extension = CommandCode == CommandCodes.ReceiveControlFile ? ".cf" : ".df";
            BackingDataFilePath = Path.Combine(Settings.StoragePath, id + extension);
        }

        public FileStream GetDataStream()
        {
            // The file must already exist. FileShare.ReadWrite lets it be opened while another
            // handle still reads or writes it.
            return new FileStream(BackingDataFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public void Verify()
        {
            if (string.IsNullOrEmpty(BackingDataFilePath))
            {
                throw new ArgumentNullException(null, "BackingDataFilePath");
            }
            var file = new FileInfo(BackingDataFilePath);
            if (!file.Exists)
            {
                throw new FileNotFoundException("Job file is missing", BackingDataFilePath);
            }
            if (file.Length != ByteCount)
            {
                throw new FileLoadException($"Job file has {file.Length} bytes, {ByteCount} expected", BackingDataFilePath);
            }
        }

        public void Delete()
        {
            // Does nothing when no path was set or the file is gone, so it can be called more than
            // once.
            if (!string.IsNullOrEmpty(BackingDataFilePath) && File.Exists(BackingDataFilePath))
            {
                File.Delete(BackingDataFilePath);
            }
        }
    }
}
