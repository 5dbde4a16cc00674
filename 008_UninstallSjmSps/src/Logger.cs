/*
 * Stamps each message with the current local time in general date format, adds any exception's
 * text on a new line, and writes the result both to the console and to the end of the file named
 * at construction.
 */
using System;
using System.IO;


namespace UninstallSjmSps
{
    public class Logger
    {
        private readonly string _fileName;

        public Logger(string fileName)
        {
            _fileName = fileName;
        }

        public void WriteLine(string message, Exception ex = null)
        {
            string logMessage = string.Format("[{0:G}] {1}", DateTime.Now, message);
            if (ex != null)
            {
                logMessage += string.Format("{0}{1}", Environment.NewLine, ex);
            }
            logMessage += Environment.NewLine;

            WriteLogMessage(logMessage);
        }

        private void WriteLogMessage(string logMessage)
        {
            Console.Write(logMessage);
            // File.AppendAllText creates the file if it is missing. A relative name such as the
            // one Program passes resolves against the current working directory.
            File.AppendAllText(_fileName, logMessage);
        }
    }
}
