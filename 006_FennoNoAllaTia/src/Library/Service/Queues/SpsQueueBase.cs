/*
 * Holds the print jobs received through the LPR daemon and restores stored jobs at startup. A 100
 * ms resend timer hands the jobs one at a time to a subclass's OnSendTimerElapsed, and the timer
 * runs only while the list has jobs and no tick is in progress. When a send fails, the job may go
 * to a fallback printer after a permission check with the SJM controller. The user is then asked
 * through toast notifications, whose replies come back over an XDMessaging channel, whether to
 * retry or discard. Jobs that only need accounting move to a blocking queue drained by a dedicated
 * background thread, and an hourly timer plus a folder-size check remove expired and oldest jobs.
 * The Jobs collection, the pending queue and the toast reply flag are shared by the receive path,
 * timer threads and that background thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Threading.Tasks;
using System.Threading;
using System.Net;

using log4net;
using Newtonsoft.Json;

using FennoNo.CSharp.Library.LPR.Server;
using FennoNo.CSharp.Library.LPR.Shared.Commands;
using XDMessaging;
using XDMessaging.Entities.Listeners;
using Nito.AsyncEx;
using FennoNo.SmarPrintService.Library.Providers;
using FennoNo.AllaTia.Library.ApiModels;
using FennoNo.AllaTia.Library.ApiCaller;
using FennoNo.AllaTia.Windows.ServerConfiguration;
using FennoNo.AllaTia.Windows.AllaTia.Library.Service.SjmHandler;

namespace FennoNo.AllaTia.Library.Service.Queues
{
    public abstract class SpsQueueBase : DefaultQueue, IDisposable
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Expiry check period: one hour expressed in milliseconds (3,600,000), the unit
        /// System.Timers.Timer.Interval expects.
        /// </summary>
        protected static double _cleanupInterval = TimeSpan.FromHours(1).TotalMilliseconds;
        /// <summary>
        /// Resend timer period in ms. It is also the wait slice of the pending-jobs thread loop and
        /// the Join timeout in Dispose.
        /// </summary>
        protected const int _defaultSendInterval = 100;
        /// <summary>
        /// Used only as a tenth, so a job that fails accounting on the pending thread waits 1,500
        /// ms before its next attempt.
        /// </summary>
        protected const int _onErroredSendInterval = 15000;

        protected class AlterFallBackPrinter
        {
            public string PrinterAddress { get; set; }
        }

        /// <summary>
        /// XDMessaging channel on which toast replies arrive; ListenerOnMessageReceived converts
        /// each reply to a boolean.
        /// </summary>
        public const string SpsToastNotificationReturn = "SpsToastNotificationReturn";
        /// <summary>
        /// Created only when a fallback setting is on. Null means there is no fallback path, and
        /// then a failed send goes straight to the retry prompt.
        /// </summary>
        FallbackPrinter _fallbackPrinter;

        protected Sps _service;
        private SjmController _sjmIPCController;
        /// <summary>
        /// Jobs awaiting sending. Every change raises CollectionChanged, which starts or stops the
        /// resend timer through CheckJobList.
        /// </summary>
        private ObservableCollection<SpsJob> _jobs = new ObservableCollection<SpsJob>();
        /// <summary>
        /// Jobs that only need accounting. The resend tick hands them over and the LpmFbJobSender
        /// thread drains them, putting failed ones back at the end.
        /// </summary>
        private BlockingCollection<SpsJob> _pendingJobs = new BlockingCollection<SpsJob>();
        /// <summary>
        /// Taken both through LockAsync, as an AsyncLock, and through the lock statement, as a
        /// monitor object. These are two separate locks, so holding one does not block the other.
        /// </summary>
        private AsyncLock _jobsLock = new AsyncLock();

        private bool _processing;

        protected System.Timers.Timer _jobCleanupTimer = new System.Timers.Timer { Interval = _cleanupInterval };
        /// <summary>
        /// Started and stopped repeatedly by Processing and CheckJobList, so it ticks only while
        /// jobs wait.
        /// </summary>
        protected System.Timers.Timer _resendTimer = new System.Timers.Timer { Interval = _defaultSendInterval };
        Thread _jobLpmFbSender;
        /// <summary>
        /// Starts signalled. The sender thread loops while it stays set, and Dispose resets it to
        /// end the loop.
        /// </summary>
        EventWaitHandle _jobLpmFbSenderWaitHandle;
        XDMessagingClient client;
        private IXDListener listener;
        private EventWaitHandle waitHandle;
        /// <summary>
        /// Last toast answer. It is true only for a reply on the return channel that converts to
        /// true. Callers reset it to false before asking, so a timeout reads as no.
        /// </summary>
        private bool InteractiveToastNotificationResult;

        public SpsQueueBase(Sps callingSvc)
        {
            _service = callingSvc;
            QueueState = Queue.QueueStates.AcceptingJobs;

            // Any one of the three settings creates the fallback printer; with none of them set,
            // _fallbackPrinter stays null.
            if (UniversalSettings.FallbackPrint || UniversalSettings.AlterFallbackPrint || UniversalSettings.LastNPrinterUsed > 0)
            {
                _fallbackPrinter = new FallbackPrinter();
            }

            foreach (var job in callingSvc.RetrieveStoredJobs())
            {
                StoreJob(job);
            }

            if (Jobs.Count > 0)
            {
                Log.Debug("Checking restored jobs for expiration");
                // Blocks the constructor until the expiry pass ends, so expired restored jobs are
                // gone before the timers start.
                CheckJobExpiration().Wait();
                Log.Debug("Checking restored jobs for size limit");
                CheckJobFolderSize();

                // In server-spool mode, restored jobs already sent to the server are removed. They
                // may also be deleted on the server, subject to DeleteJobInServer's conditions.
                if (callingSvc.OperationMode == Sps.OperationModes.ServerSpool)
                {
                    CleanUpJobFolder();
                }
            }

            _jobCleanupTimer.Elapsed += JobCleanupTimerOnElapsed;
            _jobCleanupTimer.Start();

            _jobLpmFbSenderWaitHandle = new ManualResetEvent(true);
            // A dedicated thread, so its blocking Take and .Result calls do not hold up timer
            // threads. As a background thread it does not keep the process alive.
            _jobLpmFbSender = new Thread(AccountLPMAndFallbackPrintedJobsAsync)
            {
                IsBackground = true,
                Name = "LpmFbJobSender"
            };

            _jobLpmFbSender.Start();

            // Hooked only after the restored jobs were added, so the restore loop does not touch
            // the resend timer. The CheckJobList call at the end covers those jobs.
            Jobs.CollectionChanged += JobsCollectionOnChanged;
            _resendTimer.Elapsed += ResendJobTimerOnElapsed;

            client = new XDMessagingClient();
            // The reply channel is registered here, before any toast with buttons can be shown,
            // because ShowNotification waits for replies arriving on it.
            listener = client.Listeners.GetListenerForMode(XDTransportMode.Compatibility);
            listener.RegisterChannel(SpsToastNotificationReturn);
            listener.MessageReceived += ListenerOnMessageReceived;

            // Auto-reset handle that every toast reply signals; ShowNotification resets it and
            // waits on it.
            waitHandle = new AutoResetEvent(false);
            _sjmIPCController = new SjmController();

            // Starts the resend timer if restored jobs remain after the expiry and size checks.
            CheckJobList();
        }

        /// <summary>
        /// Runs on the XDMessaging listener thread. It stores the reply and wakes the thread
        /// blocked in ShowNotification; a message on any other channel counts as no.
        /// </summary>
        private void ListenerOnMessageReceived(object sender, XDMessageEventArgs e)
        {
            if (e.DataGram.Channel == SpsToastNotificationReturn)
            {
                InteractiveToastNotificationResult = Convert.ToBoolean(e.DataGram.Message);
            }
            else
            {
                InteractiveToastNotificationResult = false;
            }
            waitHandle.Set();
        }

        /// <summary>
        /// Subclass hook that sends one job to the server. Any result other than Succeed sends the
        /// tick into the fallback or retry-prompt path.
        /// </summary>
        protected abstract Task<QueueBaseOperationResult> OnSendTimerElapsed(SpsJob job);

        protected ObservableCollection<SpsJob> Jobs => _jobs;

        protected virtual IEnumerable<SpsJob> JobsToSend
        {
            get
            {
                // A copy, so callers are not affected when Jobs changes during their loop. Jobs
                // changes only under this lock, as the receive, timer and pending threads share it.
                lock (_jobsLock)
                {
                    return this._jobs.ToList();
                }
            }
        }

        /// <summary>
        /// Setting true stops the resend timer, so ticks never overlap while one awaits the server.
        /// Setting false restarts it, and the trailing CheckJobList stops it again if the list is
        /// empty.
        /// </summary>
        public bool Processing
        {
            get
            {
                return _processing;
            }
            protected set
            {
                if (value)
                {
                    _resendTimer.Stop();
                }
                else
                {
                    _resendTimer.Start();
                }

                // Stored before CheckJobList reads it. So setting false while jobs remain keeps
                // the timer running.
                _processing = value;
                CheckJobList();
            }
        }

        /// <summary>
        /// Example: with two jobs, the timer stopped and no tick running, the timer starts. With an
        /// empty list it stops whatever Processing says. With jobs and the timer already running
        /// nothing changes.
        /// </summary>
        protected void CheckJobList()
        {
            if (JobsToSend.Any() && !_resendTimer.Enabled && !Processing)
            {
                _resendTimer.Start();
            }
            else if (!JobsToSend.Any())
            {
                _resendTimer.Stop();
            }
        }

        /// <summary>
        /// Builds the server-side job record from the local job. The owner goes through the
        /// service's username formatting, and the creation date is converted to UTC.
        /// </summary>
        protected async Task<FennoNoJob> CreateFennoNoJob(SpsJob job, bool parser)
        {
            var fennonoJob = new FennoNoJob
            {
                queue = job.GetQueue(),
                owner = _service.UsernameFormatProvider.ApplyFormatting(job.GetJobUser()),
                computer = Constants.Hostname,
                name = job.GetJobName(),
                size = job.GetJobSize(),
                uuid = job.LocalJobId,
                timestamp = job.JobCreationDate.ToUniversalTime()
            };

            // Names longer than 128 characters are cut; a 200-character name keeps its first 128.
            if (fennonoJob.name.Length > 128)
            {
                fennonoJob.name = fennonoJob.name.Substring(0, 128);
            }

            // The job data file is parsed on the thread pool. On any parse error it is logged and
            // jobInfo stays unset, but the record is still returned.
            if (parser)
            {
                try
                {
                    fennonoJob.jobInfo = await Task.Run(() =>
                    {
                        return JobParser.Parse(job.GetJobDataFile());
                    });
                }
                catch (Exception x)
                {
                    Log.Debug("Error while parsing the job " + job.GetJobName() + ", filaname: " + job.GetJobDataFile(), x);
                }
            }

            return fennonoJob;
        }
        /// <summary>
        /// Prints a job to the fallback printer after the print permission check. It returns the
        /// outcome the tick uses to choose between removal, pending accounting and the retry
        /// prompt.
        /// </summary>
        private FallbackPrinterOperationResult SendJobToFailOverPrinter(SpsJob currJob)
        {
            FallbackPrinterOperationResult fallbackPrinterOperationResult = FallbackPrinterOperationResult.FbPrinterReady;
            try
            {
                Log.Debug($"Printing job {currJob.LocalJobId} to fallback printer.");
                // Passes fallbackPrinting true, so with FbOfflineModeBehaviour Always the SJM is
                // not consulted. A refusal returns FallbackPrinterOfflineModeError and the job
                // stays in the list.
                if (!IsJobAllowedToPrint(currJob.ServerJobData, true))
                {
                    return FallbackPrinterOperationResult.FallbackPrinterOfflineModeError;
                }

                // With AlterFallbackPrint or LastNPrinterUsed, a printer is set up for each job.
                // Otherwise the result stays FbPrinterReady and the address already held by
                // _fallbackPrinter is used.
                if (UniversalSettings.AlterFallbackPrint || UniversalSettings.LastNPrinterUsed > 0)
                {
                    fallbackPrinterOperationResult = _fallbackPrinter.SetupFallbackPrinter(_service.FallbackSettingsProvider, currJob);
                }

                if (fallbackPrinterOperationResult != FallbackPrinterOperationResult.FbPrinterReady)
                {
                    return fallbackPrinterOperationResult;
                }

                // The printer is recorded on the job before printing, so AccountFailoverPrintedJob
                // can later match or create it on the server.
                currJob.FallbackPrinter = new FennoNoPrinter(_fallbackPrinter.FallbackPrinterAddress, FennoNoPrinter.States.Local);
                using (var jobDataStream = currJob.GetJobData())
                {
                    _fallbackPrinter.Print(jobDataStream);
                }
                fallbackPrinterOperationResult = FallbackPrinterOperationResult.SendToFbPrinterSucceed;

                Notification userNotification = new Notification();
                userNotification.Title = "FallbackPrinterTitle";
                userNotification.Body = "FallbackPrinterDescription";
                userNotification.DestinationUser = currJob.GetJobUser();
                userNotification.Bodyparam = new String[] { _fallbackPrinter.FallbackPrinterAddress };

                ShowNotification(userNotification);

                Log.Info("Job printed to fallback printer");
            }
            catch (Exception x)
            {
                Log.Warn("Printing to fallback printer failed", x);
                // Any failure while checking, setting up, reading the job data or printing becomes
                // SendToFbPrinterFail.
                fallbackPrinterOperationResult = FallbackPrinterOperationResult.SendToFbPrinterFail;
            }

            return fallbackPrinterOperationResult;
        }

        private void ShowNotification(Notification userNotification, NotificationButtonStyle notificationButtonStyle = NotificationButtonStyle.None)
        {
            // With a button style this blocks the calling thread until a reply arrives on
            // SpsToastNotificationReturn, or one minute past SjmInactivityTimeout, which counts
            // as no. Without a notification provider nobody is asked, so nothing is awaited.
            if (notificationButtonStyle != NotificationButtonStyle.None) { waitHandle.Reset(); }
            _service.NotificationProvider?.Show(userNotification, notificationButtonStyle);
            if (notificationButtonStyle != NotificationButtonStyle.None && _service.NotificationProvider != null)
            {
                //wait to user responde toast notification
                waitHandle.WaitOne(TimeSpan.FromMinutes(UniversalSettings.SjmInactivityTimeout + 1));
                waitHandle.Reset();
            }
        }

        /// <summary>
        /// Picks the retry prompt text. SendToFbPrinterSucceed is also the tick's initial value,
        /// and that value is what arrives here when no fallback printer exists. So it maps to the
        /// server-not-available retry text, and only the failure cases read the fallback address.
        /// </summary>
        private Notification GetFallbackNotificationMessage(SpsJob currJob, FallbackPrinterOperationResult fallbackPrinterOperationResult)
        {
            Notification fallbackMessage = new Notification();
            switch (fallbackPrinterOperationResult)
            {
                case FallbackPrinterOperationResult.FbPrinterReady:
                case FallbackPrinterOperationResult.SendToFbPrinterSucceed:
                case FallbackPrinterOperationResult.UserCancelFbPrinter:
                    fallbackMessage.Title = "ServerNotAvailable";
                    fallbackMessage.Body = "RetrySendJobToServer";
                    fallbackMessage.DestinationUser = currJob.GetJobUser();
                    break;
                case FallbackPrinterOperationResult.NoFbPrinterAvailable:
                    fallbackMessage.Title = "FallbackPrinterFailTitle";
                    fallbackMessage.Body = "NoFallbackPrintersAvailableDescription";
                    fallbackMessage.Bodyparam = new String[] { _fallbackPrinter.FallbackPrinterAddress };
                    break;
                case FallbackPrinterOperationResult.SendToFbPrinterFail:
                    fallbackMessage.Title = "FallbackPrinterFailTitle";
                    fallbackMessage.Body = "FallbackPrinterOfflineModeError";
                    fallbackMessage.Bodyparam = new String[] { _fallbackPrinter.FallbackPrinterAddress };
                    break;
                case FallbackPrinterOperationResult.FallbackPrinterOfflineModeError:
                    fallbackMessage.Title = "FallbackPrinterFailTitle";
                    fallbackMessage.Body = "FallbackPrinterOfflineModeError";
                    fallbackMessage.Bodyparam = new String[] { _fallbackPrinter.FallbackPrinterAddress };
                    break;
                default:
                    // An unlisted value throws, and KeepOrDiscardJob's catch then removes the job.
                    throw new InvalidEnumArgumentException(nameof(fallbackPrinterOperationResult), (int)fallbackPrinterOperationResult, typeof(FallbackPrinterOperationResult));
            }

            return fallbackMessage;
        }

        /// <summary>
        /// Asks the user twice: Retry/Cancel first, then Yes/No about discarding. Only a true
        /// answer to the second question removes the job; a retry or a no leaves it for a later
        /// tick. Without a notification provider no reply is awaited, both answers stay false and
        /// the job stays.
        /// </summary>
        private void KeepOrDiscardJob(SpsJob currJob, FallbackPrinterOperationResult fallbackPrinterOperationResult)
        {
            try
            {
                Log.Warn("Confirmation for retry send the job to the server");
                // Reset before asking, so a timeout counts as cancel.
                InteractiveToastNotificationResult = false;

                Notification fallbackMessage = GetFallbackNotificationMessage(currJob, fallbackPrinterOperationResult);

                // Blocks the resend tick's thread while it still holds the jobs AsyncLock, so
                // expiry checks wait as well.
                ShowNotification(fallbackMessage, NotificationButtonStyle.BtnRetryCancel);
                // If user no choice retry send the job, we will delete the job from the SPS                
                if (!InteractiveToastNotificationResult)
                {
                    Log.Warn("User cancel the operation and job will be deleted");
                    Notification userNotification = new Notification();
                    userNotification.Title = "DeleteJobTitle";
                    userNotification.Body = "JobDiscarded";
                    userNotification.DestinationUser = currJob.GetJobUser();
                    userNotification.Bodyparam = new String[] { Path.GetFileName(currJob.JobName) };

                    // Only a yes to this discard notice removes the job.
                    ShowNotification(userNotification, NotificationButtonStyle.BtnYesNo);
                    if (InteractiveToastNotificationResult)
                    {
                        Log.Debug("User notified about discarded job");
                        RemoveJob(currJob);
                        InteractiveToastNotificationResult = false;
                    }
                }
            }
            catch (Exception x)
            {
                // If building or showing the prompt fails, the job is discarded without asking.
                Log.Debug("Error while retrying send the job to the server.", x);
                ShowNotification(new Notification
                {
                    Title = "DeleteJobTitle",
                    Body = "JobDiscarded"
                });
                Log.Debug("User notified about discarded the job");
                RemoveJob(currJob);
                InteractiveToastNotificationResult = false;
            }
        }       
        
        private void ShowNotificationNotPrintedJob(string keyName, string jobName = "")
        {
            Notification notPrintedNotification = new Notification();
            notPrintedNotification.Title = "JobCantBePrintedTitle";
            notPrintedNotification.Body = keyName;
            notPrintedNotification.Bodyparam = new String[] { jobName };
            ShowNotification(notPrintedNotification);

            Log.Debug("User notified about the job will not be printed");
            // Cleared so a later prompt does not read a stale answer.
            InteractiveToastNotificationResult = false;
        }
        /// <summary>
        /// Consumer loop of the pending queue. Take blocks until a job arrives, so the wait-handle
        /// check runs only between jobs. The async calls are waited on with .Result on this
        /// dedicated thread.
        /// </summary>
        private void AccountLPMAndFallbackPrintedJobsAsync()
        {
            Log.Debug("Lpm and Fb printed job thread: Started");
            while (_jobLpmFbSenderWaitHandle.WaitOne(_defaultSendInterval))
            {
                try
                {
                    SpsJob job = _pendingJobs.Take();
                    Log.Debug("Pending jobs queue -- acounting the job " + job.LocalJobId + " to " + Constants.Branding);
                    bool success = false;
                    if (!job.HasJobData)
                    {
                        // These jobs were already taken out of Jobs by MoveJobToPendingJobsQueue,
                        // so the RemoveJob inside CheckForAccountingJob finds nothing to do. The
                        // RemoveLocalJob below is what disposes them.
                        success = CheckForAccountingJob(job).Result;
                    }
                    else if (job.PrintedToFailOver && UniversalSettings.AccountJobAfterFallbackPrint)
                    {
                        success = AccountFailoverPrintedJob(job).Result == QueueBaseOperationResult.Succeed;
                    }
                    else
                    {
                        // A job with data that is not awaiting fallback accounting has nothing to
                        // do on this queue and is dropped.
                        Log.Debug("Pending jobs queue: The job " + job.LocalJobId + " SHOULD not be on this queue and will be discarded");
                        RemoveLocalJob(job);
                        continue;
                    }

                    if (success)
                    {
                        RemoveLocalJob(job);
                        Log.Debug("Pending jobs queue: The job " + job.LocalJobId + " was succesfull accounted.");
                    }
                    else
                    {
                        // A failed job goes back to the end of the queue. The 1,500 ms pause stops
                        // a single failing job from retrying in a tight loop.
                        _pendingJobs.Add(job);
                        Thread.Sleep(_onErroredSendInterval / 10);
                        Log.Debug("Pending jobs queue: The job " + job.LocalJobId + " was added back to the queue.");
                    }
                }
                catch (Exception x)
                {
                    // Errors are logged and the loop goes on. A job whose processing threw before
                    // the re-add is not put back.
                    Log.Debug("Pending jobs queue: Error during processing the job. " + x.Message);
                }
            }
            Log.Debug("Lpm and Fb printed job thread: Stopped");
        }

        /// <summary>
        /// Adds the job to the pending queue before removing it from Jobs, so at every moment one
        /// of the two holds it. Once it leaves Jobs, the tick no longer picks it.
        /// </summary>
        private void MoveJobToPendingJobsQueue(SpsJob job)
        {
            _pendingJobs.Add(job);
            lock (_jobsLock)
            {
                Jobs.Remove(job);
            }
        }
        /// <summary>
        /// Maps the rejection reason to a notification key and tells the owner. A job without a
        /// reason shows nothing.
        /// </summary>
        private void ShowJobErrorResult(FennoNoJob job)
        {
            if (!job.reasonForRejection.HasValue)
            {
                return;
            }
            var reason = string.Empty;
            switch (job.reasonForRejection)
            {
                case FennoNoJob.RejectReason.Color:
                    reason = "JobCancelBecauseIsColor";
                    break;
                case FennoNoJob.RejectReason.Simplex:
                    reason = "JobCancelBecauseIsSimplex";
                    break;
                case FennoNoJob.RejectReason.Deleted:
                    reason = "JobCancelByUser";
                    break;
                case FennoNoJob.RejectReason.Credit:
                    reason = "JobCancelBecauseCredit";
                    break;
                case FennoNoJob.RejectReason.Quota:
                    reason = "JobCancelBecauseQuota";
                    break;
                case FennoNoJob.RejectReason.CreditAndQuota:
                    reason = "JobCancelBecauseCreditAndQuota";
                    break;
                case FennoNoJob.RejectReason.OfflinePrinting:
                    reason = "JobCancelBecauseOfflinePrinting";
                    break;
                case FennoNoJob.RejectReason.NoInformation:
                    reason = "JobCancelBecauseNotInformation";
                    break;
            }

            ShowNotificationNotPrintedJob(reason, job.name);
        }

        /// <summary>
        /// Each tick handles only the first job in the list. A job without data is accounted and
        /// goes to the pending queue on failure. A job printed to fallback with
        /// AccountJobAfterFallbackPrint is accounted. Any other job is sent by the subclass, with
        /// fallback printing and the retry prompt on failure.
        /// </summary>
        private async void ResendJobTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            Processing = true;

            try
            {
                // Held across the whole tick, including user prompts, so CheckJobExpiration's
                // LockAsync waits for it.
                using (await _jobsLock.LockAsync())
                {
                    // Server settings are refreshed on every tick unless the service runs
                    // stand-alone.
                    if (UniversalSettings.ServerSource != ServerSource.StandAlone)
                    {
                        ServerSettingsHelper.RefreshUpdateServerSettings(false);
                    }

                    QueueBaseOperationResult processJobResult = QueueBaseOperationResult.SendToServerFail;
                    // Starts as SendToFbPrinterSucceed, so the fallback half of the prompt
                    // condition below stays false whenever no fallback attempt happens.
                    FallbackPrinterOperationResult fallbackPrinterOperationResult = FallbackPrinterOperationResult.SendToFbPrinterSucceed;
                    var currentJob = JobsToSend.FirstOrDefault();

                    if (currentJob == null)
                    {
                        // Expiry or the pending thread emptied the list while this tick waited.
                    }
                    else if (!currentJob.HasJobData)
                    {
                        // CheckForAccountingJob removes the job itself on success, so only failure
                        // needs handling here.
                        if (!await CheckForAccountingJob(currentJob))
                        {
                            MoveJobToPendingJobsQueue(currentJob);
                        }
                    }
                    else if (currentJob.PrintedToFailOver && UniversalSettings.AccountJobAfterFallbackPrint)
                    {
                        // Success removes and disposes the job; failure hands it to the pending
                        // thread for retries.
                        processJobResult = await AccountFailoverPrintedJob(currentJob);
                        if (processJobResult == QueueBaseOperationResult.Succeed)
                        {
                            RemoveLocalJob(currentJob);
                        }
                        else
                        {
                            MoveJobToPendingJobsQueue(currentJob);
                        }
                    }
                    else
                    {
                        processJobResult = await OnSendTimerElapsed(currentJob);

                        // Fallback is tried only when the send failed, a fallback printer is
                        // configured and the job has not already gone to one.
                        if (processJobResult != QueueBaseOperationResult.Succeed && _fallbackPrinter != null && !currentJob.PrintedToFailOver)
                        {
                            if (UniversalSettings.JobParserEnabled)
                            {
                                // Parses the job only when parsing is enabled and no jobInfo is
                                // present yet, before the fallback permission check.
                                if (currentJob.ServerJobData?.jobInfo == null)
                                {
                                    currentJob.UpdateFennoNoJobInfo(await CreateFennoNoJob(currentJob, UniversalSettings.JobParserEnabled));
                                }
                            }

                            fallbackPrinterOperationResult = SendJobToFailOverPrinter(currentJob);

                            if (fallbackPrinterOperationResult == FallbackPrinterOperationResult.SendToFbPrinterSucceed)
                            {
                                // Saved after SendJobToFailOverPrinter set FallbackPrinter on it,
                                // before the job leaves the list.
                                currentJob.Save();
                                //it's necessary wait until user accounting the job
                                if (UniversalSettings.AccountJobAfterFallbackPrint)
                                {
                                    // The pending thread accounts the fallback print; without
                                    // AccountJobAfterFallbackPrint the local job is removed at
                                    // once.
                                    MoveJobToPendingJobsQueue(currentJob);                            
                                }
                                else
                                {
                                    RemoveLocalJob(currentJob);
                                }
                            }
                        }

                        // && binds tighter than ||. If the send failed and there is no fallback
                        // printer, the prompt uses the server-not-available text. If a fallback
                        // printer exists and the attempt returned anything but
                        // SendToFbPrinterSucceed, the prompt uses the failure text. If the send
                        // failed but the job was already printed to fallback, there is no attempt
                        // and no prompt.
                        if (processJobResult != QueueBaseOperationResult.Succeed && _fallbackPrinter == null || _fallbackPrinter != null && fallbackPrinterOperationResult != FallbackPrinterOperationResult.SendToFbPrinterSucceed)
                        {
                            KeepOrDiscardJob(currentJob, fallbackPrinterOperationResult);
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // An async void handler must not let an exception escape, or the process ends.
                Log.Error("Error while processing the job list", x);
            }

            // Also reached after the catch, so an error never leaves the timer stopped.
            Processing = false;
        }

        private void JobsCollectionOnChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CheckJobList();
        }

        /// <summary>
        /// Accounts a job that has no job data. It finds or creates the server printer named
        /// localPrinterName@host, then posts the accounting record. It returns true and removes the
        /// job only on success; a job with data always returns false.
        /// </summary>
        protected async Task<bool> CheckForAccountingJob(SpsJob job)
        {
            if (!job.HasJobData)
            {
                bool success = false;

                const int unknownError = 0;
                const int badRequestError = 1;
                int currentError = unknownError;
                try
                {
                    Log.Debug($"Accounting job {job.LocalJobId} to {Constants.Branding}");
                    // For example, local printer "P1" on host "PC" gives "P1@PC", and only a
                    // server printer with exactly that name matches.
                    var printerName = job.ServerJobData.localPrinterName + "@" + Constants.Hostname;                    
                    FennoNoPrinter p = (await FennoNoApiCaller.Caller.GetLocalPrinters(printerName))?.FirstOrDefault(x=> x.Name == printerName);
                    if (p == null)
                    {
                        p = await FennoNoApiCaller.Caller.CreatePrinter(new FennoNoPrinter()
                        {
                            Name = printerName,
                            Type = FennoNoPrinter.States.Local.ToString().ToLowerInvariant()
                        });
                    }
                    job.ServerJobData.printerId = p.Id;
                    Log.Debug("Sending LPM " + job.LocalJobId + " job accouting request to the server " + JsonConvert.SerializeObject(job.ServerJobData));
                    await FennoNoApiCaller.Caller.CreateAccountingJob(job.ServerJobData);
                    success = true;
                }
                catch (FennoNoApiMethodException x) when (x.ErrorCode == HttpStatusCode.BadRequest)
                {
                    // A BadRequest is retried once below with the owner set to *unauthenticated;
                    // any other failure leaves success false.
                    currentError = badRequestError;
                }
                catch (FennoNoApiMethodException x)
                {
                    Log.Error("Failed to account job to " + Constants.Branding + ": " + x.Message);
                }
                catch (Exception x)
                {
                    Log.Error("Failed to account job to " + Constants.Branding + ": ", x);
                }

                switch (currentError)
                {
                    case badRequestError:
                        try
                        {
                            job.ServerJobData.owner = "*unauthenticated";
                            await FennoNoApiCaller.Caller.CreateAccountingJob(job.ServerJobData);
                            success = true;
                            Log.Info("Local job was accounted to user *unauthenticated");
                        }
                        catch (Exception)
                        {
                            Log.Error("Failed to account job to " + Constants.Branding + " for user *unauthenticated");
                        }
                        break;
                }

                if (success)
                {
                    // RemoveJob calls DeleteJobInServer with isExpiration false, which never
                    // deletes on the server, so only the local job goes.
                    RemoveJob(job);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accounts a fallback-printed job against the printer recorded on it, creating that
        /// printer on the server when none matches. Unlike CheckForAccountingJob it removes nothing
        /// and leaves that to callers. A job not printed to fallback returns SendToServerFail.
        /// </summary>
        protected async Task<QueueBaseOperationResult> AccountFailoverPrintedJob(SpsJob job)
        {
            if (job.PrintedToFailOver)
            {
                const int unknownError = 0;
                const int badRequestError = 1;
                int currentError = unknownError;
                try
                {
                    Log.Debug($"Accounting failover printed job {job.LocalJobId} to {Constants.Branding} server");
                    // A server printer matches if its MAC contains the job's MAC, or its serial
                    // number or IP address equals the job's; the first match wins.
                    var printer = (await FennoNoApiCaller.Caller.GetPrintersBySerialNumberOrMacAddress(job.FallbackPrinter.SerialNumber, job.FallbackPrinter.Mac))?.FirstOrDefault(p =>
                        p.Mac.Contains(job.FallbackPrinter.Mac) ||
                        p.SerialNumber == job.FallbackPrinter.SerialNumber ||
                        p.IpAddress == job.FallbackPrinter.IpAddress);
                    if (printer == null)
                    {
                        Log.Debug($"Failover printer {job.FallbackPrinter.Name} with SN {job.FallbackPrinter.SerialNumber} doesn't exist on {Constants.Branding} server. A printer will be created.");
                        printer = await FennoNoApiCaller.Caller.CreatePrinter(job.FallbackPrinter);
                    }

                    Log.Debug($"Failover Printer.Id on the Server: {printer.Id}");

                    job.ServerJobData.printerId = printer.Id;
                    await FennoNoApiCaller.Caller.CreateAccountingJob(job.ServerJobData);
                }
                catch (FennoNoApiMethodException x) when (x.ErrorCode == HttpStatusCode.BadRequest)
                {
                    currentError = badRequestError;
                }
                catch (FennoNoApiMethodException x)
                {
                    Log.Error("Failed to account job to " + Constants.Branding + ": " + x.Message);
                    return QueueBaseOperationResult.SendToServerFail;
                }
                catch (Exception x)
                {
                    Log.Error("Failed to account job to " + Constants.Branding + ": ", x);
                    return QueueBaseOperationResult.SendToServerFail;
                }

                switch (currentError)
                {
                    case badRequestError:
                        try
                        {
                            job.ServerJobData.owner = "*unauthenticated";
                            await FennoNoApiCaller.Caller.CreateAccountingJob(job.ServerJobData);
                            Log.Info("The job printed to failover printer was accounted to user *unauthenticated");
                        }
                        catch (Exception x)
                        {
                            Log.Error("Failed to account job printed to failover printing to " + Constants.Branding + " for user *unauthenticated", x);
                            return QueueBaseOperationResult.SendToServerFail;
                        }
                        break;
                }

                return QueueBaseOperationResult.Succeed;
            }

            return QueueBaseOperationResult.SendToServerFail;
        }

        private async void JobCleanupTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped during the check and restarted after it, so a check running longer than an
            // hour cannot overlap the next one. CheckJobExpiration catches errors raised inside
            // its lock, so the restart is reached.
            _jobCleanupTimer.Stop();
            Log.Debug("Checking expired jobs");
            await CheckJobExpiration();
            _jobCleanupTimer.Start();
        }

        public override byte[] ParseCommand(DaemonCommand cmd)
        {
            if (cmd.CommandCode == DaemonCommand.CommandCodes.ReceivePrintJob)
            {
                // The job id is the backing data file name without its extension, so "job42.tmp"
                // gives "job42". Every command, stored or not, then goes on to the base queue.
                var newJob = new SpsJob(Path.GetFileNameWithoutExtension(cmd.SubCommands[0].BackingDataFilePath), cmd);
                StoreJob(newJob);
                Log.Debug("Stored received job " + newJob.LocalJobId);
            }

            return base.ParseCommand(cmd);
        }

        /// <summary>
        /// While the service runs, room is made for the new job first, with the folder limit raised
        /// by the job's size during the check. Adding to Jobs fires CollectionChanged, which starts
        /// the resend timer.
        /// </summary>
        private void StoreJob(SpsJob job)
        {
            if (_service.Running)
            {
                CheckJobFolderSize(job.GetJobSize());
            }

            Log.Debug("Adding job to processing list");
            lock (_jobsLock)
            {
                Jobs.Add(job);
            }
        }

        /// <summary>
        /// Deletes the server copy only when an expiry-driven removal hits a job that has server
        /// data, was sent to the server and sits in a non-private queue. BadRequest or NotFound
        /// counts as done. Other failures are swallowed unless isExpiration, in which case they are
        /// rethrown and the local job is kept.
        /// </summary>
        private void DeleteJobInServer(SpsJob job, string serverJobId, bool isExpiration)
        {
            try
            {
                var queueName = job.GetQueue();
                // Queried for every removal that reaches here, even when no deletion follows; a
                // failure here goes through the same catch.
                var queueInfo = FennoNoApiCaller.Caller.GetQueueInfo(queueName).Result;
                if (job.ServerJobData != null && isExpiration && job.SentToFennoNo && !queueInfo.Private)
                {
                    Log.Debug("The " + serverJobId + " will be deleted in the server");
                    // Both .Result above and Task.Run(...).Wait() wrap failures in an
                    // AggregateException, which the catch unpacks.
                    Task.Run(() => FennoNoApiCaller.Caller.DeleteJobs(new[] { job.ServerJobData.id.Value })).Wait();
                }
            }
            catch (AggregateException x)
            {
                FennoNoApiMethodException inner = x.InnerException as FennoNoApiMethodException;
                if (inner != null)
                {
                    Log.Error($"Removing job [serverId={serverJobId}, localId={job.LocalJobId}] failed. ErrorCode={inner.ErrorCode}, ErrorMessage={inner.ErrorMessage}");

                    if (inner.ErrorCode == HttpStatusCode.BadRequest || inner.ErrorCode == HttpStatusCode.NotFound)
                    {
                        return;
                    }
                }
                else
                {
                    Log.Error($"Removing job [serverId={serverJobId}, localId={job.LocalJobId}] failed");
                }

                if (isExpiration)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// ObservableCollection.Remove does nothing for a missing item, so the pending thread can
        /// use this for jobs already off the list.
        /// </summary>
        private void RemoveLocalJob(SpsJob job)
        {
            lock (_jobsLock)
            {
                Jobs.Remove(job);
            }
            Log.Debug("Job " + job.LocalJobId + " removed from processing list");

            job.Dispose();
            Log.Debug("Job " + job.LocalJobId + " removed from storage");
        }

        /// <summary>
        /// Returns at once for a job not in Jobs, so removing the same job twice does nothing.
        /// Paths containing "external-" skip the server step. With isExpiration a failure is
        /// rethrown after logging, which stops the caller's loop.
        /// </summary>
        protected void RemoveJob(SpsJob job, bool isExpiration = false)
        {
            if (!Jobs.Contains(job))
            {
                return;
            }

            // The text "null" stands for a missing server id in the log lines.
            var serverJobId = job.ServerJobData != null ? job.ServerJobData.id.ToString() : "null";

            try
            {
                if (!job.JobFilePath.ToLower().Contains("external-"))
                {
                    DeleteJobInServer(job, serverJobId, isExpiration);
                }

                RemoveLocalJob(job);
            }
            catch (Exception e)
            {
                Log.Error($"Removing job [serverId={serverJobId}, localId={job.LocalJobId}] failed. Exception: " + e.Message);
                if (isExpiration)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes every non-external job already sent to the server, with isExpiration true so
        /// server copies are deleted as well. The first failing removal rethrows, ending the loop
        /// through the catch below, and jobs not yet reached stay.
        /// </summary>
        protected void CleanUpJobFolder()
        {
            // Counted before the lock and used only for the log line. With 5 jobs found and 3
            // sent, it logs "Found 5 jobs, and Deleted jobs 3".
            int foundJobs = Jobs.Count;
            int deletedJobs = 0;
            lock (_jobsLock)
            {
                try
                {
                    Log.Info("ClientSpooling disabled! Job folder cleanup started!");
                    // Iterate the Jobs List. If a Job has SentToFennoNo true, than remove it.
                    foreach (var job in Jobs.ToArray())
                    {
                        // The loop walks a snapshot because RemoveJob changes Jobs; paths starting
                        // with "external" are skipped.
                        if (!job.JobFilePath.ToLowerInvariant().StartsWith("external") && job.SentToFennoNo)
                        {
                            RemoveJob(job, true);
                            deletedJobs++;
                        }
                    }
                    if (foundJobs > 0)
                    {
                        Log.Debug($"Job folder cleanup have Found {foundJobs} job{(foundJobs == 1 ? string.Empty : "s")}, " +
                            $"and Deleted job{(deletedJobs == 1 ? string.Empty : "s")} {deletedJobs}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error during the cleanup of the Job folder.", ex);
                }
            }
        }

        /// <summary>
        /// Removes each job whose JobExpirationDate lies before the current local time, so a job
        /// expiring at 10:00 goes on the 10:05 check. It holds the AsyncLock for the whole pass and
        /// so waits for a running tick. A failed removal rethrows and ends the pass; the remaining
        /// jobs wait for the next hourly run.
        /// </summary>
        protected async Task CheckJobExpiration()
        {
            using (await _jobsLock.LockAsync())
            {
                try
                {
                    SpsJob[] expiredJobs;
                    // The monitor taken by lock is separate from the AsyncLock already held, so
                    // this does not wait on that hold.
                    lock (_jobsLock)
                    {
                        expiredJobs = Jobs.Where(x => DateTime.Now > x.JobExpirationDate).ToArray();
                    }
                    foreach (var expiredJob in expiredJobs)
                    {
                        Log.Debug("Job " + expiredJob.LocalJobId + " expired");
                        RemoveJob(expiredJob, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Check expired jobs fail!", ex);
                }
            }
        }

        /// <summary>
        /// Applies only with ClientSpool. It repeatedly removes the oldest job by creation date,
        /// telling its owner, until the folder fits within MaxJobsFolderSize plus growthSize.
        /// Example: with limit 100, growth 10 and a folder of 115, the oldest job goes, and at 108
        /// the loop stops.
        /// </summary>
        protected void CheckJobFolderSize(long growthSize = 0)
        {
            if (!UniversalSettings.ClientSpool)
            {
                return;
            }

            Log.Debug("Checking job folder size");

            SpsJob oldestJob = GetJobsOverSizeLimit(growthSize);

            try
            {
                while (oldestJob != null)
                {
                    Log.Info("Job " + oldestJob.LocalJobId + " deleted due to job folder size limit");

                    Notification userNotification = new Notification();
                    userNotification.Title = "StorageFull";
                    userNotification.Body = "StorageReleaseSpace";
                    userNotification.DestinationUser = oldestJob.GetJobUser();
                    userNotification.Bodyparam = new String[] { Path.GetFileName(oldestJob.JobName) };

                    ShowNotification(userNotification);

                    // isExpiration true allows server deletion, and a failure reaches the catch,
                    // which shows DeleteJobFail and ends the loop.
                    RemoveJob(oldestJob, true);

                    oldestJob = GetJobsOverSizeLimit(growthSize);
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error while cleanup the job folder", ex);

                Notification userNotification = new Notification();
                userNotification.Title = "DeleteJobFailTitle";
                userNotification.Body = "DeleteJobFail";
                userNotification.DestinationUser = oldestJob?.GetJobUser() ?? String.Empty;
                userNotification.Bodyparam = new String[] { Path.GetFileName(oldestJob?.JobName ?? String.Empty) };
                ShowNotification(userNotification);
            }
        }

        /// <summary>
        /// Returns null when the folder is within the limit, or when it is over the limit but Jobs
        /// is empty, which ends the caller's loop. Jobs moved to the pending queue are never
        /// candidates.
        /// </summary>
        protected SpsJob GetJobsOverSizeLimit(long growthSize)
        {
            if (FileTools.GetDirectorySize(Sps.JobStorageFolder) <= UniversalSettings.MaxJobsFolderSize + growthSize)
            {
                return null;
            }
            else
            {
                lock (_jobsLock)
                {
                    return Jobs.OrderBy(x => x.JobCreationDate).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Stops both timers and unregisters the reply channel. Resetting the handle ends the
        /// sender loop at its next check. The Join waits at most 100 ms and does not wait for a
        /// Take in progress to return.
        /// </summary>
        public virtual void Dispose()
        {
            _jobCleanupTimer.Stop();
            _resendTimer.Stop();
            listener.UnRegisterChannel(SpsToastNotificationReturn);

            // dont dispose job folder!

            if (_jobLpmFbSender != null)
            {
                _jobLpmFbSenderWaitHandle.Reset();
                _jobLpmFbSender.Join(_defaultSendInterval); // Stop the AccountLPMAndFallbackPrintedJobsAsync thread
            }
        }

        /// <summary>
        /// Asks the SJM controller whether the job may print and copies its verdict, project,
        /// account reference and user name into the job. Returns true only when printing is
        /// allowed. On false the owner is told why, and unless the reason is OfflinePrinting the
        /// job is stored for accounting as an external job; any exception counts as
        /// OfflinePrinting.
        /// </summary>
        public bool IsJobAllowedToPrint(FennoNoJob job, bool fallbackPrinting = false)
        {
            try
            {
                //if OfflineModeBehaviour is Always and SPS will printing the job to fallback printer is not necesary validate if the job is allowed to print
                if (fallbackPrinting && UniversalSettings.FbOfflineModeBehaviour == OfflineMode.Always)
                {
                    return true;
                }

                SjmResponse resp = _sjmIPCController.SendPrintRequestAndWaitForResponse(job, fallbackPrinting);
                if (resp != null)
                {
                    job.reasonForRejection = resp.Result;
                    job.projectId = resp.ProjectId;
                    job.accountReference = resp.AccountReference;
                    // A non-empty user name from SJM replaces the owner.
                    job.owner = !string.IsNullOrEmpty(resp.UserName) ? resp.UserName : job.owner;
                    Log.Debug("Job response from SJM still paused in the spooler " + JsonConvert.SerializeObject(job));
                }
                else
                {
                    // No response from SJM counts as NoInformation.
                    job.reasonForRejection = FennoNoJob.RejectReason.NoInformation;
                }

                // when reasonForRejection is DontReject validate OfflineModeBehaviour
                if (job.reasonForRejection == FennoNoJob.RejectReason.DontReject && UniversalSettings.OfflineModeBehaviour != OfflineMode.OnlyOnline)
                {
                    return true;
                }

                // Example: in mode Always with no response, the reason is NoInformation and the
                // job is offline, so the reason is forced to DontReject and the method returns
                // true. Deleted and OfflinePrinting are kept and fall through to false.
                if (resp?.IsOnline != true && UniversalSettings.OfflineModeBehaviour == OfflineMode.Always)
                {
                    Log.Error("SPS is running with always accounting the job: Job will be sent to the LPM printer");
                    if (job.reasonForRejection != FennoNoJob.RejectReason.Deleted &&
                        job.reasonForRejection != FennoNoJob.RejectReason.OfflinePrinting)
                    {
                        job.reasonForRejection = FennoNoJob.RejectReason.DontReject;
                        return true;
                    }
                }
                else
                {
                    if (resp?.IsOnline != true && UniversalSettings.OfflineModeBehaviour == OfflineMode.Restricted)
                    {
                        Log.Error("SPS is running as Restricted means can't validate all the conditions and some information is missing so, the job will be discarded");
                    }
                    else if (UniversalSettings.OfflineModeBehaviour == OfflineMode.OnlyOnline)
                    {
                        // OnlyOnline passes only an online DontReject. Offline it sets
                        // OfflinePrinting, so no external accounting follows.
                        if (resp?.IsOnline != true)
                        {
                            Log.Error("SPS in offline mode is not supported, job will be discarded");
                            job.reasonForRejection = FennoNoJob.RejectReason.OfflinePrinting;
                        }
                        else if (job.reasonForRejection == FennoNoJob.RejectReason.DontReject)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Log.Error("Error while validating job to print: " + x.Message);
                job.reasonForRejection = FennoNoJob.RejectReason.OfflinePrinting;
            }

            ShowJobErrorResult(job);
            // OfflinePrinting refusals are not accounted; every other refusal is recorded through
            // an external job.
            if (job.reasonForRejection != FennoNoJob.RejectReason.OfflinePrinting)
            {
                AccountExternalJob(job);
            }

            return false;
        }

        /// <summary>
        /// Wraps the server record in a new SpsJob named "External-" plus a GUID and stores it like
        /// a received job, so the resend tick processes it and the folder-size check applies.
        /// </summary>
        public void AccountExternalJob(FennoNoJob jobInfo)
        {
            SpsJob externalJob = new SpsJob($"External-{Guid.NewGuid()}");

            externalJob.UpdateFennoNoJobInfo(jobInfo);
            StoreJob(externalJob);
        }
    }
}
