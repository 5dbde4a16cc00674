using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FennoNo.AllaTia.Windows.AllaTia.Library.Service.Queues
{
	/// <summary>
	/// This class injects PJL commands to original job.
	/// </summary>
	public class PjlCommandsInjector
	{
		/// <summary>
		/// Projl control class. Determinate if PJL command has been injected.
		/// </summary>
		private class PjlCmdControl
		{
			public string Pjl { get; private set; }
			public string PjlCommandName { get; private set; }
			public bool Injected { get; set; }

			public PjlCmdControl(string pjlCmd)
			{
				Pjl = pjlCmd;
				// Each command must contain '='. The name is the trimmed text before it, e.g.
				// "@PJL SET COPIES = 2" gives "@PJL SET COPIES".
				PjlCommandName = pjlCmd.Substring(0, pjlCmd.IndexOf('=')).Trim();
			}
		}

		/// <summary>
		/// Inject PJL commands from Pjl parameter
		/// if some source PJL command already exist.
		/// </summary>
		/// <param name="sourceData">Source job file.</param>
		/// <param name="targetInjected">Targer for injecting PJLs</param>
		/// <param name="pjl">PJL commands for injection</param>
		public async Task InjectPjlCommands(Stream sourceData, string targetInjected, string[] pjl)
		{
			var pjlCmds = pjl.Select(c => new PjlCmdControl(c)).ToList();
			bool pclHeader = false;
			using (var sr = new StreamReader(sourceData, Encoding.Default))
			{
				using (var sw = new StreamWriter(new FileStream(targetInjected, FileMode.Create), Encoding.Default))
				{
					// This is needed for right split up pjl commands while inject it.
					sw.NewLine = "\n";
					string line;
					while ((line = await sr.ReadLineAsync()) != null)
					{
						// Header lines are handled one at a time. The first line without @PJL, or
						// the ENTER LANGUAGE line, ends the header and stops line parsing.
						if (line.Contains("@PJL") && !line.Contains("ENTER LANGUAGE"))
						{
							pclHeader = true;
							line = InjectPjlCmd(line, pjlCmds);
							await sw.WriteLineAsync(line);
						}
						else
						{
							// Commands that replaced no header line are inserted just before the
							// closing line, but only if at least one PJL line was seen.
							line = pclHeader ? AddNotInjectedPjlCmd(line, pjlCmds, sw.NewLine) : line;
							await sw.WriteLineAsync(line);
							break;
						}
					}
					// The rest of the job is copied in blocks with no line parsing.
					var data = new char[10024];
					int read;
					while ((read = await sr.ReadBlockAsync(data, 0, data.Length)) > 0)
					{
						await sw.WriteAsync(data, 0, read);
					}
				}
			}
		}

		private string AddNotInjectedPjlCmd(string line, List<PjlCmdControl> pjlCmds, string newLineDelimiter)
		{
			var cmds = pjlCmds.Where(c => !c.Injected).Select(c => c.Pjl).ToList();

			if (cmds.Any())
				line = string.Join(newLineDelimiter, cmds) + newLineDelimiter + line;

			return line;
		}

		private string InjectPjlCmd(string line, List<PjlCmdControl> pjlCmds)
		{
			// The first command whose name starts the line wins. The whole line is replaced by
			// that command, and it is marked so it is not added again.
			foreach (var c in pjlCmds)
			{
				if (!string.IsNullOrEmpty(c.Pjl))
				{
					if (line.StartsWith(c.PjlCommandName))
					{
						line = c.Pjl;
						c.Injected = true;
						break;
					}
				}
			}
			return line;
		}
	}
}
