/*
 * Persisted record of one LPR job, stored as JSON in <LocalJobId>.spsjob inside the shared Sps job
 * folder. The constructors and UpdateFennoNoJobInfo rewrite that file on each change, so
 * Sps.RetrieveStoredJobs can rebuild the job later. Printable content lives in the stored
 * DaemonCommand, and accessors take the first sub-command carrying the control file (metadata) or
 * the data file. Disposing deletes the command's resources and the .spsjob file.
 */
using FennoNo.CSharp.Library.LPR.Shared.Commands;
using FennoNo.AllaTia.Library.ApiModels;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace FennoNo.AllaTia.Library.Service
{
    /// <summary>
    /// Abstraction of the LPR job.
    /// </summary>
    public class SpsJob : IDisposable, IEquatable<SpsJob>
    {
        /// <summary>
        /// Computed on every access from the static folder, so changing Sps.JobStorageFolder
        /// changes where Save writes.
        /// </summary>
        [JsonIgnore]
        public string JobFilePath => Path.Combine(Sps.JobStorageFolder, this.LocalJobId + ".spsjob");

        private string _jobName;
        /// <summary>
        /// Cached after the first read, which needs a StoredCommand with a control file. The cache
        /// is not serialized, so a restored job reads the name again.
        /// </summary>
        [JsonIgnore]
        public string JobName => _jobName ?? (_jobName = GetJobName());

        /// <summary>
        /// Information for FennoNo server if the queue should remove it or not (after it has been sent).
        /// </summary>
        public bool SentToFennoNo { get; set; }

        public bool PrintedToFailOver => FallbackPrinter != null;

        #region SPS data

        public string LocalJobId { get; set; }

        public bool HasJobData => StoredCommand != null;

        public DaemonCommand StoredCommand { get; set; }

        public DateTime JobCreationDate { get; set; }

        public DateTime JobExpirationDate { get; set; }

        #endregion

        #region FennoNo server job data

        public FennoNoJob ServerJobData { get; set; }

        #endregion

        #region Fallback printer data

        public FennoNoPrinter FallbackPrinter { get; set; }

        #endregion

        #region Dispose And Destructor

        protected bool Disposed { get; private set; }

        /// <summary>
        /// Used during deserialization. Unlike the other constructors it does not call Save, so
        /// restoring a job leaves its file as it is.
        /// </summary>
        [JsonConstructor]
        public SpsJob()
        {

        }

        /// <summary>
        /// The expiry is the current time plus UniversalSettings.JobExpirationTime. Saving here
        /// means the file exists even before a command is attached.
        /// </summary>
        public SpsJob(string localJobId)
        {
            this.JobCreationDate = DateTime.Now;
            this.LocalJobId = localJobId;
            this.JobExpirationDate = DateTime.Now.Add(UniversalSettings.JobExpirationTime);
            this.Save();
        }

        /// <summary>
        /// The chained constructor has already saved without the command, and this second Save
        /// overwrites that file with the command included.
        /// </summary>
        public SpsJob(string localJobId, DaemonCommand cmd) : this(localJobId)
        {
            this.StoredCommand = cmd;
            this.Save();
        }

        public void UpdateFennoNoJobInfo(FennoNoJob job)
        {
            this.ServerJobData = job;
            this.Save();
        }

        /// <summary>
        /// Reads the whole control file into memory and decodes it with code page 0, the default
        /// encoding. It returns the first line starting with 'J' without that letter, so
        /// "Jreport.pdf\r" gives "report.pdf" because Trim drops the \r. If no such line exists it
        /// returns an empty string.
        /// </summary>
        public string GetJobName()
        {
            string ret = string.Empty;
            using (var metadataStream = GetJobMetadata())
            using (var mem = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                while ((read = metadataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    mem.Write(buffer, 0, read);
                }
                ret = Encoding.GetEncoding(0).GetString(mem.ToArray())
                    .Split('\n')
                    .FirstOrDefault(x => x.StartsWith("J"))
                    ?.Substring(1)
                    .Trim();
            }

            return ret ?? string.Empty;
        }

        public string GetQueue()
        {
            return StoredCommand?.Queue;
        }

        /// <summary>
        /// Without a stored command, the size reported by the server job data is used. Otherwise it
        /// is the byte count of the data file sub-command.
        /// </summary>
        public long GetJobSize()
        {
            if (StoredCommand == null)
                return ServerJobData.size;

            return StoredCommand
                .SubCommands
                .FirstOrDefault(x => x.CommandCode == ReceiveJobSubCommand.CommandCodes.ReceiveDataFile)
                .ByteCount;
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it, as GetJobName and GetJobUser do
        /// with using.
        /// </summary>
        public FileStream GetJobMetadata()
        {
            return StoredCommand
                .SubCommands
                .FirstOrDefault(x => x.CommandCode == ReceiveJobSubCommand.CommandCodes.ReceiveControlFile)
                .GetDataStream();
        }

        public FileStream GetJobData()
        {
            return StoredCommand
                .SubCommands
                .FirstOrDefault(x => x.CommandCode == ReceiveJobSubCommand.CommandCodes.ReceiveDataFile)
                .GetDataStream();
        }

        public string GetJobDataFile()
        {
            return StoredCommand
                .SubCommands
                .FirstOrDefault(x => x.CommandCode == ReceiveJobSubCommand.CommandCodes.ReceiveDataFile)
                .BackingDataFilePath;
        }

        /// <summary>
        /// Same parsing as GetJobName but for the line starting with 'P'. Unlike GetJobName, it
        /// returns null when that line is missing.
        /// </summary>
        public string GetJobUser()
        {
            string ret = string.Empty;
            using (var metadataStream = GetJobMetadata())
            using (var mem = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                while ((read = metadataStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    mem.Write(buffer, 0, read);
                }
                ret = Encoding.GetEncoding(0).GetString(mem.ToArray())
                    .Split('\n')
                    .FirstOrDefault(x => x.StartsWith("P"))
                    ?.Substring(1)
                    .Trim();
            }

            return ret;
        }

        public void Save()
        {
            File.WriteAllText(this.JobFilePath, JsonConvert.SerializeObject(this));
        }

        /// <summary>
        /// Two jobs are equal when their LocalJobId values match; no other field is compared.
        /// </summary>
        public bool Equals(SpsJob other)
        {
            return this.LocalJobId == other.LocalJobId;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose releases the command and deletes the .spsjob file. The
        /// finalizer path leaves files on disk.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                this.StoredCommand?.Dispose();
                File.Delete(this.JobFilePath);
            }

            this.Disposed = true;
        }

        public void Verify()
        {
            this.StoredCommand.Verify();
        }

        ~SpsJob()
        {
            this.Dispose(false);
        }
        #endregion
    }
}
