using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using log4net;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.External;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    /// <summary>
    /// Main class for communication with API.
    /// </summary>
    public class FennoNoApiCaller : IDisposable
    {
        #region Class fields
        /// <summary>
        /// UserLimit is not used by any method in this class; GetUsers takes its limit from the
        /// caller.
        /// </summary>
        private const int UserLimit = 1000;
        private const int UnprocessableEntityStatusCode = 422;
        private const string V2 = "v2";
        private const string V3 = "v3";

        private readonly ILog                _log;
        private readonly FennoNoApiClient       _ccHttpClientV2;
        private readonly FennoNoApiClient       _ccHttpClientV3;
        private readonly FennoNoApiClient       _tuHttpClientV2;
        private readonly FennoNoApiClient       _tuHttpClientV3;
        private readonly FennoNoApiClient       _liHttpClientV2;
        private readonly FennoNoApiClient       _liHttpClientV3;
        private readonly TokenManager        _tokenManager;
        private          bool                _disposed;
        #endregion

        #region Class constructors
        /// <summary>
        /// Base constructor.
        /// Creates http client used for client credentials requests and trusted user requests.
        /// </summary>
        public FennoNoApiCaller(string baseAddress, string apiAddress)
        {
            BaseAddress = baseAddress;
            var fullApiAddress = baseAddress + apiAddress;
            _log               = LogManager.GetLogger(typeof(FennoNoApiCaller));

            // Clients come in v2/v3 pairs, one pair per token kind. _cc clients are used after
            // refreshing ClientCredentials, _tu after TrustedUser and _li after LoginInfo. The
            // TokenManager receives all six so that each token can be refreshed on its own pair.
            _ccHttpClientV2 = new FennoNoApiClient(fullApiAddress);
            _ccHttpClientV3 = new FennoNoApiClient(fullApiAddress.Replace(V2, V3));

            _tuHttpClientV2 = new FennoNoApiClient(fullApiAddress);
            _tuHttpClientV3 = new FennoNoApiClient(fullApiAddress.Replace(V2, V3));

            _liHttpClientV2 = new FennoNoApiClient(fullApiAddress);
            _liHttpClientV3 = new FennoNoApiClient(fullApiAddress.Replace(V2, V3));

            _tokenManager = new TokenManager(_ccHttpClientV2, _ccHttpClientV3, _tuHttpClientV2, _tuHttpClientV3, _liHttpClientV2, _liHttpClientV3);
        }

        #endregion

        #region Properties

        public string BaseAddress { get; }

        #endregion

        #region Class methods

        #region Methods for db-less version

        /// <summary>
        /// Gets information about FennoNo server.
        /// </summary>
        /// <returns>Server information.</returns>
        public async Task<ServerInfoModel> GetServerInfo()
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            return await _ccHttpClientV3.GetAsync<ServerInfoModel>("server/config", false, HttpStatusCode.ServiceUnavailable);
        }

        /// <summary>
        /// Creates a new user with the specified username.
        /// </summary>
        /// <param name="username">Username.</param>
        /// <returns>Login information for the newly created user.</returns>
        public async Task<User> CreateUser(string username)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            return await _ccHttpClientV2.PostAsync<User>(
                "users",
                new UserBasicInfo
                {
                    Username = username,
                    Fullname = username
                }
            );
        }

        /// <summary>
        /// Gets all unreleased jobs from orders.
        /// </summary>
        /// <returns>All unreleased jobs from orders.</returns>
        public async Task<List<Job>> GetJobs()
        {
            // Every fragment starts with "&" because it is appended after priceForUserId in the
            // jobs query.
            var ipAddresses = string.Empty;
            // The hostname is upper-cased, which is why the suffix check below compares against
            // ".LOCAL." in capitals.
            var hostname    = Constants.Hostname.ToUpper();
        
            if (!string.IsNullOrEmpty(hostname))
            {
                // "pc01" produces "&addresses[]=PC01&addresses[]=PC01.LOCAL.". A hostname already
                // ending in ".LOCAL." is sent only once.
                ipAddresses += $"&addresses[]={hostname}";

                if (!hostname.EndsWith(".LOCAL."))
                {
                    ipAddresses += $"&addresses[]={hostname}.LOCAL.";
                }
            }
        
            if (NetworkManager.IpAddresses != null && NetworkManager.IpAddresses.Any())
            {
                ipAddresses += $"&addresses[]={string.Join("&addresses[]=", NetworkManager.IpAddresses)}";
            }

            // With neither a hostname nor an IP address, no request is sent.
            if (ipAddresses == string.Empty)
            {
                throw new Exception("Cannot find any hostname or ip address.");
            }

            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            // Jobs are filtered by the environment user as submitter and priced for the signed-in
            // session user, so a session must exist before this call.
            var response = await _ccHttpClientV3.GetAsync<JobResponse>($"jobs/paused?submitter={UniversalSettings.GetEnvironmentUser()}&priceForUserId={SessionManager.CurrentSession.UserId}{ipAddresses}");

            return response.Jobs;
        }

        /// <summary>
        /// Sends print request for jobs.
        /// </summary>
        /// <param name="jobs">List of job ids which will be submitted.</param>
        /// <param name="username">Job owner usernam to print.</param>
        /// <param name="account">Account to charge.</param>
        public async Task<PrintMultipleJobsResponse> PrintJobs(List<int> jobs, string username, int? project, string account, HttpStatusCode[] ignoreCodes = null)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);

            var model = new PrintMultipleJobsRequest
            {
                JobsIds = jobs,
                Owner = username,
                ProjectId = project,
                Account = account
            };

            // When no codes are given, the overload without ignore codes is called instead of
            // passing null through.
            return ignoreCodes == null
                ? await _ccHttpClientV3.PostAsync<PrintMultipleJobsResponse>("jobs/process", model)
                : await _ccHttpClientV3.PostAsync<PrintMultipleJobsResponse>("jobs/process", model, true, ignoreCodes);
        }

        /// <summary>
        /// Answers script questions and resumes job printing.
        /// </summary>
        /// <param name="jobId">Job indentifier.</param>
        /// <param name="answers">List of all answers.</param>
        /// <returns></returns>
        public async Task<PrintMultipleJobsResponse> AnswerQuestions(int jobId, Answers answers)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            return await _ccHttpClientV3.PostAsync<PrintMultipleJobsResponse>($"jobs/{jobId}/script", answers, true, HttpStatusCode.ResetContent);
        }

        /// <summary>
        /// Sends question for deleting jobs.
        /// </summary>
        /// <param name="jobs">List of job ids which will be deleted.</param>
        public async Task DeleteJobs(List<int> jobs)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            await _ccHttpClientV3.PostAsync<object>("jobs/delete", jobs);
        }

        /// <summary>
        /// Validates if user has entered correct user credentials.
        /// </summary>
        /// <param name="authInfo">Entered credentials.</param>
        /// <returns>Coresponding user.</returns>
        public async Task<User> ValidateUser(AuthInfo authInfo)
        {
            // An Unknown login type is rejected before any token request is made with it.
            if (authInfo.Type == LoginInfoType.Unknown)
            {
                throw new ArgumentException("Unknown login type");
            }

            // The LoginInfo token is obtained from the entered credentials, so "users/me" resolves
            // to the user who just signed in.
            await _tokenManager.RefreshTokenAsync(TokenType.LoginInfo, authInfo);
            var user = await _liHttpClientV2.GetAsync<User>("users/me?include=policies");

            if (user != null)
            {
                // Quota details are loaded only in Restricted accounting mode.
                await UpdateUserAccounts(user, UniversalSettings.GetAccountingModeFromRegistry() == AccountingMode.Restricted);
            }

            return user;
        }

        /// <summary>
        /// Retrieves information about user's accounts.
        /// </summary>
        /// <param name="user">Selected user for retrieving information.</param>
        /// <param name="accountDetails">Whether quota details are retrieved as well.</param>
        public async Task UpdateUserAccounts(User user, bool accountDetails = false)
        {
            //if both are disabled we can stop
            if (!SessionManager.CurrentServerInfo.Quota.Enabled && !SessionManager.CurrentServerInfo.Credit.Enabled)
            {
                // With both quota and credit disabled, the user gets empty lists and no request is
                // sent.
                user.Accounts  = new List<Account>();
                user.Balances  = new List<AccountBalanceInfo>();
                return;
            }

            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            var accounts = await _ccHttpClientV3.GetAsync<AccountsModel>($"users/{user.Id}/accounts", false, HttpStatusCode.ServiceUnavailable);

            // When no accounts come back, the user's existing Accounts and Balances are left as
            // they were.
            if (accounts == null)
            {
                return;
            }

            //set accounts
            user.Accounts = new List<Account>();
            // Balances are cleared here so a refresh never keeps entries from an earlier call.
            user.Balances = new List<AccountBalanceInfo>();
            user.Accounts = accounts.Accounts;

            // Credit must run before quota. UpdateUserCredit replaces Balances with a new list and
            // UpdateUserQuota appends to it, so the reverse order would drop the quota entry.
            if (SessionManager.CurrentServerInfo.Credit.Enabled)
            {
                await UpdateUserCredit(accounts, user);
            }

            if (SessionManager.CurrentServerInfo.Quota.Enabled && accountDetails)
            {
                await UpdateUserQuota(accounts, user);
            }
        }

        private async Task UpdateUserQuota(AccountsModel accounts, User user)
        {
            // The quota flag is set even when the balance request below returns nothing.
            user.HasQuotaEnabled = accounts.Quota != null && accounts.Quota.Enabled;
            var quotaAccounts = accounts.Accounts.Where(account => account.Type == "quota").ToList();

            if (quotaAccounts.Any())
            {
                // A single balance request covers all quota accounts, and they share one
                // AccountBalanceInfo entry.
                var quotaInfo = await _ccHttpClientV3.GetAsync<QuotaInfo>($"users/{user.Id}/accounts/quota/balance", false, HttpStatusCode.ServiceUnavailable);
            
                if(quotaInfo == null)
                {
                    return;
                }

                user.Balances.Add(new AccountBalanceInfo("quota", quotaAccounts, quotaInfo));
            }
        }

        private async Task UpdateUserCredit(AccountsModel accounts, User user)
        {
            // Balances are replaced again here, so only credit entries exist once this method
            // finishes.
            user.HasCreditEnabled = accounts.Credit != null && accounts.Credit.Enabled;
            user.Balances         = new List<AccountBalanceInfo>();
            var creditAccounts    = accounts.Accounts.Where(account => account.Type == "credit").ToList();

            foreach (var creditAccount in creditAccounts)
            {
                CreditInfo creditInfo;
                // An account without Limits gets its balance by opening a payment session under a
                // fresh client id. The returned CreditPaymentSession is assigned as a CreditInfo.
                if(creditAccount.Limits == null)
                {
                    creditInfo = await _ccHttpClientV3.PostAsync<CreditPaymentSession>($"accounts/{creditAccount.Reference}/sessions", new CreatePaymentSessionRequest
                    {
                        ClientId = Guid.NewGuid().ToString(),
                        Username = user.Username
                    }, false, HttpStatusCode.ServiceUnavailable);
                }
                else
                {
                    // An account with Limits uses the limit's price value as its balance,
                    // converted to double.
                    creditInfo = new CreditInfo()
                    {
                        Balance = new CreditBalance()
                        {
                            Amount = creditAccount.Limits.Price.Value
                        }
                    };
                }

                // A null result stops the loop. Accounts already handled keep their entries and
                // the remaining credit accounts get none.
                if (creditInfo == null)
                {
                    return;
                }

                user.Balances.Add(new AccountBalanceInfo("credit", new List<Account> { creditAccount }, creditInfo));
            }
        }

        public async Task<User> GetUser(string username, bool updateAccounts)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            //Updating user policies is just in v3.
            var userResult = await _ccHttpClientV3.GetAsync<UserCollection>("users/find?username=" + Uri.EscapeDataString(username) + "&include=policies", ignoreCodes: HttpStatusCode.NotFound);

            // A 404 is passed as an ignored code, and a null result yields null. When several
            // users match, the first one is returned.
            var user = userResult?.Users.FirstOrDefault();

            if (updateAccounts && user != null)
            {
                await UpdateUserAccounts(user, UniversalSettings.GetAccountingModeFromRegistry() == AccountingMode.Restricted);
            }

            return user;
        }

        /// <summary>
        /// Get price list for selected user.
        /// </summary>
        /// <param name="userId">Selected user identifier.</param>
        /// <returns>Price list for selected user when exists.</returns>
        /// <returns>Error message.</returns>
        /// <exception cref="Exception">Exception is thrown when price list cannot be retrieved.</exception>
        public async Task<UserPriceList> GetPriceList(int userId)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            try
            {
                // A 422 is logged as there being no printers on the no-terminal profile, and null
                // is returned. Other failures propagate to the caller.
                return await _ccHttpClientV3.GetAsync<UserPriceList>($"priceList?userId={userId}", false, (HttpStatusCode)UnprocessableEntityStatusCode);
            }
            catch (SmartJobManagerApiException apiEx) when (apiEx.StatusCode == (HttpStatusCode)UnprocessableEntityStatusCode)
            {
                _log.Info("There are no printers using the no terminal profile.");
                return null;
            }
        }

        /// <summary>
        /// Get all manged printer queues.
        /// </summary>
        /// <returns></returns>
        public async Task<List<Queue>> GetQueues()
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            // state=all and include=client request every queue together with its client data. A
            // null response yields null, not an empty list.
            var response = await _ccHttpClientV3.GetAsync<QueueResponse>("queues?include=client&state=all", false, HttpStatusCode.ServiceUnavailable);

            return response?.Queues;
        }

        /// <summary>
        /// Gets users which have been synchronized with FennoNo server. Only those users will be used in Offline Printing.
        /// </summary>
        /// <param name="limit">Maximum count of users.</param>
        /// <param name="searchString">String to search for.</param>
        /// <param name="searchMode">How the string should be searched.</param>
        /// <param name="searchProperty">Where the string should be searched.</param>
        /// <returns>List of users with access granted.</returns>
        public async Task<List<UserBasicInfo>> GetUsers(int limit, string searchString = null, SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.Code)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.ClientCredentials);
            // Results always start at offset 0. The search string is escaped, and searchMode and
            // searchProperty do not affect the request.
            var queryParams = $"queues/udt:sjm/users?start=0&limit={limit}";
            if (!string.IsNullOrEmpty(searchString))
            {
                queryParams += $"&query={Uri.EscapeDataString(searchString)}";
            }


            var response = await _ccHttpClientV3.GetAsync<UserCollection>(queryParams, false, HttpStatusCode.NotFound);

            // The result is never null: no users, or an ignored 404, gives an empty list.
            return response?.Users?.Length > 0
                ? new List<UserBasicInfo>(response.Users)
                : new List<UserBasicInfo>();
        }

        #endregion

        /// <summary>
        /// Retrieves a list of active projects.
        /// </summary>
        /// <param name="limit">Maximum length of returned list of projects.</param>
        /// <param name="searchString">String to search for.</param>
        /// <param name="searchMode">How the string should be searched.</param>
        /// <param name="searchProperty">Where the string should be searched.</param>
        /// <returns>List of projects.</returns>
        public async Task<List<Project>> GetProjects(int limit = 100, string searchString = null, SearchMode searchMode = SearchMode.Contains, SearchProperty searchProperty = SearchProperty.Code)
        {
            // Projects use the TrustedUser token and the _tu clients rather than client
            // credentials.
            await _tokenManager.RefreshTokenAsync(TokenType.TrustedUser);
            if (string.IsNullOrEmpty(searchString))
            {
                var projectsResponse = await _tuHttpClientV3.GetAsync<ProjectsResponse>($"projects?limit={limit}");
                return projectsResponse?.Projects;
            }

            // A non-empty search string is turned into a filter expression by BuildQuery, which
            // throws for unsupported modes or properties.
            var searchStringInQuery = BuildQuery(searchString, searchMode, searchProperty);
            var filteredProjectsResponse = await _tuHttpClientV3.GetAsync<ProjectsResponse>($"projects?limit={limit}&query={searchStringInQuery}");

            return filteredProjectsResponse?.Projects;
        }

        /// <summary>
        /// Update property of project.
        /// </summary>
        /// <param name="id">Id of project.</param>
        /// <param name="value">New value of selected property.</param>
        public async Task<Project> UpdateProject(int id, bool value)
        {
            await _tokenManager.RefreshTokenAsync(TokenType.TrustedUser);
            // The v2 PATCH body carries only the Favorite flag.
            return await _tuHttpClientV2.PatchAsync<Project>($"projects/{id}", new ProjectFavorite
            {
                Favorite = value
            });
        }

        public async Task UpdateCurrentUserAccounts(bool withAccountDetails = false)
        {
            await UpdateUserAccounts(SessionManager.CurrentSession.User, withAccountDetails);
            // The cache is updated only after the session user's accounts have been reloaded, so
            // it reflects the new values.
            CacheManager.Instance.UpdateAccountsOnly();
        }

        public async Task<Stream> DownloadFile(string source)
        {
            var httpClient = new HttpClient();
            // The address is built from BaseAddress, not the API address, and the request goes
            // through a new HttpClient rather than any of the API clients. The caller owns the
            // returned stream.
            var requestMsg = new HttpRequestMessage(HttpMethod.Get, BaseAddress + source);

            var response = await httpClient.SendAsync(requestMsg);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStreamAsync();
        }

        public void LogoutUser()
        {
            _tokenManager.InvalidateToken();
        }

        #region IDisposable

        /// <summary>
        /// Disposer method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (!disposing || _disposed)
            {
                return;
            }

            _disposed = true;

            _ccHttpClientV2?.Dispose();
            _ccHttpClientV3?.Dispose();
            _tuHttpClientV2?.Dispose();
            _tuHttpClientV3?.Dispose();
            _liHttpClientV2?.Dispose();
            _liHttpClientV3?.Dispose();
        }

        #endregion

        /// <summary>
        /// Checks whether the provided string contains the specified substring while ignoring case.
        /// </summary>
        /// <param name="str">String to check.</param>
        /// <param name="containStr">Substring to check in source string.</param>
        /// <returns>True if source string contains provided substring; otherwise false.</returns>
        private bool ContainsCaseInsensitive(string str, string containStr)
        {
            // An empty containStr returns true, because IndexOf finds an empty string at position
            // 0.
            if(str.IndexOf(containStr, StringComparison.OrdinalIgnoreCase) == -1)
            {
                return false;
            }

            return true;
        }

        private string BuildQuery(string searchString, SearchMode searchMode, SearchProperty searchProperty)
        {
            string searchModeString;

            switch (searchMode)
            {
                case SearchMode.Contains:
                    // "~" selects a contains match and "^" a starts-with match. Any other mode
                    // throws.
                    searchModeString = "~";
                    break;
                case SearchMode.StartsWith:
                    searchModeString = "^";
                    break;

                default:
                    throw new ArgumentException($"value {searchMode} is not supported", nameof(searchMode));
            }

            // Single quotes are doubled before URL-escaping so they stay inside the quoted
            // literal.
            var encodedString = Uri.EscapeDataString(searchString.Replace("'", "''"));
            switch (searchProperty)
            {
                case SearchProperty.Code:
                    // "lab 2" with Contains on CodeOrName gives "code=~'lab%202' or
                    // name=~'lab%202'".
                    return $"code={searchModeString}'{encodedString}'";
                case SearchProperty.Name:
                    return $"name={searchModeString}'{encodedString}'";
                case SearchProperty.CodeOrName:
                    return $"code={searchModeString}'{encodedString}' or name={searchModeString}'{encodedString}'";

                default:
                    throw new ArgumentException($"value {searchProperty} is not supported", nameof(searchProperty));
            }
        }

        #endregion
    }
}
