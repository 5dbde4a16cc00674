/*
 * Logs the arguments, turns them into a list of brands and two flags, and runs the uninstaller.
 * Any exception that escapes is logged, not rethrown, so the process still ends normally.
 */
using System;
using System.Linq;

namespace UninstallSjmSps
{
    class Program
    {
        static void Main(string[] args)
        {
            var logger = new Logger("UninstallSjmSps.log");
            var tools = new Tools(logger);
            var uninstaller = new Uninstaller(logger, tools);

            try
            {
                var argsInfo = args.Any() ? $"with arguments: {string.Join(" ", args)}" : "with no arguments";
                logger.WriteLine($"Running SJM and SPS Uninstaller {argsInfo}");

                var knownFirstArgumentValues = new[] { "--deleteLocalFiles", "--onlyrununinstallsjm" };
                // The first argument is read as a comma-separated brand list unless it is one of
                // the two known flags. Otherwise the three built-in brands are used. For example,
                // the single argument "--deleteLocalFiles" gives the default brands with
                // local-file deletion turned on.
                var registeredBrandsArg = args.Length >= 1 && !knownFirstArgumentValues.Contains(args[0]) ? args[0] : "FennoNo,branoTor,QUARALOR";
                var brands = registeredBrandsArg.Split(',');
                // Each flag counts wherever it appears in args, but only as an exact,
                // case-sensitive match.
                var deleteLocalFiles = args.Contains(knownFirstArgumentValues[0]);
                var onlyRunUninstallSjm = args.Contains(knownFirstArgumentValues[1]); // for SJM update

                uninstaller.Run(brands, deleteLocalFiles, onlyRunUninstallSjm);

                logger.WriteLine("SJM and SPS Uninstaller finished");
            }
            catch (Exception ex)
            {
                logger.WriteLine("Unexpected error.", ex);
            }
        }
    }
}
