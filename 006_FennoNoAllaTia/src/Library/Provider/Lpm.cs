/*
 * Holds print jobs that the local Windows spooler creates and decides each one through the queue.
 * Start makes a WMI watcher that polls every second for new Win32_PrintJob instances, and Stop
 * disposes of it. For each new job on a printer whose port is monitored, OnSpoolerJob pauses the
 * job, builds a FennoNoJob from the spooler data (optionally parsing the spool file), then either
 * resumes the job and has it accounted or deletes it. Any exception during this is logged and not
 * passed on.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using FennoNo.AllaTia.Library.ApiModels;
using FennoNo.AllaTia.Library.Service.Queues;
using log4net;

namespace FennoNo.AllaTia.Library.Provider
{
    /// <summary>
    /// Local print monitoring: watches the jobs that the Windows print spooler gets for printers on
    /// the monitored ports, holds each one until the queue allows it, then lets it print and has it
    /// accounted, or cancels it.
    /// </summary>
    public class Lpm
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Lpm));
        private readonly SpsQueueBase _queue;
        /// <summary>
        /// Null while stopped; Start and Stop test it so repeated calls do nothing.
        /// </summary>
        private ManagementEventWatcher _watcher;

        public Lpm(SpsQueueBase queue)
        {
            _queue = queue;
        }

        public void Start()
        {
            if (_watcher != null)
            {
                return;
            }
            // The 1 second is WMI's polling interval for creation events, so a job is seen up to
            // about a second after it is spooled.
            _watcher = new ManagementEventWatcher(new WqlEventQuery("__InstanceCreationEvent", TimeSpan.FromSeconds(1), "TargetInstance ISA 'Win32_PrintJob'"));
            _watcher.EventArrived += (sender, e) => OnSpoolerJob((ManagementBaseObject)e.NewEvent["TargetInstance"]);
            _watcher.Start();
            // Null ports are logged as an empty list.
            log.Info("Local print monitoring started on ports " + string.Join(",", UniversalSettings.LpmPorts ?? new string[0]));
        }

        public void Stop()
        {
            if (_watcher == null)
            {
                return;
            }
            _watcher.Stop();
            _watcher.Dispose();
            // Reset so a later Start builds a new watcher.
            _watcher = null;
            log.Info("Local print monitoring stopped");
        }

        private void OnSpoolerJob(ManagementBaseObject spoolerJob)
        {
            try
            {
                // Win32_PrintJob.Name is "<printer name>, <job id>".
                var printerName = ((string)spoolerJob["Name"]).Split(',')[0].Trim();
                if (!IsMonitoredPrinter(printerName))
                {
                    return;
                }

                // Single quotes in the name are escaped so the object path stays valid.
                using (var job = new ManagementObject($"Win32_PrintJob.Name='{((string)spoolerJob["Name"]).Replace("'", "\\'")}'"))
                {
                    // Paused first so the job cannot print while the queue decides.
                    job.InvokeMethod("Pause", null);
                    var fennonoJob = new FennoNoJob
                    {
                        name = (string)spoolerJob["Document"],
                        owner = (string)spoolerJob["Owner"],
                        computer = Constants.Hostname,
                        size = Convert.ToInt64(spoolerJob["Size"]),
                        localPrinterName = printerName,
                        uuid = Guid.NewGuid().ToString(),
                        timestamp = DateTime.UtcNow
                    };
                    // Parsing is skipped when the setting is 0, leaving jobInfo null.
                    if (UniversalSettings.Instance.LocalPrintMonitoringParser != 0)
                    {
                        // The spool file is named by the job id in five digits, e.g. job 42 reads
                        // spool\PRINTERS\00042.SPL under the system directory.
                        fennonoJob.jobInfo = JobParser.Parse(Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS", $"{Convert.ToInt32(spoolerJob["JobId"]):00000}.SPL"));
                    }

                    if (_queue.IsJobAllowedToPrint(fennonoJob))
                    {
                        // Resumed before accounting, so the job prints while AccountExternalJob
                        // runs.
                        job.InvokeMethod("Resume", null);
                        _queue.AccountExternalJob(fennonoJob);
                        log.Info($"Local job {fennonoJob.name} on {printerName} released");
                    }
                    else
                    {
                        // Delete removes the job from the spooler, cancelling it.
                        job.Delete();
                        log.Info($"Local job {fennonoJob.name} on {printerName} cancelled");
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to handle a local print job", e);
            }
        }

        private static bool IsMonitoredPrinter(string printerName)
        {
            // A printer counts as monitored when its port is in LpmPorts, compared without case,
            // e.g. "usb001" matches "USB001".
            using (var searcher = new ManagementObjectSearcher($"SELECT PortName FROM Win32_Printer WHERE Name='{printerName.Replace("'", "\\'")}'"))
            {
                return searcher.Get().Cast<ManagementBaseObject>()
                    .Any(p => UniversalSettings.LpmPorts.Contains((string)p["PortName"], StringComparer.OrdinalIgnoreCase));
            }
        }
    }
}
