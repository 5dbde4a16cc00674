/*
 * Queues locally spooled print jobs for upload to the server and prints them on demand when a UDP
 * release request arrives. The constructor starts a UDP listener, sends a keep-alive under the API
 * user name and starts a 30-second timer that repeats it. The base class's send timer calls
 * OnSendTimerElapsed for each job not yet marked as sent. A successful upload sets SentToFennoNo,
 * so the JobsToSend override filters the job out from then on. A SendJobToPrinter packet is
 * deserialized into release info, matched by Uuid against the unfiltered job list, printed with
 * periodic SENDING heartbeats, and the outcome is reported back through UpdateJobStateAsync.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using Newtonsoft.Json;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.ApiCaller;
using FennoNo.AllaTia.Library.ApiModels;
using FennoNo.AllaTia.Library.Service;
using FennoNo.AllaTia.Windows.AllaTia.Library.Service.Queues;
using FennoNo.AllaTia.Library.Service.UdpCaller;
using FennoNo.AllaTia.Windows.AllaTia.Library.Utils;

namespace FennoNo.AllaTia.Library.Service.Queues
{
    using FennoNo.SmarPrintService.Library.Providers;

    public class SpsClientSpoolQueue : SpsQueueBase
    {
        /// <summary>
        /// Backing field for SessionKeepAliveTimer; it is read only through that property, so the
        /// Elapsed handler is attached once.
        /// </summary>
        private Timer _sessionKeepAliveTimer;
        /// <summary>
        /// Listener for server messages; started in the constructor and disposed in Dispose.
        /// </summary>
        private readonly UdpClientHandler _fennonoUdpClient = new UdpClientHandler("FennoNo SPS UDP receiver");
        private Timer SessionKeepAliveTimer
        {
            get
            {
                // The null check creates one timer with one handler subscription, and every later
                // access, including both in Dispose, returns that same instance.
                if (_sessionKeepAliveTimer == null)
                {
                    _sessionKeepAliveTimer = new Timer();
                    _sessionKeepAliveTimer.Interval = 30000;
                    _sessionKeepAliveTimer.Elapsed += SessionKeepAliveTimerElapsed;
                }

                return _sessionKeepAliveTimer;
            }
        }

        /// <summary>
        /// User name sent with every keep-alive, both at construction and on each timer tick.
        /// </summary>
        protected const string ApiUsername = "API";
        /// <summary>
        /// Jobs already created on the server stay in the base list so a later release request can
        /// still find them; they are only hidden from sending.
        /// </summary>
        protected override System.Collections.Generic.IEnumerable<SpsJob> JobsToSend => base.JobsToSend.Where(x => !x.SentToFennoNo);

        public SpsClientSpoolQueue(Sps callingSvc)
            : base(callingSvc)
        {
            _fennonoUdpClient.Start();
            _fennonoUdpClient.PacketReceived += FennonoUdpClientOnPacketReceived;
            // The first keep-alive goes out immediately instead of waiting a full 30000 ms
            // interval for the first tick.
            _fennonoUdpClient.KeepAlive(ApiUsername);
            SessionKeepAliveTimer.Start();
        }

        /// <summary>
        /// Raised by System.Timers.Timer on a thread-pool thread once per interval for as long as
        /// the timer runs.
        /// </summary>
        private void SessionKeepAliveTimerElapsed(object sender, EventArgs e)
        {
            _fennonoUdpClient.KeepAlive(ApiUsername);
        }

        /// <summary>
        /// Reports the final release state for the session and job IDs from the release info, then
        /// removes the local job only if the release asked for deletion after print. Any exception,
        /// including an unmapped result, is logged as a warning and swallowed so the packet handler
        /// carries on.
        /// </summary>
        private async Task UpdateJobStateAsync(SpsJob job, ReleaseJob jobReleaseInfo, FinishJobRelease serverReleaseInfo)
        {
            try
            {

                UpdateJobState.JobState jobState;
                // Success maps to FINISHED, JobNotFound to UNRECOVERED_FAIL and Failure to FAILED;
                // any other value throws, is caught below, and no state is sent.
                switch (serverReleaseInfo.Result)
                {
                    case FinishJobRelease.ReleaseResult.Success:
                        jobState = UpdateJobState.JobState.FINISHED;
                        break;
                    case FinishJobRelease.ReleaseResult.JobNotFound:
                        jobState = UpdateJobState.JobState.UNRECOVERED_FAIL;
                        break;
                    case FinishJobRelease.ReleaseResult.Failure:
                        jobState = UpdateJobState.JobState.FAILED;
                        break;
                    default:
                        throw new InvalidEnumArgumentException(serverReleaseInfo.Result.ToString());
                }

                var updateState = new UpdateJobState(jobState, "");

                await FennoNoApiCaller.Caller.UpdateJobState(jobReleaseInfo.UserSessionId, jobReleaseInfo.JobID, updateState);
                Log.Info($"{Constants.Branding} informed about release result: {Enum.GetName(typeof(UpdateJobState.JobState), jobState)} for job {jobReleaseInfo.Uuid}");
                // Removal happens only after the server call returned; if that call throws, the
                // job stays in the queue.
                if (jobReleaseInfo.DeleteAfterPrint)
                {
                    RemoveJob(job, true);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to inform {Constants.Branding} about job {jobReleaseInfo.Uuid} release", e);
            }
        }

        // handle SPS UDP messages
        private async void FennonoUdpClientOnPacketReceived(object sender, Packet e)
        {
            // Only SendJobToPrinter is handled; every other packet type falls through the switch
            // and is ignored.
            switch (e.PacketType)
            {
                case Packet.MessageTypes.SendJobToPrinter:
                    Log.Debug("Received request to print a job.");
                    try
                    {
                        // The packet's Message carries the release request as JSON; a null result
                        // is logged and the packet is dropped without replying to the server.
                        var jobReleaseInfo = JsonConvert.DeserializeObject<ReleaseJob>(e.Message);
                        if (jobReleaseInfo == null)
                        {
                            Log.Warn($"Failed to deserialize {e.PacketType} message");
                            break;
                        }

                        var printer = CreatePrintDevice(jobReleaseInfo);

                        // Uses base.JobsToSend rather than the filtered override because a job
                        // being released has normally already been created on the server and
                        // marked SentToFennoNo.
                        var requestedJob = base.JobsToSend.FirstOrDefault(x => x.LocalJobId == jobReleaseInfo.Uuid);

                        var serverReleaseInfo = new FinishJobRelease();
                        // An unknown Uuid is reported as JobNotFound, which UpdateJobStateAsync
                        // turns into UNRECOVERED_FAIL.
                        if (requestedJob == null)
                        {
                            Log.Warn($"Job with server ID:{jobReleaseInfo.JobID} and Uuid {jobReleaseInfo.Uuid} doesn't exist and will be deleted on the server");
                            serverReleaseInfo.Result = FinishJobRelease.ReleaseResult.JobNotFound;
                        }
                        else
                        {
                            // Call PrintJobAsync and capture the Task for further operations
                            var printJobTask = PrintJobAsync(printer, requestedJob, jobReleaseInfo);

                            // Polls the print task once a second and, whenever at least
                            // ClientSpoolingHeartBeatTimeout ms have passed since the last
                            // heartbeat, sends a SENDING state so the server sees the release is
                            // still in progress. With a 5000 ms timeout, a heartbeat goes out on
                            // about every fifth poll.
                            DateTime lastTime = DateTime.Now;
                            while (!printJobTask.IsCompleted)
                            {
                                await Task.Delay(1000);
                                if (DateTime.Now.Subtract(lastTime).TotalMilliseconds >= UniversalSettings.ClientSpoolingHeartBeatTimeout)
                                {
                                    lastTime = DateTime.Now;
                                    // A failed heartbeat is only logged; the loop keeps waiting
                                    // for the print task.
                                    try
                                    {
                                        await FennoNoApiCaller.Caller.UpdateJobState(jobReleaseInfo.UserSessionId, jobReleaseInfo.JobID,
                                            new UpdateJobState(UpdateJobState.JobState.SENDING, ""));
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warn($"Failed to send heartbeat to {Constants.Branding}", ex);
                                    }
                                }
                            }


                            // The task has completed here, so Result does not block; PrintJobAsync
                            // catches its own exceptions and returns a result value.
                            serverReleaseInfo.Result = printJobTask.Result;
                        }

                        // Runs for both found and missing jobs, so the server hears the outcome
                        // unless an earlier step threw.
                        await UpdateJobStateAsync(requestedJob, jobReleaseInfo, serverReleaseInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error while sending job to the printer.", ex);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the target device from the release info. The legacy MPPS and MPP values are
        /// rewritten in place on jobReleaseInfo to IPPS on port 443 and IPP on port 631, so the
        /// Print call in PrintJobAsync also sees the rewritten protocol. An IPP URL is built only
        /// for IPP or IPPS.
        /// </summary>
        private PrintDevice CreatePrintDevice(ReleaseJob jobReleaseInfo)
        {
            var printer = new PrintDevice();
            printer.Address = jobReleaseInfo.Ip;
            printer.Queue = jobReleaseInfo.Queue;

            // Without a template in the release, the device keeps whatever template it was
            // constructed with.
            if (jobReleaseInfo.IppAddressTemplate != null)
            {
                printer.IppAddressTemplate = jobReleaseInfo.IppAddressTemplate;
            }

            //Backward compatiblity
            if (jobReleaseInfo.Protocol == PrintDevice.PrintingProtocols.MPPS)
            {
                jobReleaseInfo.Protocol = PrintDevice.PrintingProtocols.IPPS;
                jobReleaseInfo.Port = 443;
            }
            else if (jobReleaseInfo.Protocol == PrintDevice.PrintingProtocols.MPP)
            {
                jobReleaseInfo.Protocol = PrintDevice.PrintingProtocols.IPP;
                jobReleaseInfo.Port = 631;
            }

            // Assigned after the legacy rewrite so the rewritten port is the one used.
            printer.Port = jobReleaseInfo.Port;

            if (jobReleaseInfo.Protocol == PrintDevice.PrintingProtocols.IPP || jobReleaseInfo.Protocol == PrintDevice.PrintingProtocols.IPPS)
            {
                printer.IppAddress = PrinterUtils.BuildIppUrl(jobReleaseInfo.Protocol, printer.IppAddressTemplate, printer.Address, jobReleaseInfo.Port);
            }

            return printer;
        }

        /// <summary>
        /// Sends the job's data to the printer and turns the outcome into a release result: a
        /// missing file or directory gives JobNotFound, any other exception gives Failure,
        /// otherwise Success.
        /// </summary>
        private async Task<FinishJobRelease.ReleaseResult> PrintJobAsync(PrintDevice printer, SpsJob job, ReleaseJob jobReleaseInfo)
        {
            try
            {
                Log.Info("Sending job to printer at " + printer.Address + " using " + jobReleaseInfo.Protocol.ToString() + ".");

                using (var sourceData = job.GetJobData())
                {
                    // A null or empty PJL list takes the plain path; otherwise the data is copied
                    // into a temporary file with the commands injected, and that file is printed
                    // instead.
                    if (jobReleaseInfo.Pjl?.Length > 0)
                    {
                        var tempJobFile = Path.GetTempFileName();

                        try
                        {
                            var pjlInjector = new PjlCommandsInjector();
                            await pjlInjector.InjectPjlCommands(sourceData, tempJobFile, jobReleaseInfo.Pjl);

                            // The stream is closed before the finally block deletes the file, so
                            // the delete does not meet an open handle from this code.
                            using (Stream pjlJobData = new FileStream(tempJobFile, FileMode.Open, FileAccess.ReadWrite))
                            {
                                printer.Print(jobReleaseInfo.Protocol, pjlJobData);
                            }
                        }
                        finally
                        {
                            // The temporary file is deleted whether printing succeeded or threw.
                            File.Delete(tempJobFile);
                        }
                    }
                    else
                    {
                        printer.Print(jobReleaseInfo.Protocol, sourceData);
                    }
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                Log.Error($"Failed to send job to printer, File not found, informing {Constants.Branding}", ex);
                return FinishJobRelease.ReleaseResult.JobNotFound;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to send job to printer, informing {Constants.Branding}", ex);
                return FinishJobRelease.ReleaseResult.Failure;
            }

            return FinishJobRelease.ReleaseResult.Success;
        }

        /// <summary>
        /// Builds the server-side job, using the parser only when JobParserEnabled is set, and
        /// creates it on the server. A busy server (503) or a refusal still returns Succeed; only
        /// the catch blocks that return explicitly give SendToServerFail.
        /// </summary>
        protected override async Task<QueueBaseOperationResult> OnSendTimerElapsed(SpsJob job)
        {
            Log.Debug($"Creating job in {Constants.Branding}: {job.LocalJobId}");

            FennoNoJob clientJob;
            try
            {
                clientJob = await CreateFennoNoJob(job, UniversalSettings.JobParserEnabled);
            }
            catch (Exception e)
            {
                // A job that cannot be converted is logged at Fatal level and dropped from the
                // queue.
                LogAndRemove(e, job);
                return QueueBaseOperationResult.SendToServerFail;
            }
            try
            {
                // Verification runs before the API call; anything it throws lands in the matching
                // catch below.
                job.Verify();
                var fennonoJob = await FennoNoApiCaller.Caller.CreateClientJob(clientJob);
                // Marking the job hides it from JobsToSend but keeps it locally for the later
                // release request.
                job.SentToFennoNo = true;
                job.UpdateFennoNoJobInfo(fennonoJob);

                CheckJobFolderSize(0);
                Log.Info($"Job {job.LocalJobId} created in {Constants.Branding}");
            }
            catch (FennoNoApiMethodException ex) when (ex.ErrorCode == HttpStatusCode.ServiceUnavailable)
            {
                Log.Warn($"The Server is temporally busy. The client will keep trying to send the job {job.LocalJobId}");
                var notificationProvider = _service.NotificationProvider;
                notificationProvider?.Show(new Notification
                {
                    Title = "ServerBusyTitle",
                    Body = "SendingJobWithServerBusy",
                    DestinationUser = job.GetJobUser(),
                    Bodyparam = new string[] { Path.GetFileName(clientJob.name) },
                }, NotificationButtonStyle.None);
            }
            catch (FennoNoApiMethodException ex)
            {
                Log.Warn($"The Server has refused the client job {job.LocalJobId} with ErroCode {ex.ErrorCode} because: {ex.ErrorMessage}, detailed data in server log.");
                var notificationProvider = _service.NotificationProvider;
                notificationProvider?.Show(new Notification
                {
                    Title = "JobRefusedTitle",
                    Body = "JobRefused",
                    DestinationUser = job.GetJobUser(),
                    Bodyparam = new string[] { Path.GetFileName(clientJob.name) },
                }, NotificationButtonStyle.BtnDismiss);
                RemoveJob(job, false);
            }
            catch (ArgumentNullException ex)
            {
                // The exception message is compared exactly with "BackingDataFilePath" only to
                // choose a clearer log line; both branches remove the job.
                if (ex.Message == "BackingDataFilePath")
                {
                    LogAndRemove("File name corrupted in job " + job.LocalJobId, job);
                }
                else
                {
                    LogAndRemove(ex, job);
                }
                return QueueBaseOperationResult.SendToServerFail;
            }
            catch (FileNotFoundException ex)
            {
                LogAndRemove(ex, job);
                return QueueBaseOperationResult.SendToServerFail;
            }
            catch (FileLoadException ex)
            {
                LogAndRemove(ex, job);
                return QueueBaseOperationResult.SendToServerFail;
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to create job {job.LocalJobId} in {Constants.Branding}, error message {ex.Message}");
                job.UpdateFennoNoJobInfo(clientJob);
                return QueueBaseOperationResult.SendToServerFail;
            }
            
            return QueueBaseOperationResult.Succeed;
        }

        private void LogAndRemove(Exception ex, SpsJob job)
        {
            LogAndRemove(ex.ToString(), job);
        }

        /// <summary>
        /// Shared path for unrecoverable jobs: logs at Fatal level, then removes the job from the
        /// queue.
        /// </summary>
        private void LogAndRemove(string message, SpsJob job)
        {
            Log.Fatal(message);
            RemoveJob(job, false);
        }

        /// <summary>
        /// Stops the timer first so no new keep-alive is scheduled while the UDP listener is being
        /// disposed.
        /// </summary>
        public override void Dispose()
        {
            SessionKeepAliveTimer.Stop();
           
            base.Dispose();
            _fennonoUdpClient.Dispose();
            SessionKeepAliveTimer.Dispose();
        }
    }
}
