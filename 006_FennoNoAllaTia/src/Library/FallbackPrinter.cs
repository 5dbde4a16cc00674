/*
 * Sends print streams to a fallback device built from UniversalSettings, and lets a dialog choose
 * that device's address for a given job. The constructor creates the PrintDevice with one
 * protocol. SetupFallbackPrinter can point it at a chosen address, and Print then sends a stream
 * to whatever address is current. So setup should run before printing for a chosen printer to
 * apply.
 */
using System;
using System.Linq;
using System.IO;

namespace FennoNo.AllaTia.Library
{
    public class FallbackPrinter
    {
        protected PrintDevice printDevice;
        public string FallbackPrinterAddress => printDevice.Address;

        public FallbackPrinter()
        {
            printDevice = new PrintDevice(UniversalSettings.FallbackAddress, UniversalSettings.ReleasePrinterPort, UniversalSettings.FallbackQueue, new PrintDevice.PrintingProtocols[] { UniversalSettings.ReleasePrinterProtocol });
        }

        public void Print(Stream prnFile)
        {
            // The constructor's protocol stays first in the list, so protocols appended by
            // SetupFallbackPrinter do not change which one is used here.
            printDevice.Print(printDevice.SupportedProtocols.FirstOrDefault(), prnFile);
        }

        public FallbackPrinterOperationResult SetupFallbackPrinter(FennoNo.AllaTia.Windows.FallbackPrintSettingsProvider fallbackPrintSettingsProvider, FennoNo.AllaTia.Library.Service.SpsJob currJob)
        {
            FallbackPrinterOperationResult result = FallbackPrinterOperationResult.FbPrinterReady;
            string tempSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS", Guid.NewGuid().ToString() + ".json");
            string printAddress = string.Empty;

            // The AlterFallbackPrint setting picks which dialog is shown. Both dialogs receive the
            // job's user and the job name without its directory part.
            if (UniversalSettings.AlterFallbackPrint)
            {
                printAddress = fallbackPrintSettingsProvider.ShowAlterFallbackPrintingDialog(currJob.GetJobUser(), Path.GetFileName(currJob.JobName));
            }
            else
            {
                printAddress = fallbackPrintSettingsProvider.ShowLastUsedPrintersDialog(currJob.GetJobUser(), Path.GetFileName(currJob.JobName));
            }

            // There are three outcomes. A real address retargets the device and returns
            // FbPrinterReady. The sentinel constant returns NoFbPrinterAvailable. A null or empty
            // reply counts as a user cancel.
            if (!string.IsNullOrEmpty(printAddress) && !printAddress.Equals(Constants.NoFbPrinterAvailable)) // when empty or null then job has no settings
            {
                printDevice.Address = printAddress.Trim();
                printDevice.SupportedProtocols.Add(UniversalSettings.ReleasePrinterProtocol);
                try
                {
                    if (File.Exists(tempSettingsPath))
                    {
                        File.Delete(tempSettingsPath);
                    }
                }
                catch (Exception ex)
                {
                    // A failed delete is only logged, and the result stays FbPrinterReady.
                    Log.Warn($"Error deleting the temporal setting file: {tempSettingsPath}", ex);
                }
            }
            else if (!string.IsNullOrEmpty(printAddress) && printAddress.Equals(Constants.NoFbPrinterAvailable))
            {
                Log.Warn("There are no fallback printers available.");
                result = FallbackPrinterOperationResult.NoFbPrinterAvailable;
            }
            else
            {
                Log.Warn("User cancel fallback printing. Job will be discarded.");
                result = FallbackPrinterOperationResult.UserCancelFbPrinter;
            }
            return result;
        }

        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
