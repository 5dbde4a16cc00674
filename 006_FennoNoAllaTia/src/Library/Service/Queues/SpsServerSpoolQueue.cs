/*
 * Takes the service's spooled print jobs that are not yet marked as sent, and for each one builds
 * an LPR control file and sends the job data to the service's destination endpoint. The queue's
 * send handler deals with one job per call. When the send succeeds, the job is marked and saved,
 * and the result is Succeed. When any step throws, the job is left unmarked and the result is
 * SendToServerFail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FennoNo.CSharp.Library.LPR.Shared;

namespace FennoNo.AllaTia.Library.Service.Queues
{
    /// <summary>
    /// Server spooling: each received job is forwarded to the server's LPR port once; jobs already
    /// sent are removed at the next start.
    /// </summary>
    public class SpsServerSpoolQueue : SpsQueueBase
    {
        public SpsServerSpoolQueue(Sps callingSvc) : base(callingSvc)
        {
        }

        /// <summary>
        /// Jobs flagged SentToFennoNo are filtered out, so a job marked after a successful send is
        /// skipped on later passes.
        /// </summary>
        protected override IEnumerable<SpsJob> JobsToSend => base.JobsToSend.Where(x => !x.SentToFennoNo);

        protected override Task<QueueBaseOperationResult> OnSendTimerElapsed(SpsJob job)
        {
            try
            {
                // Verify runs inside the try, so whatever it throws is logged and reported as
                // SendToServerFail, the same as a network error.
                job.Verify();
                var controlFile = new ControlFile();
                controlFile.AddLine(ControlFile.LineNames.HostName, Constants.Hostname);
                controlFile.AddLine(ControlFile.LineNames.UserIdentification, _service.UsernameFormatProvider.ApplyFormatting(job.GetJobUser()));
                controlFile.AddLine(ControlFile.LineNames.JobNameForBannerPage, job.JobName);
                using (var data = job.GetJobData())
                {
                    // The job data stream is disposed after the send, whether the send returns or
                    // throws.
                    FennoNo.CSharp.Library.LPR.Client.SendPrinterJob(_service.GetDestinationEndPoint(), Constants.Hostname, job.GetQueue(), false, controlFile, data);
                }

                // The flag is set and saved only after SendPrinterJob returns, so a failure at any
                // earlier step leaves the job eligible to be sent again.
                job.SentToFennoNo = true;
                job.Save();
                Log.Info($"Job {job.LocalJobId} sent to {Constants.Branding}");
                return Task.FromResult(QueueBaseOperationResult.Succeed);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to send job {job.LocalJobId} to {Constants.Branding}", e);
                return Task.FromResult(QueueBaseOperationResult.SendToServerFail);
            }
        }
    }
}
