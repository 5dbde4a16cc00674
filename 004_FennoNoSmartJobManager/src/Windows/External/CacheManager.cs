/*
 * Holds a snapshot of the signed-in user's accounts, projects and price list, filled from
 * SessionManager and the API caller. The User object and Projects list are created once and
 * updated in place, so code holding them sees each refresh. UpdateInExternalModeAsync pulls data
 * through the API and reports success as a bool, keeping the previous data when disconnected or on
 * error. UpdateAllAsync and UpdateInNormalModeAsync copy accounts from the current session
 * instead, and UpdateAccountsOnly skips projects and price list. DecreaseAccountLimitsOffline
 * lowers the cached limits locally after a job.
 */
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.AllaTia.Windows.AllaTia.Library.Extensions;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;

namespace FennoNo.SmartJobManager.Windows.External
{
    public class CacheManager
    {
        private readonly ILog _log;

        /// <summary>
        /// Shared instance; the public constructor still allows separate caches.
        /// </summary>
        public static CacheManager Instance { get; } = new CacheManager();

        public CacheManager()
        {
            _log = LogManager.GetLogger(typeof(CacheManager));

            // User and Projects are created here and never replaced, so they are never null;
            // refresh methods mutate them.
            User = new User();
            Projects = new List<Project>();
        }





        public User User { get; }

        public List<Project> Projects { get; }

        /// <summary>
        /// False until a refresh runs, and false whenever CurrentServerInfo is missing.
        /// </summary>
        public bool AreProjectsEnabled { get; private set; }

        /// <summary>
        /// Null until the first GetPriceList call completes.
        /// </summary>
        public UserPriceList PriceList { get; private set; }






        public async Task<bool> UpdateInExternalModeAsync()
        {
            try
            {
                // Stop updates in ES Mode when SPS is not connected with APS
                if (!SessionManager.IsConnected || SessionManager.CurrentSession == null)
                {
                    _log.Warn("Disconnected from the server, data from the last update will be used.");
                    return false;
                }

                // Only identity and policies are copied from the session here; accounts are left
                // to UpdateUserAccounts below.
                User.Id = SessionManager.CurrentSession.User.Id;
                User.Policies = SessionManager.CurrentSession.User.Policies;
                User.Username = SessionManager.CurrentSession.User.Username;


                // Receives the cached User itself rather than the session user.
                await ApiCallerAccessor.Caller.UpdateUserAccounts(User, false);
                LogCreditAndQuota(User);
                _log.Debug("Accounts cache updated.");

                var projects = await ApiCallerAccessor.Caller.GetProjects(100, null, SearchMode.Contains, SearchProperty.Code); //we don't use the filtering options yet, so get up to 100 projects
                // Cleared before the null check, so a null result leaves an empty list rather than
                // the old projects.
                Projects.Clear();
                if (projects != null)
                {
                    Projects.AddRange(projects);
                }
                AreProjectsEnabled = SessionManager.CurrentServerInfo != null && SessionManager.CurrentServerInfo.Projects.Enabled;
                _log.Debug($"Cached AreProjectsEnabled set to {AreProjectsEnabled}");
                _log.Debug("Projects cache updated.");

                // Fetched last; if it throws, the user and project data written above stay while
                // PriceList keeps its old value.
                PriceList = await ApiCallerAccessor.Caller.GetPriceList(User.Id);
                _log.Debug("PriceList cache updated.");

                return true;
            }
            catch (Exception e)
            {
                // Any failure in the steps above ends here, and whatever was already written
                // stays, so the cache can mix new and old data.
                _log.Warn("Cache update error, data from the last update will be used.", e, false);
                return false;
            }
        }

        /// <summary>
        /// Takes projects from the caller instead of fetching them. CurrentSession must be set, as
        /// it is dereferenced without a check. Unlike the external path, it copies the credit and
        /// quota flags and the account list straight from the session user and does not catch
        /// exceptions.
        /// </summary>
        public async Task UpdateInNormalModeAsync(List<Project> projects)
        {
            var user = SessionManager.CurrentSession.User;

            User.Id = user.Id;
            User.Policies = user.Policies;
            User.HasCreditEnabled = user.HasCreditEnabled;
            User.HasQuotaEnabled = user.HasQuotaEnabled;
            LogCreditAndQuota(user);
            User.Accounts = user.Accounts;
            _log.Debug("Accounts cache updated.");

            Projects.Clear();
            if (projects != null)
            {
                Projects.AddRange(projects);
            }

            AreProjectsEnabled = SessionManager.CurrentServerInfo != null && SessionManager.CurrentServerInfo.Projects.Enabled;
            _log.Debug($"Cached AreProjectsEnabled set to {AreProjectsEnabled}");
            _log.Debug("Projects cache updated.");

            PriceList = await ApiCallerAccessor.Caller.GetPriceList(User.Id);
            _log.Debug("PriceList cache updated.");
        }

