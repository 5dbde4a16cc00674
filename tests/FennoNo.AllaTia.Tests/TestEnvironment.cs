/*
 * Shared helpers for the service tests, which use one registry, one job folder, static settings
 * and fixed ports; the assembly attribute therefore runs every test of the assembly one after
 * another. TestEnvironment writes the machine settings through the installer, empties the job
 * folder, sends LPR jobs, finds free ports and polls for results. ServerStandIn starts the stub
 * server as a dotnet process, waits until its HTTPS port accepts connections, reads its state and
 * posts releases over HTTPS, and kills the process on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FennoNo.AllaTia.Windows.ServerConfiguration;
using FennoNo.CSharp.Library.LPR.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FennoNo.AllaTia.Tests
{
    /// <summary>
    /// What the service finds on a machine: its registry settings (written by the installer
    /// stand-in; Mono's machine registry needs root), its job folder and, where a test needs it, the
    /// server stand-in.
    /// </summary>
    internal static class TestEnvironment
    {
        public const int ServerPort = 18443;

        public static void InstallSettings(params string[] settings)
        {
            // Each argument is a key=value line for the installer, such as
            // @"Settings\ServerPort=1".
            Installer.Program.Main(settings);
            ServerSettingsHelper.RefreshUpdateServerSettings(true);
            // Each install also starts from an empty job folder.
            ClearJobFolder();
        }

        public static void ClearJobFolder()
        {
            // Only top-level files are deleted; subfolders stay.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS", "Jobs");
            if (Directory.Exists(folder))
            {
                Array.ForEach(Directory.GetFiles(folder), File.Delete);
            }
        }

        /// <summary>
        /// Sends a job to the service's LPR port as Windows' LPR port monitor would.
        /// </summary>
        public static void SendJob(string jobName, byte[] data, string queue = "lp")
        {
            var controlFile = new ControlFile();
            controlFile.AddLine(ControlFile.LineNames.UserIdentification, "alice");
            controlFile.AddLine(ControlFile.LineNames.JobNameForBannerPage, jobName);
            // The job goes from host WS01 to the Sps on the fixed LPR port 515 on loopback.
            FennoNo.CSharp.Library.LPR.Client.SendPrinterJob(new IPEndPoint(IPAddress.Loopback, 515), "WS01", queue, false, controlFile, new MemoryStream(data));
        }

        public static int FreePort()
        {
            // Binding port 0 lets the OS choose a free port; the listener is stopped again, so the
            // port is free but not held for the caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Calls probe every 200 ms until it returns non-null or the time runs out, then throws
        /// TimeoutException; with the default 60 s that is about 300 tries. The class constraint
        /// makes null mean "not yet".
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 60) where T : class
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                var result = probe();
                if (result != null)
                {
                    return result;
                }
                Thread.Sleep(200);
            }
            throw new TimeoutException("Nothing came within " + seconds + " s");
        }
    }

    /// <summary>
    /// The server stand-in (stubs/Server) as a process on 127.0.0.1.
    /// </summary>
    internal sealed class ServerStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly HttpClient _client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });

        public int LprPort { get; } = TestEnvironment.FreePort();

        public string SpoolFolder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ServerStandIn(params string[] arguments)
        {
            var dll = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServerStandIn).Assembly.Location), "../../../../../stubs/Server/bin/Debug/net10.0/Server.dll"));
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --https-port {TestEnvironment.ServerPort} --lpr-port {LprPort} --spool \"{SpoolFolder}\" " + string.Join(" ", arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Reads the redirected output asynchronously so the child never blocks on a full pipe.
            _process.BeginOutputReadLine();
            // Returns only once a TCP connection to the HTTPS port succeeds; each refused connect
            // gives null, so polling goes on for up to 60 s.
            TestEnvironment.WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", TestEnvironment.ServerPort)) { return "up"; }
                }
                catch (SocketException)
                {
                    return null;
                }
            });
        }

        public JObject State() => JObject.Parse(_client.GetStringAsync($"https://127.0.0.1:{TestEnvironment.ServerPort}/stand-in/state").Result);

        public void Release(object release)
        {
            var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(release), Encoding.UTF8, "application/json");
            _client.PostAsync($"https://127.0.0.1:{TestEnvironment.ServerPort}/stand-in/release", content).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Returns the count-th job state that is not SENDING, so with count 2 it waits until a
        /// second such state appears.
        /// </summary>
        public JToken WaitForJobState(int count) =>
            TestEnvironment.WaitFor(() => State()["jobStates"].Where(s => (string)s["state"] != "SENDING").Skip(count - 1).FirstOrDefault());

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
