/*
 * Keeps an in-memory list of print jobs that need user action, syncs it with the jobs returned by
 * the API, and runs print and delete actions on single jobs or on groups of jobs with the same
 * required actions. RefreshJobs fetches and filters the jobs, and AddJobs merges them into the
 * observable collection under jobsLock. Every change to that collection raises JobsListChanged and
 * calls RecheckJobsList. That method starts at most one background loop, which shows the login and
 * job popups through the notification provider while holding _popupLock. ProcessExternalJob also
 * takes _popupLock, so its popups never overlap that loop.
 */
using log4net;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using FennoNo.SmartJobManager.Windows.Control;
using FennoNo.SmartJobManager.Windows.External;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace FennoNo.SmartJobManager.Library.Notification {
    public static class JobManager {
        private static readonly ILog log = LogManager.GetLogger(typeof(JobManager));
        #region fields
        /// <summary>
        /// Guards the job collection in the add, print, unload and delete paths; ClearJobs and
        /// ClearPrice read or change the collection without taking it.
        /// </summary>
        private static object jobsLock = new object();
        /// <summary>
        /// Set while DeleteAll runs, so a concurrent RefreshJobs returns early and cannot merge
        /// jobs that are being deleted back into the list.
        /// </summary>
        private static bool StopRefreshingJobs = false;
        public static bool StopShowingErrorPopups { get; set; }
        /// <summary>
        /// Id of the job PrintAll is working on; UnloadJob refuses to remove this job until the id
        /// is cleared.
        /// </summary>
        private static int? CurrentJobId = null;
        private static ObservableCollection<Job> _jobsNeedingAction = null;
        /// <summary>
        /// True while a RecheckJobsList background loop is running; read and written only under
        /// _isProcessingJobsLock.
        /// </summary>
        private static bool _isProcessingJobs = false;
        private static readonly object _isProcessingJobsLock = new object();

        private static readonly object _popupLock = new object();
        private static INotificationProvider _notificationProvider;
        #endregion
        #region fields accessors
        /// <summary>
        /// Created lazily on first access, and the change handler is attached at that point, so
        /// every later insert, remove, replace or clear goes through
        /// _jobsNeedingAction_CollectionChanged.
        /// </summary>
        private static ObservableCollection<Job> jobsNeedingAction {
            get {
                if (_jobsNeedingAction == null) {
                    _jobsNeedingAction = new ObservableCollection<Job>();
                    _jobsNeedingAction.CollectionChanged += _jobsNeedingAction_CollectionChanged;
                }
                return _jobsNeedingAction;
            }
            set {
                _jobsNeedingAction = value;
                _jobsNeedingAction.CollectionChanged += _jobsNeedingAction_CollectionChanged;
            }
        }

        private static void _jobsNeedingAction_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            JobsListChanged?.Invoke(null, EventArgs.Empty);
            // Passes the change kind on: only Add and Remove let the processing loop run, so a
            // Clear (Reset) or an index replace does not start popups.
            RecheckJobsList(e.Action);
        }

        private static INotificationProvider notificationProvider {
            get {
                if (_notificationProvider == null) {
                    _notificationProvider = new NotificationProvider();
                }
                return _notificationProvider;
            }
        }
        /// <summary>
        /// Counts a snapshot array, and a null snapshot counts as 0.
        /// </summary>
        public static int JobCount => jobsNeedingAction.TryConvertToArray()?.Length ?? 0;
        /// <summary>
        /// Builds one summary job for the whole list; an empty list yields a blank Job with no
        /// translated name.
        /// </summary>
        public static Job MultipleJobsInfo {
            get {
                var aggregatedJob = new Job();
                var jobs = jobsNeedingAction.TryConvertToArray();
                if (jobs == null || jobs.Length == 0) return aggregatedJob;
                aggregatedJob.Name = SessionManager.LanguageController.GetTranslation("MultipleJobs");
                var queues = jobs.Select(x => x.QueueName).Distinct();
                aggregatedJob.QueueName = queues.Count() == 1 ? queues.First() : SessionManager.LanguageController.GetTranslation("MultipleValues");
                // Totals are weighted by copies: a job with 3 pages and 2 copies plus a job with 5
                // pages and 1 copy gives 3*2 + 5*1 = 11.
                aggregatedJob.PageCount = jobs.Sum(x => x.PageCount * x.Copies);
                aggregatedJob.ColorCount = jobs.Sum(x => x.ColorCount * x.Copies);
                var papers = jobs.Select(x => x.Paper).Distinct();
                // A single shared paper value is kept; mixed papers give -1, and mixed duplex
                // settings give null.
                aggregatedJob.Paper = papers.Count() == 1 ? papers.First() : -1;
                var duplexes = jobs.Select(x => x.Duplex).Distinct();
                aggregatedJob.Duplex = duplexes.Count() == 1 ? duplexes.First() : null;
                // Jobs without a price are skipped, and the sum is actual only when every priced
                // job is actual, which is also true when no job has a price.
                aggregatedJob.PriceRange = new Price() {
                    IsActual = jobs.Where(x => x.PriceRange != null).All(x => x.PriceRange.IsActual),
                    Min = jobs.Where(x => x.PriceRange != null).Sum(x => x.PriceRange.Min),
                    Max = jobs.Where(x => x.PriceRange != null).Sum(x => x.PriceRange.Max)
                };
                return aggregatedJob;
            }
        }

        #endregion
        #region "events"
        public static event EventHandler JobsListChanged;
        public static event EventHandler<Job> CurrentJobUpdated;
        #endregion
        #region jobs gestion
        public static void AddJob(Job job) {
            lock (jobsLock) {
                // Inserted at the front, so ProcessJob shows this job first.
                jobsNeedingAction.Insert(0, job);
            }
        }
        /// <summary>
        /// Merges a fresh server list into the collection in a fixed order: replace changed jobs,
        /// unload missing ones, copy prices, then append new ones.
        /// </summary>
        private static void AddJobs(List<Job> jobs) {
            lock (jobsLock) {
                // updates existing jobs
                jobsNeedingAction
                    .Where(x => jobs.Any(y => y.Id == x.Id && y.Etag != x.Etag)) // for external updates
                    .ToList()
                    .ForEach(item => {
                        int itemInArray = jobsNeedingAction.IndexOf(item);
                        var freshJob = jobs.FirstOrDefault(x => x.Id == item.Id);
                        // Moves the JobCompleted handlers from the old instance to the fresh one,
                        // so code waiting on the job is still notified after the swap.
                        freshJob.SetJobCompletedInvocationList(jobsNeedingAction[itemInArray].GetAndClearJobCompletedInvocationList()); // for local updates
                        jobsNeedingAction[itemInArray] = freshJob;
                        return;
                    });
                // unloads lost jobs
                jobsNeedingAction
                    .Where(x => !jobs.Any(y => y.Id == x.Id))
                    .ToList()
                    .ForEach(x => UnloadJob(x));
                // updates price for present jobs
                UpdateJobsPrice(jobs);
                // adds new jobs
                jobs.Where(x => !jobsNeedingAction.Any(y => y.Id == x.Id))
                    .ToList()
                    .ForEach(x => jobsNeedingAction.Add(x));
                // Every remaining price has its actuality checked, and the first job is announced
                // as current; an empty list instead clears the processing flag.
                if (jobsNeedingAction.Count > 0) {
                    var currentJob = jobsNeedingAction.FirstOrDefault();
                    jobsNeedingAction
                     .ToList()
                     .ForEach(x => {
                         //checks price actuality
                         x.PriceRange?.CheckActuality();
                     });
                    CurrentJobUpdated?.Invoke(null, currentJob);
                } else {
                    SetProcessingJobsFinished();
                }
            }
        }
        /// <summary>
        /// Copies each fresh price onto every listed job with the same id; matches found here are
        /// not otherwise touched.
        /// </summary>
        private static void UpdateJobsPrice(List<Job> freshJobs) {
            foreach (Job freshJob in freshJobs) {
                //PriceIsActual has to get from api as fresh as possible 
                foreach (Job jobNeedingAction in jobsNeedingAction.Where(x => x.Id == freshJob.Id)) {
                    jobNeedingAction.PriceRange = freshJob.PriceRange;
                }
            }
        }
        #region managment actions
        public static async Task RefreshJobs(bool updateCurrentUserAccounts) {
            if (StopRefreshingJobs) {
                return;
            }
            // Jobs are fetched before the accounts update, and the list then gets the
            // required-action tag and the owner filter before the merge.
            List<Job> jobs = await ApiCallerAccessor.Caller.GetJobs();
            if (updateCurrentUserAccounts && SessionManager.IsUserLoggedIn) {
                await ApiCallerAccessor.Caller.UpdateCurrentUserAccounts(UniversalSettings.GetAccountingModeFromRegistry() == AccountingMode.Restricted);
            }
            foreach (Job job in jobs) {
                // Jobs whose queue's client interaction requires a project get the Project action,
                // which also changes which jobs JobCompatible groups together.
                if (SessionManager.Queues.TryGetValue(job.QueueId, out Queue queue) && queue.Client.Interaction.Project) {
                    job.RequiredActions.Add(Job.RequiredAction.Project);
                }
            }
            // Outside MachineSession mode, when a user id is set, only jobs owned by that user or
            // by owner id 4 are kept.
            if (UniversalSettings.AuthenticationType != UniversalSettings.AuthenticationModes.MachineSession) {
                //filters jobs to TS
                if ((SessionManager.CurrentSession?.UserId ?? 0) != 0) {
                    jobs = jobs.Where(j => j.Owner.Id == 4 || j.Owner.Id == SessionManager.CurrentSession.UserId).ToList();
                }
            }
            // adds the latest jobs
            AddJobs(jobs);
        }
        public static void ShowNotification(PopupAction act) {
            notificationProvider.ShowPopup(act);
        }
        #endregion
        #region job actions
        public static async Task Print(Job job, string username, int? project, string account, bool noUserInteraction) {
            try {
                // For jobs printed with no user interaction, PrintJobs is given
                // InternalServerError and BadRequest as extra status codes.
                var printResult = await ApiCallerAccessor.Caller.PrintJobs(new List<int> { job.Id }, username, project, account, noUserInteraction ? new HttpStatusCode[] { HttpStatusCode.InternalServerError, HttpStatusCode.BadRequest } : null);
                // The job leaves the list only when question handling returns true.
                if (await QuestionManager.ManageQuestionsAsync(printResult)) {
                    lock (jobsLock) {
                        UnloadJob(job);
                    }
                }
            } catch (SmartJobManagerApiException e) {
                // ResetContent resets the local job, other API errors go to the caller, and any
                // other exception triggers the full reconnect in HandleServerError.
                if (e.StatusCode == HttpStatusCode.ResetContent) {
                    ResetJob(job);
                } else {
                    throw;
                }
            } catch (Exception e) {
                log.Error("An unexpected error while printing a job.", e);
                HandleServerError(job);
            }
            return;
        }
        public static void Delete(Job job) {
            List<int> listToDelete = new List<int>() { job.Id };
            lock (jobsLock) {
                try {
                    // Blocks on the delete while holding jobsLock, so other list updates wait
                    // until the server responds. A failure is logged and goes to
                    // HandleServerError.
                    ApiCallerAccessor.Caller.DeleteJobs(listToDelete).Wait();
                    UnloadJob(job);
                } catch (Exception e) {
                    log.Error("An unexpected error while deleting a job.", e);
                    HandleServerError(job);
                }
            }
        }
        /// <summary>
        /// Resets the job, drops the connection and stored credentials, logs the user out, and then
        /// reconnects synchronously.
        /// </summary>
        private static void HandleServerError(Job job) {
            ResetJob(job);
            SessionManager.Disconnect(true);
            UniversalSettings.ResetUserAuthInfoSettings();
            SessionManager.UserSession?.Logout();
            SessionManager.Connect(false).Wait();
        }
        private static void ResetJob(Job job) {
            // Looks the job up by id, because the caller's instance may have been replaced by
            // AddJobs; nothing happens if the id is gone.
            jobsNeedingAction.FirstOrDefault(x => x.Id == job.Id)?.Reset();
        }
        /// <summary>
        /// Removes the job and then calls JobFinish on the listed instance; the job PrintAll is
        /// printing is left in place.
        /// </summary>
        private static void UnloadJob(Job job) {
            if (CurrentJobId.HasValue && CurrentJobId == job.Id) {
                return;
            }
            var jobToRemove = jobsNeedingAction.FirstOrDefault(x => x.Id == job.Id);
            if (jobToRemove != null) {
                jobsNeedingAction.Remove(jobToRemove);
                jobToRemove.JobFinish();
            }
        }
        public static async Task PrintAll(Job job, string username, int? project, string account) {
            // Set first so that refreshes during the print cannot unload the chosen job.
            CurrentJobId = job.Id;
            var listToPrint = new List<int>();

            lock (jobsLock) {
                // Walks backwards, so the id list is in reverse of the list order.
                for (int index = jobsNeedingAction.Count; index != 0; index--) {
                    var toCompare = jobsNeedingAction[index - 1];
                    if (JobCompatible(job, toCompare)) {
                        listToPrint.Add(toCompare.Id);
                    }
                }
            }
            try {
                var printResult = await ApiCallerAccessor.Caller.PrintJobs(listToPrint, username, project, account, null);
                // The chosen job's id is taken out, so the other jobs are removed directly without
                // JobFinish, and the chosen job goes through UnloadJob and finishes.
                listToPrint.Remove(job.Id);
                if (await QuestionManager.ManageQuestionsAsync(printResult)) { // job id deleted => SmartJobManagerApiException is thrown 
                    lock (jobsLock) {
                        jobsNeedingAction
                            .Where(x => listToPrint.Contains(x.Id))
                            .ToList()
                            .ForEach(x => jobsNeedingAction.Remove(x));
                    }
                    // Cleared before UnloadJob, which would otherwise refuse to remove this job.
                    CurrentJobId = null;
                    UnloadJob(job);
                }
            } catch (SmartJobManagerApiException e) {
                // As in Print: ResetContent resets the job, other API errors go to the caller.
                if (e.StatusCode == HttpStatusCode.ResetContent) {
                    ResetJob(job);
                } else {
                    throw;
                }
            } finally {
                // Always cleared, even when an error is rethrown. Exceptions other than
                // SmartJobManagerApiException are not caught here.
                CurrentJobId = null;
            }
        }
        public static void DeleteAll() {
            try {
                StopRefreshingJobs = true;
                List<int> listToDelete = new List<int>();
                lock (jobsLock) {
                    // Ids are copied under the lock, and the server delete runs outside it.
                    listToDelete = jobsNeedingAction.Select(x => x.Id).ToList();
                }
                if (listToDelete.Count > 0) {
                    // Runs the delete on a pool thread and blocks the caller until it ends. A
                    // failure propagates after the finally block re-enables refreshing.
                    Task.Run(() => {
                        ApiCallerAccessor.Caller.DeleteJobs(listToDelete).Wait();
                    }).Wait();
                }
                lock (jobsLock) {
                    // Clear raises a Reset change, which RecheckJobsList does not treat as Add or
                    // Remove.
                    jobsNeedingAction.Clear();
                }
            }
            finally {
                StopRefreshingJobs = false;
            }
        }
        public static void DeleteAll(Job job) {
            lock (jobsLock) {
                List<int> listToDelete = new List<int>();
                // Iterating backwards keeps the unvisited indices valid while matching jobs are
                // removed.
                for (int index = jobsNeedingAction.Count; index != 0; index--) {
                    var toCompare = jobsNeedingAction[index - 1];
                    if (JobCompatible(job, toCompare)) {
                        listToDelete.Add(toCompare.Id);
                        jobsNeedingAction.Remove(toCompare);
                    }
                }
                Task.Run(() => {
                    ApiCallerAccessor.Caller.DeleteJobs(listToDelete).Wait();
                }).Wait();
                // Only the passed job gets JobFinish; the other removed jobs do not.
                job.JobFinish();
            }
        }
        /// <summary>
        /// True when both jobs have the same set of required actions: for example, {Project}
        /// matches {Project} but not an empty set.
        /// </summary>
        private static bool JobCompatible(Job original, Job toCompare) {
            return original.RequiredActions.All(toCompare.RequiredActions.Contains) &&
                original.RequiredActions.Count == toCompare.RequiredActions.Count;
        }
        public enum JobActions {
            Print,
            PrintAll,
            Delete,
            DeleteAll
        }
        #endregion
        #endregion
        #region middle part
        /// <summary>
        /// In UserList and Authentication modes the login popup is shown first when nobody is
        /// logged in. The first job is shown only when a user is logged in and the session is
        /// connected.
        /// </summary>
        public static void ProcessJob() {
            switch (UniversalSettings.AuthenticationType) {
                case UniversalSettings.AuthenticationModes.UserList:
                case UniversalSettings.AuthenticationModes.Authentication:
                    if (SessionManager.UserSession == null) {
                        notificationProvider.ShowLogin(false);
                    }
                    break;
                case UniversalSettings.AuthenticationModes.MachineSession:
                    break;
            }
            if (SessionManager.IsUserLoggedIn) {
                var job = jobsNeedingAction.FirstOrDefault();
                if (SessionManager.IsConnected && job != null) {
                    notificationProvider.ShowJob(job);
                }
            }
        }
        #endregion

        public static void ClearJobs() {
            // Removes from the front one at a time, so each removal raises a Remove change instead
            // of the single Reset that Clear would raise.
            while (jobsNeedingAction.Count > 0) {
                jobsNeedingAction.RemoveAt(0);
            }
        }
        ///<summary>Starts cointinous checking of jobs </summary>
        public static void RecheckJobsList(NotifyCollectionChangedAction collectionAction, bool forceCheck = false) {
            // The check and the set happen under one lock, so only one background loop runs at a
            // time, and later calls return at once.
            lock (_isProcessingJobsLock) {
                if (_isProcessingJobs) {
                    return;
                }
                _isProcessingJobs = true;
            }
            Task.Run(() => {
                try {
                    lock (_popupLock) {
                        // Because | binds tighter than &&, the loop runs while the list is
                        // non-empty or forceCheck is set, and the triggering change was Add or
                        // Remove.
                        while (jobsNeedingAction.Count > 0 | forceCheck && (collectionAction == NotifyCollectionChangedAction.Remove || collectionAction == NotifyCollectionChangedAction.Add)) {
                            ProcessJob();
                            // Stops once the connection or the login is lost; a later collection
                            // change starts the loop again.
                            if (!SessionManager.IsConnected || !SessionManager.IsUserLoggedIn) {
                                break;
                            }
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                            // forceCheck allows only the first pass to run on an empty list.
                            forceCheck = false;
                        }
                    }
                } catch (Exception e) {
                    log.Error("Processing jobs error.", e);
                } finally {
                    // The flag is cleared even when ProcessJob throws, so later changes can start
                    // a new loop.
                    SetProcessingJobsFinished();
                }
            });
        }
        public static void ProcessExternalJob(Job job, bool isFailoverPrinting = false) {
            try {
                // Blocks on the connectivity check before taking _popupLock.
                var connected = SessionManager.IsConnectedAsync().Result;
                lock (_popupLock) {
                    // When offline, only an error is logged, and the job popup is still shown
                    // below.
                    if (!connected) {
                        log.Error("Server offline, login screen is skipped.");
                    } else if (SessionManager.UserSession == null && (UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.Authentication || UniversalSettings.AuthenticationType == UniversalSettings.AuthenticationModes.UserList)) {
                        notificationProvider.ShowLogin(true);
                        // Login is requested in blocking mode; if it still yields no session, the
                        // job is not shown.
                        if (SessionManager.UserSession == null) {
                            log.Error("User didn't login, the external job was deleted.");
                            return;
                        } else {
                            log.Error($"User id {SessionManager.UserSession.User.Id} name {SessionManager.UserSession.User.Username} successfully logged in.");
                        }
                    } else {
                        log.Error($"User id {SessionManager.CurrentSession.User.Id} name {SessionManager.CurrentSession.User.Username} already logged in.");
                    }
                    notificationProvider.ShowJob(job, true, isFailoverPrinting);
                    if (SessionManager.UserSession != null) {
                        // A zero session timeout means the user is logged out right after the
                        // external job has been handled.
                        if (TimeSpan.Compare(SessionManager.UserSession.SessionTimeout, TimeSpan.Zero) == 0) {
                            SessionManager.UserSession.Logout();
                        }
                    }
                }
            } catch (Exception e) {
                log.Error("Processing external job error.", e);
            }
        }
        /// <summary>
        /// Called when the processing loop ends and when AddJobs leaves the list empty.
        /// </summary>
        public static void SetProcessingJobsFinished() {
            lock (_isProcessingJobsLock) {
                _isProcessingJobs = false;
            }
        }
        public static void ClearPrice() {
            // Re-checks the actuality of each existing price instead of removing it.
            foreach (var job in jobsNeedingAction) {
                job.PriceRange?.CheckActuality();
            }
        }
    }
}
