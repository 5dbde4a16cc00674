/*
 * Provides the system operations the uninstaller needs. It finds matching entries under the
 * machine-wide Uninstall key in both the 64-bit and 32-bit registry views and runs their commands
 * silently. It also kills processes by name, runs shell commands through cmd.exe, and deletes
 * directories, files and registry trees. Every step reports what it does through the shared
 * logger. A failure in one found uninstaller, or in deleting a registry key, is logged and
 * skipped. Failures in killing a process, in a directly executed command, in deleting a file, or
 * in deleting a directory after its retries propagate to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;


namespace UninstallSjmSps
{
    public class Tools
    {
        private const string UninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly Logger _logger;

        public Tools(Logger logger)
        {
            _logger = logger;
        }

        public void SearchAndRunUninstallers(string searchString)
        {
            SearchAndRunUninstallers(searchString, RegistryView.Registry64);
            SearchAndRunUninstallers(searchString, RegistryView.Registry32);
        }

        private void SearchAndRunUninstallers(string searchString, RegistryView registryView)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            using (var uninstallKey = baseKey.OpenSubKey(UninstallRegistryPath))
            {
                _logger.WriteLine($@"Searching for key that contains {searchString} in " + FormatRegistryPath(UninstallRegistryPath, RegistryHive.LocalMachine, registryView));

                // The key name is matched with an ordinal, case-sensitive substring test. So "X
                // Desktop Client" matches a key named "X Desktop Client 2.0" but not "x desktop
                // client".
                var foundKeyNames = uninstallKey.GetSubKeyNames().Where(x => x.Contains(searchString));

                foreach (var foundKeyName in foundKeyNames)
                {
                    // Each found entry is handled in its own try block, so a failing entry is
                    // logged by its message and the loop moves on. This includes an entry with no
                    // UninstallString, whose null command throws in
                    // ChangeCommandToSilentUninstall.
                    try
                    {
                        using (var foundKey = uninstallKey.OpenSubKey(foundKeyName))
                        {
                            var command = (string)foundKey.GetValue("UninstallString");
                            // A command beginning "msiexec.exe /i", in any case, becomes
                            // "msiexec.exe /x ... /quiet". For other commands, ".exe /i" is replaced
                            // by ".exe\" /x", a leading quote is added and " /quiet" is appended.
                            // Anything else is run unchanged.
                            command = ChangeCommandToSilentUninstall(command);
                            _logger.WriteLine("Found uninstall command in key " + foundKeyName);
                            ExecuteCommand(command);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLine(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The name is taken without the ".exe" extension. Kill requests termination without
        /// waiting for the process to exit. An exception from Kill stops the loop and propagates to
        /// the caller.
        /// </summary>
        public void KillAllProcessesByName(string name)
        {
            var processes = Process.GetProcessesByName(name);
            _logger.WriteLine(string.Format("Found {0} running processes with name {1}", processes.Length, name));

            foreach (var process in processes)
            {
                _logger.WriteLine($"Killing {name} process id={process.Id} path={GetProcessPath(process)}");
                process.Kill();
                _logger.WriteLine("Process killed");
            }
        }

        /// <summary>
        /// MainModule can throw for a process that this program cannot inspect. The null returned
        /// then appears as an empty path in the log line.
        /// </summary>
        private string GetProcessPath(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The command runs through "cmd /C", so shell syntax in it is interpreted, and the call
        /// blocks until the command exits. Only standard output is captured; standard error is not
        /// redirected, and the exit code is not checked.
        /// </summary>
        public void ExecuteCommand(string command)
        {
            _logger.WriteLine("Executing command " + command);

            var processStartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                FileName = "cmd.exe",
                Arguments = "/C " + command
            };

            var process = new Process();
            process.StartInfo = processStartInfo;
            process.Start();

            string output = process.StandardOutput.ReadToEnd(); // read output before waiting for exit
            if (!string.IsNullOrWhiteSpace(output))
            {
                _logger.WriteLine(output);
            }

            // Waiting only after the output reaches end-of-stream means the child never blocks on
            // a full output pipe that nobody is reading.
            process.WaitForExit();
            process.Dispose();
        }

        public void DeleteDirectory(string path)
        {
            _logger.WriteLine("Deleting directory " + path);
            if (!Directory.Exists(path))
            {
                _logger.WriteLine("Directory doesn't exist");
                return;
            }

            // Tries up to 10 times, one second apart, to allow for files still held open by
            // processes that were just killed. On the tenth failure the exception is rethrown.
            // Tracing it: retries 1 to 9 each fail and sleep, and retry 10 throws, so the worst
            // case waits about 9 seconds.
            var retry = 0;
            while (true)
            {
                try
                {
                    retry += 1;
                    Directory.Delete(path, true);
                    _logger.WriteLine("Directory deleted");
                    break;
                }
                catch
                {
                    if (retry == 10)
                    {
                        throw;
                    }
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Unlike a directory, a file deletion is tried once, and any error propagates to the
        /// caller.
        /// </summary>
        public void DeleteFile(string path)
        {
            _logger.WriteLine("Deleting file " + path);
            if (!File.Exists(path))
            {
                _logger.WriteLine("File doesn't exist");
                return;
            }

            File.Delete(path);
            _logger.WriteLine("File deleted");
        }

        public void DeleteWindowsRegistryKey(RegistryHive registryHive, RegistryView registryView, string registryPath)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            {
                _logger.WriteLine("Deleting registry key " + FormatRegistryPath(registryPath, registryHive, registryView));
                try
                {
                    // Passing true makes an absent key throw ArgumentException, which is caught
                    // and logged by its message like any other failure.
                    baseKey.DeleteSubKeyTree(registryPath, true);
                    _logger.WriteLine("Registry key deleted");
                }
                catch (Exception ex)
                {
                    _logger.WriteLine(ex.Message);
                }
            }
        }

        private string FormatRegistryPath(string path, RegistryHive registryHive, RegistryView registryView)
        {
            return $"{path} ({registryHive}, {registryView})";
        }

        /// <summary>
        /// Worked example: "MsiExec.exe /I{...}" becomes "msiexec.exe /x{...} /quiet".
        /// "C:\App\setup.exe /i" becomes "\"C:\App\setup.exe\" /x /quiet". Regex.Replace rewrites
        /// every match in the string, not only the first.
        /// </summary>
        private string ChangeCommandToSilentUninstall(string command)
        {
            // Uninstall entries usually write "MsiExec.exe /I{...}", so case is ignored.
            if (command.StartsWith("msiexec.exe /i", StringComparison.OrdinalIgnoreCase))
            {
                return Regex.Replace(command, "msiexec\\.exe /i", "msiexec.exe /x", RegexOptions.IgnoreCase) + " /quiet";
            }
            else if (command.IndexOf(".exe /i", StringComparison.OrdinalIgnoreCase) != -1)
            {
                // The leading quote pairs with the quote inserted after ".exe", so an executable
                // path containing spaces stays a single token for cmd.
                return "\"" + Regex.Replace(command, "\\.exe /i", ".exe\" /x", RegexOptions.IgnoreCase) + " /quiet";
            }
            else
            {
                return command;
            }
        }
    }
}
