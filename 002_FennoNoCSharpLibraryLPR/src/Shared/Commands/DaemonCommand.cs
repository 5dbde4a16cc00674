/*
 * Parses one daemon command line into a code and a queue name, and collects the receive-job
 * sub-commands that follow it. Verify checks the stored file of each sub-command, and Dispose
 * deletes those files.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FennoNo.CSharp.Library.LPR.Shared.Commands
{
    /// <summary>
    /// Daemon command line (RFC 1179 section 5): "&lt;code&gt;&lt;queue&gt;\n", with the files
    /// received for it. Disposing it deletes the stored files.
    /// </summary>
    public class DaemonCommand : IDisposable
    {
        public enum CommandCodes
        {
            PrintAnyWaitingJobs = 0x01,
            ReceivePrintJob = 0x02,
            SendQueueStateShort = 0x03,
            SendQueueStateLong = 0x04,
            RemoveJobs = 0x05
        }

        public CommandCodes CommandCode { get; set; }

        public string Queue { get; set; }

        public List<ReceiveJobSubCommand> SubCommands { get; set; } = new List<ReceiveJobSubCommand>();

        public void DeserializeCommand(byte[] line)
        {
            // Every trailing line feed is trimmed, so a line holding only a line feed counts as
            // empty and throws.
            var text = Encoding.ASCII.GetString(line).TrimEnd('\n');
            if (text.Length == 0)
            {
                throw new LprException("Empty daemon command");
            }
            // The first character is cast without a check, so an unknown code gives a value
            // outside CommandCodes.
            CommandCode = (CommandCodes)text[0];
            // Operands after the queue name (RFC 1179 5.3 - 5.5) are separated by a space.
            Queue = text.Substring(1).Split(' ')[0];
        }

        public void AddSubcommand(ReceiveJobSubCommand subCommand)
        {
            SubCommands.Add(subCommand);
        }

        public void Verify()
        {
            // Stops at the first sub-command whose file fails its check by letting that exception
            // through.
            foreach (var subCommand in SubCommands)
            {
                subCommand.Verify();
            }
        }

        public void Dispose()
        {
            // Deletes the file of every sub-command, including those that failed Verify.
            foreach (var subCommand in SubCommands)
            {
                subCommand.Delete();
            }
        }
    }
}
