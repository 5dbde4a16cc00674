/*
 * Small file helpers: a recursive directory size sum, and a writer that saves a printer list as a
 * three-column CSV under a process-wide lock.
 */
using System;
using System.IO;
using FennoNo.AllaTia.Library.ApiModels;

namespace FennoNo.AllaTia.Library
{
    public static class FileTools
    {
        private static readonly object _writePrintersCSVFile = new Object();
        /// <summary>
        /// Adds up the byte length of every file under dir, subdirectories included; a tree with no
        /// files gives 0.
        /// </summary>
        public static long GetDirectorySize(string dir)
        {
            string[] files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);

            long totalLength = 0;
            foreach (string file in files)
                totalLength += new FileInfo(file).Length;

            return totalLength;
        }
        public static void AppendPrintersCSVContent(string file, FennoNoPrinter[] content)
        {
            lock (_writePrintersCSVFile)
            {
                // create directory if not exists
                string directoryPath = Path.GetDirectoryName(file);
                if (!Directory.Exists(directoryPath)) { Directory.CreateDirectory(directoryPath); }

                // File.CreateText truncates the file, so each call replaces the whole content
                // instead of appending.
                using (StreamWriter streamWriter = File.CreateText(file))
                {
                    streamWriter.WriteLine("DeviceName,IpAddress,Location");
                    foreach (FennoNoPrinter printer in content)
                    {
                        // Name and Location are quoted with inner quotes doubled, so Lab "A"
                        // becomes "Lab ""A"""; a null value writes an empty quoted field, and
                        // IpAddress is written unquoted.
                        var toWrite = $"\"{printer.Name?.Replace("\"", "\"\"")}\"," + $"{printer.IpAddress},\"{printer.Location?.Replace("\"", "\"\"")}\"";
                        streamWriter.WriteLine(toWrite);
                    }
                }
            }
        }
    }
}
