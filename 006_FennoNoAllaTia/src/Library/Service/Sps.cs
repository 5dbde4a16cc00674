/*
 * Hosts an LPR receiver on port 515 and hands its jobs to a spool queue chosen from settings at
 * construction. The constructor first loads settings (job folder, destination, certificate
 * validation) and then sets OperationMode. The OperationMode setter disposes any previous queue
 * and builds a server or client spool queue bound to this instance. The receiver is built on the
 * first Start and captures whichever Queue exists then. RetrieveStoredJobs reads persisted .spsjob
 * files back from the shared job folder, and GetDestinationEndPoint turns DestinationServer and
 * DestinationPort into an endpoint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using FennoNo.CSharp.Library.LPR.Server;
using FennoNo.CSharp.Library.LPR.Shared.Commands;
using FennoNo.AllaTia.Library.Service.Queues;
using FennoNo.AllaTia.Windows;
using FennoNo.AllaTia.Windows.ServerConfiguration;
using Newtonsoft.Json;

namespace FennoNo.AllaTia.Library.Service
{
    public class Sps : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Sps));


        public enum OperationModes
        {
            None,
            ServerSpool,
            ClientSpool,
        }

        #region Lazy load collection of SPS queues

        private FennoNo.CSharp.Library.LPR.Server.Server _lprReceiver;
        /// <summary>
        /// Built once on first access and then cached. If Queue is null at that moment, a
        /// parameterless Server is created, and a queue assigned later is never attached to it.
        /// Port 515 is the standard LPD port.
        /// </summary>
        private FennoNo.CSharp.Library.LPR.Server.Server LprReceiver
        {
            get
            {
                if (_lprReceiver == null)
                {
                    int port = 515;
                    if (Queue != null)
                    {
                        _lprReceiver = new FennoNo.CSharp.Library.LPR.Server.Server(new IPEndPoint(IPAddress.IPv6Any, port), Queue);
                    }
                    else
                    {
                        _lprReceiver = new FennoNo.CSharp.Library.LPR.Server.Server();
                    }
                }

                return _lprReceiver;
            }
        }

        public SpsQueueBase Queue { get; private set; }

        public OperationModes OperationMode
        {
            get => _operationMode;
            // Assigning the current value returns early, so the existing queue is kept rather than
            // recreated. Otherwise the old queue is disposed and cleared before the new one is
            // built. None leaves Queue null.
            set
            {
                if (_operationMode == value)
                    return;

                _operationMode = value;
                this.Queue?.Dispose();
                this.Queue = null;
                switch (_operationMode)
                {
                    case OperationModes.ServerSpool:
                        this.Queue = new SpsServerSpoolQueue(this);
                        break;
                    case OperationModes.ClientSpool:
                        this.Queue = new SpsClientSpoolQueue(this);
                        break;
                }
            }
        }

        /// <summary>
        /// As an enum field this starts as None, its default value.
        /// </summary>
        private Sps.OperationModes _operationMode;

        #endregion

        /// <summary>
        /// Address of destination server where all jobs are sent to.
        /// </summary>
        public string DestinationServer { get; set; }

        /// <summary>
        /// Port of destination server where all jobs are sent to.
        /// </summary>
        public int DestinationPort { get; set; }

        public bool ValidateCertificate { get; set; }

        public bool Running { get; private set; }

        /// <summary>
        /// Static and written through to the LPR library settings, so every Sps instance and every
        /// SpsJob.JobFilePath share one folder.
        /// </summary>
        public static string JobStorageFolder
        {
            get => FennoNo.CSharp.Library.LPR.Settings.StoragePath;
            set => FennoNo.CSharp.Library.LPR.Settings.StoragePath = value;
        }

        public FennoNo.SmarPrintService.Library.Providers.NotificationProviderBase NotificationProvider { get; set; }
        public UsernameFormatter UsernameFormatProvider { get; set; } = new UsernameFormatter();
        public FallbackPrintSettingsProvider FallbackSettingsProvider { get; set; }
        public NetworkAddressChanged NetworkAddressChanged { get; set; } = new NetworkAddressChanged();

        /// <summary>
        /// Settings must be loaded before the mode is chosen, because the mode reads
        /// UniversalSettings. When both flags are set, ClientSpool wins over SecurePrintSpool.
        /// </summary>
        public Sps()
        {
            this.LoadSettings();
            ServerSettingsHelper.UpdateCredentials(false);

            // _operationMode already holds None here, so this assignment hits the setter's early
            // return and creates no queue.
            this.OperationMode = OperationModes.None;
            if (UniversalSettings.ClientSpool)
            {
                this.OperationMode = OperationModes.ClientSpool;
            }
            else if (UniversalSettings.SecurePrintSpool)
            {
                this.OperationMode = OperationModes.ServerSpool;
            }
        }

        /// <summary>
        /// Starts the SPS - get ready for jobs
        /// </summary>
        public void Start()
        {
            // Running is set before the receiver starts, and Stop relies on it to decide whether
            // to stop the receiver.
            if (!this.LprReceiver.IsStarted)
            {
                Running = true;

                log.Info("Starting SPS...");
                this.LprReceiver.Start();
                log.Info("SPS started");
            }
        }

        /// <summary>
        /// Stops the SPS - stop receiving jobs
        /// </summary>
        public void Stop()
        {
            // Stop is guarded by Running rather than IsStarted. Calling it before Start does
            // nothing and does not build the receiver.
            if (Running)
            {
                Running = false;

                log.Info("Stopping SPS...");
                this.LprReceiver.Stop();
                log.Info("SPS stopped");
            }
        }


        public void LoadSettings()
        {
            // On Windows this is typically the ProgramData folder plus SPS\Jobs. The folder is
            // created here so that SpsJob.Save can write into it.
            JobStorageFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SPS", "Jobs");
            if (!Directory.Exists(JobStorageFolder))
            {
                Directory.CreateDirectory(JobStorageFolder);
            }

            ServerSettingsHelper.RefreshUpdateServerSettings(false);

            this.DestinationServer = UniversalSettings.FennoNoAddress;
            this.DestinationPort = UniversalSettings.LprPort;
            this.ValidateCertificate = UniversalSettings.Instance.ValidateCertificate;

            if (!UniversalSettings.Instance.ValidateCertificate)
            {
                log.Info("Unsecure communication is allowed, disabling certificate validation.");
            }
        }

        /// <summary>
        /// Scans the JobStorageFolder for jobs that have been stored and restores them in to LPR server queue. 
        /// </summary>
        /// <returns>List of restored jobs</returns>
        public IEnumerable<SpsJob> RetrieveStoredJobs()
        {
            // This is an iterator, so nothing is read until the result is enumerated. The count is
            // logged only once enumeration runs to the end. Malformed JSON makes DeserializeObject
            // throw, which ends the enumeration, while content that deserializes to null is
            // removed and skipped.
            var jobCount = 0;

            foreach (var spsJobFile in Directory.GetFiles(JobStorageFolder, "*.spsjob"))
            {
                var spsJob = JsonConvert.DeserializeObject<SpsJob>(File.ReadAllText(spsJobFile));
                if (spsJob == null)
                {
                    log.Error($"Job metadata deserialization failed. Job discarded | File={spsJobFile}");
                    RemoveInvalidJob(spsJobFile);
                    continue;
                }

                jobCount++;
                yield return spsJob;
            }

            if (jobCount > 0)
            {
                // With a count of 1 this logs "1 job"; with 3 it logs "3 jobs".
                log.Debug($"Found and restored {jobCount} job{(jobCount == 1 ? string.Empty : "s")}");
            }
        }

        /// <summary>
        /// Removes both the job metadata file and data file from the storage directory.
        /// </summary>
        /// <param name="spsJobFile">SpsJob metadata file</param>
        void RemoveInvalidJob(string spsJobFile)
        {
            var spsFile = new FileInfo(spsJobFile);
            // The job id is the file name without its extension, so "abc123.spsjob" gives
            // "abc123". The pattern "abc123.*" then matches the metadata file itself and any file
            // with that id in any subfolder.
            var jobId = spsFile.Name.Substring(0, spsFile.Name.Length - ".spsjob".Length);
            foreach (var dataFile in Directory.GetFiles(JobStorageFolder, $"{jobId}.*", SearchOption.AllDirectories))
            {
                File.Delete(dataFile);
            }
        }


        public IPEndPoint GetDestinationEndPoint()
        {
            IPAddress destinationAddress;
            // A literal IP address is used as is. A host name is resolved, only IPv4 results are
            // kept and the first one is taken, so a host with only IPv6 addresses throws
            // SpsException.
            if (!IPAddress.TryParse(DestinationServer, out destinationAddress))
            {
                // in fact not an IP so we need to resolve it
                var addresses = Dns.GetHostAddresses(DestinationServer).Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
                if (addresses == null || addresses.Count == 0)
                    throw new SpsException("Could not retrieve destination address");
                destinationAddress = addresses.FirstOrDefault();
            }

            return new IPEndPoint(destinationAddress, this.DestinationPort);

        }

        #region Dispose And Destructor

        protected bool Disposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managed cleanup runs only on an explicit Dispose. Stopping the receiver comes before
        /// disposing the queue it feeds. The finalizer path only marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                this.Stop();
                Queue?.Dispose();
            }

            this.Disposed = true;
        }

        ~Sps()
        {
            this.Dispose(false);
        }

        #endregion
    }
}
