// Stand-in for Windows' LPR port monitor: sends a file as a print job (RFC 1179) to an LPR
// receiver, with the user and job name that Windows would put in the control file.
// Usage: mono LprSend.exe FILE [--host 127.0.0.1] [--port 515] [--queue lp] [--user NAME] [--job NAME]
using System;
using System.IO;
using System.Net;
using FennoNo.CSharp.Library.LPR;
using FennoNo.CSharp.Library.LPR.Shared;

namespace LprSend
{
    static class Program
    {
        static void Main(string[] args)
        {
            string file = null, host = "127.0.0.1", queue = "lp", user = Environment.UserName, job = null;
            var port = 515;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--host": host = args[++i]; break;
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--queue": queue = args[++i]; break;
                    case "--user": user = args[++i]; break;
                    case "--job": job = args[++i]; break;
                    default: file = args[i]; break;
                }
            }

            var controlFile = new ControlFile();
            controlFile.AddLine(ControlFile.LineNames.HostName, Environment.MachineName);
            controlFile.AddLine(ControlFile.LineNames.UserIdentification, user);
            controlFile.AddLine(ControlFile.LineNames.JobNameForBannerPage, job ?? Path.GetFileName(file));
            using (var data = File.OpenRead(file))
            {
                Client.SendPrinterJob(new IPEndPoint(IPAddress.Parse(host), port), Environment.MachineName, queue, false, controlFile, data);
            }
            Console.WriteLine($"Sent {file} to {host}:{port}/{queue}");
        }
    }
}
