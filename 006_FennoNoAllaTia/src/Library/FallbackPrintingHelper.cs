/*
 * Refreshes a per-user CSV of the printers that user last used, for fallback printing.
 * UpdateLastUsedPrinters checks the settings and finds the logged-on Windows user through
 * GetUserName, which tries WMI first and then the owner of a known process via GetProcessOwner. It
 * strips the name to the bare account, asks the FennoNo API for the user id and then the last N
 * printers, and passes them to FileTools.AppendPrintersCSVContent. The static lock covers only
 * user detection and name parsing; the API calls and the file write run outside it. Every failure
 * is logged and swallowed, so callers never see an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using log4net;
using FennoNo.AllaTia.Library.ApiCaller;
using FennoNo.AllaTia.Library.Providers;
using FennoNo.AllaTia.Library.Service;
using FennoNo.AllaTia.Windows;

namespace FennoNo.AllaTia.Library
{
    public static class FallbackPrintingHelper
    {
        /// <summary>
        /// File name used inside each user's folder; UpdateLastUsedPrinters builds the full path.
        /// </summary>
        static readonly string FallbackLastUsedPrintersFile = "printers.csv";
        private static readonly ILog log = LogManager.GetLogger(typeof(FallbackPrintingHelper));
        static readonly UpnFormatProvider userNameFormatProvider = new UpnFormatProvider();
        /// <summary>
        /// Keeps concurrent updates from detecting and parsing the user at the same time, since
        /// NetworkAddressChanged starts updates with Task.Run and they can overlap.
        /// </summary>
        private static object _refreshServicesLocker = new object();

        /// <summary>
        /// Returns the console user as WMI reports it, or the owner of the first running process
        /// whose name matches a fixed list; the result can be null or empty when neither source
        /// gives a name.
        /// </summary>
        public static string GetUserName()
        {

            string username;
            // The two-second timeout bounds the WMI call, and First() throws if the query yields
            // no rows.
            using (ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem") { Options = { ReturnImmediately = true, Timeout = TimeSpan.FromSeconds(2) } })
            using (ManagementObjectCollection results = query.Get())
            {
                username = (string)results.Cast<ManagementBaseObject>().First()["UserName"];
            }
            if (string.IsNullOrEmpty(username))
            { 
                //we need to get it on this way
                log.Info("Username from WMI query is empty, process will be used to get the username");
                // The first matching process ends the scan, even when its owner lookup returns an
                // empty string.
                foreach (Process process in Process.GetProcesses())
                {
                    if (process.ProcessName.Contains("AllaTia.FallBackSettings")
                        || process.ProcessName.Contains("TSTheme")
                        || process.ProcessName.Contains("rdpclip")
                        || process.ProcessName.Contains("explorer")
                        || process.ProcessName.Contains("AllaTia Notification"))
                    {
                        username = GetProcessOwner(process.Id);
                        log.Info($"Get username from {process.ProcessName} process {username}");
                        break;
                    }
                }

            }
            return username;
        }

        /// <summary>
        /// Updates the last used printers from FennoNo server, which extracts the printers from jobs of the user
        /// </summary>
        /// <returns></returns>
        public static async Task UpdateLastUsedPrinters()
        {
            if (!UniversalSettings.FallbackPrint)
                return;
            log.Info($"Detecting conditions to update last used printers: LastNPrinterUsed: {UniversalSettings.LastNPrinterUsed} RefeshServices:{UniversalSettings.RunRefreshServices}");
            // Nothing is fetched unless fallback printing is on, at least one printer is requested
            // and refresh services are enabled.
            if (UniversalSettings.LastNPrinterUsed <= 0 || !UniversalSettings.RunRefreshServices)
            {
                return;
            }

            log.Info("Update Last used printers for fallback printing");

            try
            {
                string username = string.Empty;
                // userFolder ends up as the bare account name for the folder path, while username
                // may later gain domain formatting for the API lookup.
                string userFolder = username;
                lock (_refreshServicesLocker)
                {
                    username = GetUserName();
                    log.Info($"Username before parsing {username}");
                    if (string.IsNullOrEmpty(username))
                        throw new SpsException("User logged can't be detected");
                    if (username.Contains("@"))
                    {
                        username = username.Substring(0, username.IndexOf("@"));
                    }
                    else if (username.Contains("\\"))
                    {
                        username = username.Substring(username.LastIndexOf("\\") + 1);
                    }
                    else
                    {
                        throw new SpsException($"Username {username} doesn't follow windows username with valid format");
                    }
                    userFolder = username;
                    // Only the name sent to the API is reformatted; the folder keeps the bare
                    // name.
                    if (UniversalSettings.AppendDomain)
                    {
                        username = userNameFormatProvider.ApplyFormatting(username);
                    }
                }
                log.Info($"User detected : {username}");
                var userModel = await FennoNoApiCaller.Caller.GetUserId(username);

                int lastNPrintersUsed = UniversalSettings.LastNPrinterUsed;
                
                var lastUsedPrinters = await FennoNoApiCaller.Caller.GetLastUsedPrinterForFallPrint(userModel.Id.ToString(), lastNPrintersUsed);
                
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "SPS", "Users", userFolder, FallbackLastUsedPrintersFile);
                log.Info("Saving last used printers in: " + filePath);
                FileTools.AppendPrintersCSVContent(filePath, lastUsedPrinters.Printers);
            }
            catch (FennoNoApiServerException er)
            {
                log.Error($"Error calling server: {er.Message}");
            }
            catch (FennoNoApiMethodException er)
            {
                log.Error($"Error calling API with Error Code: {er.ErrorCode}, with Message: {er.ErrorMessage}. For more information check the server log.");
            }
            catch (Exception er)
            {
                // Any remaining exception is logged here, so the returned task completes normally
                // instead of faulting.
                log.Error("Error while updating last used printers", er);
            }
        }

		/// <summary>
		/// Get owner from running process
		/// </summary>
		/// <param name="processId"></param>
		/// <returns></returns>
		public static string GetProcessOwner(int processId)
		{
			string query = "Select * From Win32_Process Where ProcessID = " + processId;
			ManagementObjectCollection processList;
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
			{
				processList = searcher.Get();
			}

			foreach (ManagementObject obj in processList.OfType<ManagementObject>())
			{
				// argList[0] stores the username  
				object[] argList = new object[] { string.Empty, string.Empty };
				// GetOwner fills argList through its out parameters, with the domain going into
				// index 1; a return of 0 means success, and any other value moves on to the next
				// object.
				int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
				if (returnVal == 0)
				{
					// return DOMAIN\user
					return argList[1]?.ToString() + "\\" + argList[0]?.ToString();
				}
			}

			return string.Empty;
		}
	}
}
