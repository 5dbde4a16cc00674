/*
 * Tests that the uninstaller removes a brand's registry keys, that it leaves them when only the
 * SJM uninstall is asked for, and that a mixed-case MSI install command is run as a quiet
 * uninstall. xUnit builds a new instance for each test, so the constructor seeds the brand keys
 * before every test. The tests share the fixed brand name and the machine registry.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UninstallSjmSps.Tests
{
    /// <summary>
    /// Runs the uninstaller on brand keys seeded by the installer stand-in (needs root for Mono's
    /// machine registry), with the cmd.exe and sc stand-ins on PATH.
    /// </summary>
    public class UninstallerTests
    {
        private const string Brand = "UninstallTestBrand";

        public UninstallerTests()
        {
            // The path climbs five directories from the test assembly's folder to reach
            // stubs/commands, and GetFullPath resolves the ".." segments.
            var stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(UninstallerTests).Assembly.Location), "../../../../../stubs/commands"));
            // The stubs go first on PATH so they are found before any real command of the same
            // name.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Installer.Program.Main(new[] { "--brand", Brand });
        }

        private static bool BrandKeyExists(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\{Brand}\{name}"))
            {
                return key != null;
            }
        }

        private static void Run(bool onlyRunUninstallSjm)
        {
            // Each run logs to a new temporary file.
            var logger = new Logger(Path.GetTempFileName());
            new Uninstaller(logger, new Tools(logger)).Run(new[] { Brand }, false, onlyRunUninstallSjm);
        }

        [Fact]
        public void RunRemovesTheBrandKeys()
        {
            Run(false);

            Assert.False(BrandKeyExists("AllaTia"));
            Assert.False(BrandKeyExists("Smart Job Manager"));
        }

        [Fact]
        public void AMixedCaseMsiCommandRunsAsASilentUninstall()
        {
            // Mono gives registry key names back in lower case, so the entry's name is written so.
            const string entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\uninstalltestbrand mixedcase";
            using (var key = Registry.LocalMachine.CreateSubKey(entry))
            {
                key.SetValue("UninstallString", "MsiExec.exe /I{11111111-2222-3333-4444-555555555555}");
            }
            var log = Path.GetTempFileName();

            new Tools(new Logger(log)).SearchAndRunUninstallers("uninstalltestbrand mixedcase");
            // The entry is removed before asserting, so a failed assertion leaves no entry behind.
            Registry.LocalMachine.DeleteSubKeyTree(entry);

            // "MsiExec.exe /I{…}" is expected to come out lower-cased, with /I turned into /x and
            // /quiet added.
            Assert.Contains("Executing command msiexec.exe /x{11111111-2222-3333-4444-555555555555} /quiet", File.ReadAllText(log));
        }

        [Fact]
        public void OnlyRunUninstallSjmLeavesTheBrandKeys()
        {
            Run(true);

            Assert.True(BrandKeyExists("AllaTia"));
            Assert.True(BrandKeyExists("Smart Job Manager"));
        }
    }
}
