/*
 * Runs the uninstall for each brand in order. First it runs the matching registered uninstallers.
 * Then, unless only the first search string is requested, it kills leftover processes, stops and
 * deletes the service, and removes program folders, shortcuts and registry keys. Local data
 * folders are removed only when that flag is set, and this happens even in the uninstaller-only
 * mode. Nothing here catches exceptions, so a step that throws ends the remaining brands as well.
 */
using Microsoft.Win32;
using System;

namespace UninstallSjmSps
{
    public class Uninstaller
    {
        private const string SjmProcessName = "SmartJobManager";
        private const string SpsNotificationProcessName = "AllaTia Notification";
        private const string SpsServiceName = "AllaTia";

        private readonly Logger _logger;
        private readonly Tools _tools;

        public Uninstaller(Logger logger, Tools tools)
        {
            _logger = logger;
            _tools = tools;
        }

        public void Run(string[] brands, bool deleteLocalFiles, bool onlyRunUninstallSjm)
        {
            foreach (var brand in brands)
            {
                _logger.WriteLine($"Uninstalling brand={brand} deleteLocalFiles={deleteLocalFiles} onlyRunUninstallSjm={onlyRunUninstallSjm}");
                Uninstall(brand, deleteLocalFiles, onlyRunUninstallSjm);
            }
        }

        /// <summary>
        /// Registered uninstallers run before any forced removal. Processes are killed before
        /// directories are deleted, because Windows keeps a running executable's file locked.
        /// </summary>
        private void Uninstall(string brand, bool deleteLocalFiles, bool onlyRunUninstallSjm)
        {
            SearchAndRunUninstallers(brand, onlyRunUninstallSjm);

            if (!onlyRunUninstallSjm)
            {
                StopRunningProcesses();
                StopAndUnregisterWindowsServices();
                DeleteApplicationFiles(brand);
                DeleteStartMenuFiles(brand);
                CleanupWindowsRegistry(brand);
            }

            if (deleteLocalFiles)
            {
                DeleteLocalFiles();
            }
        }

        /// <summary>
        /// Each search string is the brand plus a fixed suffix; for example, brand "X" searches for
        /// keys containing "X Desktop Client". In uninstaller-only mode just the first suffix is
        /// searched.
        /// </summary>
        private void SearchAndRunUninstallers(string brand, bool onlyRunUninstallSjm)
        {
            _tools.SearchAndRunUninstallers(brand + " Smart Job Manager");

            if (!onlyRunUninstallSjm)
            {
                _tools.SearchAndRunUninstallers(brand + " Desktop Client");
                _tools.SearchAndRunUninstallers(brand + " AllaTia");
            }
        }

        private void StopRunningProcesses()
        {
            _tools.KillAllProcessesByName(SjmProcessName);
            _tools.KillAllProcessesByName(SpsNotificationProcessName);
        }

        private void StopAndUnregisterWindowsServices()
        {
            // "sc stop" sends the stop request and returns without waiting for the service to
            // stop. Because exit codes are ignored, a missing service does not raise an error.
            _tools.ExecuteCommand($@"sc stop {SpsServiceName}");
            _tools.ExecuteCommand($@"sc delete {SpsServiceName}");
        }

        private void DeleteApplicationFiles(string brand)
        {
            // Paths are fixed to drive C. Only the 64-bit Program Files location includes a
            // Desktop Client folder.
            _tools.DeleteDirectory($@"c:\Program Files\{brand}\Desktop Client");
            _tools.DeleteDirectory($@"c:\Program Files\{brand}\Smart Job Manager");
            _tools.DeleteDirectory($@"c:\Program Files\{brand}\AllaTia");
            _tools.DeleteDirectory($@"c:\Program Files (x86)\{brand}\Smart Job Manager");
            _tools.DeleteDirectory($@"c:\Program Files (x86)\{brand}\AllaTia");
        }

        private void DeleteStartMenuFiles(string brand)
        {
            _tools.DeleteFile($@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\{brand} Desktop Client.lnk");
            _tools.DeleteFile($@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\{brand} Smart Job Manager.lnk");
            _tools.DeleteFile($@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\{brand} Desktop Client.lnk");
            _tools.DeleteFile($@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\{brand} Smart Job Manager.lnk");
            // This shortcut name comes from the fixed process name, not the brand. It is therefore
            // attempted on every brand's pass but can only be found on the first.
            _tools.DeleteFile($@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp\{SpsNotificationProcessName}.lnk");
            _tools.DeleteFile($@"c:\Users\Public\Desktop\{brand} Smart Job Manager.lnk");
        }

        private void CleanupWindowsRegistry(string brand)
        {
            // Each key is removed in both registry views. On 64-bit Windows, SOFTWARE in the
            // 32-bit view maps to WOW6432Node.
            _tools.DeleteWindowsRegistryKey(RegistryHive.LocalMachine, RegistryView.Registry64, $@"SOFTWARE\{brand}\Smart Job Manager");
            _tools.DeleteWindowsRegistryKey(RegistryHive.LocalMachine, RegistryView.Registry64, $@"SOFTWARE\{brand}\AllaTia");
            _tools.DeleteWindowsRegistryKey(RegistryHive.LocalMachine, RegistryView.Registry32, $@"SOFTWARE\{brand}\Smart Job Manager");
            _tools.DeleteWindowsRegistryKey(RegistryHive.LocalMachine, RegistryView.Registry32, $@"SOFTWARE\{brand}\AllaTia");
        }

        private void DeleteLocalFiles()
        {
            // Environment.UserName is the account running this program, so only that user's folder
            // is removed. None of these paths depend on the brand, so with several brands they are
            // deleted on the first pass and reported missing after that.
            _tools.DeleteDirectory($@"c:\Users\{Environment.UserName}\AppData\Local\SmartJobManager");
            _tools.DeleteDirectory(@"c:\ProgramData\SmartJobManager");
            _tools.DeleteDirectory(@"c:\ProgramData\SPS");
        }
    }
}
