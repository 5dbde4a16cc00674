/*
 * Checks that PjlCommandsInjector copies a source stream to a file while merging PJL commands into
 * its header. A command for a setting already in the header replaces that line, and a new command
 * joins the header just before ENTER LANGUAGE. Data without a PJL header is copied unchanged.
 */
using System.IO;
using System.Text;
using FennoNo.AllaTia.Windows.AllaTia.Library.Service.Queues;
using Xunit;

namespace FennoNo.AllaTia.Tests
{
    public class PjlCommandsInjectorTests
    {
        [Fact]
        public void PjlCommandsReplaceHeaderLinesOrJoinTheHeader()
        {
            var injected = Path.GetTempFileName();
            var source = "@PJL SET COPIES=2\n@PJL SET DUPLEX=OFF\n@PJL ENTER LANGUAGE=PCL\nDATA\n";
            new PjlCommandsInjector().InjectPjlCommands(new MemoryStream(Encoding.ASCII.GetBytes(source)), injected, new[] { "@PJL SET DUPLEX=ON", "@PJL SET HOLD=ON" }).Wait();
            // DUPLEX=ON takes the place of DUPLEX=OFF. HOLD=ON has no earlier line, so it goes
            // directly before ENTER LANGUAGE, and the data after the header is unchanged.
            Assert.EndsWith("@PJL SET COPIES=2\n@PJL SET DUPLEX=ON\n@PJL SET HOLD=ON\n@PJL ENTER LANGUAGE=PCL\nDATA\n", File.ReadAllText(injected));

            // Data without a PJL header is left as it is, and replaces a longer earlier file whole.
            new PjlCommandsInjector().InjectPjlCommands(new MemoryStream(Encoding.ASCII.GetBytes("%!PS\nDATA\n")), injected, new[] { "@PJL SET HOLD=ON" }).Wait();
            Assert.EndsWith("%!PS\nDATA\n", File.ReadAllText(injected));
            Assert.DoesNotContain("HOLD", File.ReadAllText(injected));
            File.Delete(injected);
        }
    }
}
