// Stand-in for the Windows installer of the print service: writes the registry settings the
// service and the Smart Job Manager read (HKLM Software\<Brand>\AllaTia\Settings and its subkeys, string values) and the keys
// an installed Windows machine holds (the Uninstall entry, the brand's AllaTia and Smart Job Manager
// keys), with the server and the fallback printer on this machine.
// Usage: mono Installer.exe [--brand NAME] [Subkey\Name=Value ...]   e.g. Settings\ClientSpooling=0
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Installer
{
    public static class Program
    {
        static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            [@"Settings\ServerAddress"] = "127.0.0.1",
            [@"Settings\ServerPort"] = "8443",
            [@"Settings\ServerLPRPort"] = "5515",
            [@"Settings\ClientSpooling"] = "1",
            [@"Settings\SecurePrinting"] = "0",
            [@"Settings\CsJobParserEnabled"] = "0",
            [@"Settings\ServerSource"] = "0",
            [@"Settings\ConnectAfterStart"] = "0",
            [@"Settings\LastNPrinterUsed"] = "0",
            [@"Settings\AllowUnsecureCommunication"] = "1",
            [@"Settings\InactivityTimeout"] = "5",
            [@"Settings\AuthenticationType"] = "2",
            [@"Settings\LoginType"] = "u",
            [@"Settings\RememberMe"] = "0",
            [@"Settings\EnabledDeletePendingJobs"] = "0",
            [@"Settings\FallbackPrinter\PrinterProtocol"] = "RAW",
            [@"Settings\FallbackPrinter\FallbackEnabled"] = "0",
            [@"Settings\FallbackPrinter\AlterFallbackPrinter"] = "0",
            [@"Settings\FallbackPrinter\AccountJobAfter"] = "0",
            [@"Settings\FallbackPrinter\ParseJob"] = "0",
            [@"Settings\FallbackPrinter\FbOfflineMode"] = "0",
            [@"Settings\FallbackPrinter\PrinterAddress"] = "127.0.0.1",
            [@"Settings\FallbackPrinter\PrinterPort"] = "9100",
            [@"Settings\FallbackPrinter\PrinterQueue"] = "",
            [@"Settings\LPM\LPMEnabled"] = "0",
            [@"Settings\LPM\LPMJobParserEnabled"] = "0",
            // Mono reads an empty string value back as null, which the service cannot split.
            [@"Settings\LPM\LPMPorts"] = "LPT1:",
            [@"Settings\LPM\AccountingMode"] = "0",
            [@"Settings\Storage\JobExpiration"] = "0",
            [@"Settings\Storage\MaxJobStorageFolderSize"] = "1024",
            [@"Settings\Other\AppendDomainToUsername"] = "0",
            [@"Settings\Other\HeartBeatTimeout"] = "0",
            [@"Settings\Other\AlterServerTableInfo"] = "",
        };

        public static void Main(string[] args)
        {
            var brand = "FennoNo";
            var values = new Dictionary<string, string>(Defaults, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--brand")
                {
                    brand = args[++i];
                    continue;
                }
                var pair = args[i].Split(new[] { '=' }, 2);
                values[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }

            foreach (var value in values)
            {
                var separator = value.Key.LastIndexOf('\\');
                using (var key = Registry.LocalMachine.CreateSubKey($@"Software\{brand}\AllaTia\{value.Key.Substring(0, separator)}"))
                {
                    key.SetValue(value.Key.Substring(separator + 1), value.Value, RegistryValueKind.String);
                }
                Console.WriteLine($@"HKLM\Software\{brand}\AllaTia\{value.Key} = {value.Value}");
            }

            Registry.LocalMachine.CreateSubKey($@"Software\{brand}\Smart Job Manager").Close();
            using (var uninstall = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{brand} AllaTia"))
            {
                uninstall.SetValue("DisplayName", $"{brand} AllaTia");
                uninstall.SetValue("UninstallString", "msiexec.exe /i{00000000-0000-0000-0000-000000000000}");
            }
            Console.WriteLine($@"HKLM\Software\{brand}\Smart Job Manager and the {brand} AllaTia uninstall entry created");
        }
    }
}