        /// <summary>
        /// Fetches up to 100 projects only when the server reports projects enabled, otherwise
        /// passes an empty list. CurrentServerInfo must be non-null here, since it is read without
        /// the check the other methods make.
        /// </summary>
        public async Task UpdateAllAsync()
        {
            List<Project> projects = new List<Project>();
            if (SessionManager.CurrentServerInfo.Projects.Enabled)
            {
                projects = await ApiCallerAccessor.Caller.GetProjects(100, null, SearchMode.Contains, SearchProperty.Code);
            }
            await UpdateInNormalModeAsync(projects);
        }

        /// <summary>
        /// Same account copy as UpdateInNormalModeAsync, done synchronously, leaving Projects and
        /// PriceList untouched.
        /// </summary>
        public void UpdateAccountsOnly()
        {
            var user = SessionManager.CurrentSession.User;

            User.Id = user.Id;
            User.Policies = user.Policies;
            User.HasCreditEnabled = user.HasCreditEnabled;
            User.HasQuotaEnabled = user.HasQuotaEnabled;
            LogCreditAndQuota(user);
            User.Accounts = user.Accounts;
            _log.Debug("Accounts cache updated.");
        }

        /// <summary>
        /// Charges a job against one cached account without contacting the server. Single throws
        /// unless exactly one account has the given reference, and User.Accounts must be set.
        /// </summary>
        public void DecreaseAccountLimitsOffline(Job job, string accountReference)
        {
            var account = User.Accounts.Single(x => x.Reference == accountReference);
            // Credit accounts lose only price; types other than credit, quota and costCenter are
            // left unchanged.
            if (account.Type == "credit")
            {
                if (account.Limits?.Price != null)
                {
                    // Charges the higher end of the price range: Min 3 and Max 5 charges 5.
                    var jobPrice = job.PriceRange.Max > job.PriceRange.Min ? job.PriceRange.Max : job.PriceRange.Min;
                    account.Limits.Price = account.Limits.Price - jobPrice;
                }
            }
            else if (account.Type == "quota" || account.Type == "costCenter")
            {
                // Each limit is reduced only when present, and none is clamped, so a limit can
                // fall below zero.
                if (account.Limits != null)
                {
                    if (account.Limits.Total != null)
                    {
                        // Counts every page of every copy: 10 pages and 2 copies lower it by 20.
                        account.Limits.Total = account.Limits.Total - job.PageCount * job.Copies;
                    }

                    if (account.Limits.Color != null)
                    {
                        // 4 colour pages and 2 copies lower it by 8.
                        account.Limits.Color -= job.ColorCount * job.Copies;
                    }

                    if (account.Limits.Mono != null)
                    {
                        // Mono takes the non-colour pages: 10 pages with 4 colour lowers it by 6 a copy.
                        account.Limits.Mono -= (job.PageCount - job.ColorCount) * job.Copies;
                    }

                    if (account.Limits.Price != null)
                    {
                        var jobPrice = job.PriceRange.Max > job.PriceRange.Min ? job.PriceRange.Max : job.PriceRange.Min;
                        account.Limits.Price -= jobPrice;
                    }
                }
            }
        }

        /// <summary>
        /// Logs the flags and the first CreditInfo balance found; user.Balances must be non-null,
        /// because Select is called on it directly.
        /// </summary>
        private void LogCreditAndQuota(User user)
        {
            _log.Debug($"Cached HasCreditEnabled set to {user.HasCreditEnabled}");
            var credit = user.Balances.Select(x => x.BalanceInfo).OfType<CreditInfo>().FirstOrDefault();
            if (credit != null)
            {
                _log.Debug($"Cached first credit balance is {credit.Balance?.Amount}");
            }

            _log.Debug($"Cached HasQuotaEnabled set to {user.HasQuotaEnabled}");
        }
    }
}
