/*
 * Wraps a FennoNoApiClient with typed REST calls for users, jobs, printers, sites, queues and
 * server config, and sends each one through ExecuteCall. When a call fails with a token or
 * authorization error, ExecuteCall runs UpdateSpsCredentials, which registers a client, stores the
 * new id and secret, and then the call is retried once. A process-wide instance comes from Caller.
 * Until the static _credentialsReady flag is set by a successful registration, each read of Caller
 * builds a new instance from UniversalSettings. _serverSource is static, so the instance built
 * most recently decides the registration path and scopes for every instance.
 */
using System.Threading.Tasks;
using log4net;
using FennoNo.AllaTia.Library;
using FennoNo.AllaTia.Library.ApiModels;
using System;
using System.Net;

namespace FennoNo.AllaTia.Library.ApiCaller
{
    public class FennoNoApiCaller
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FennoNoApiCaller));

        private readonly FennoNoApiClient _httpClient;
        private static object _callerCreationLock = new object();

        public FennoNoApiClient HttpClient { get { return _httpClient; } }
        public string RealBaseAddress { get; private set; }
        public string ApiBaseAddress { get; private set; }

        private static FennoNoApiCaller _caller;
        public static bool _credentialsReady = false;
        private static ServerSource _serverSource;

        private static object _refreshingCredentialsLock = new object();

        public static FennoNoApiCaller Caller
        {
            get
            {
                lock (_callerCreationLock)
                {
                    // While _credentialsReady is false, every access replaces _caller. Code
                    // holding an older instance keeps a client whose token details were read from
                    // the settings when that instance was built.
                    if (_caller == null || !_credentialsReady)
                    {
                        log.Info($"Creating the API caller for server: {UniversalSettings.FennoNoAddress}:{UniversalSettings.Port} and ServerSource: {UniversalSettings.ServerSource}");
                        _caller = new FennoNoApiCaller($"https://{UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}", FennoNoApiClient.AuthTypes.Client, UniversalSettings.ServerSource);
                    }
                }
                return _caller;
            }
        }

        public FennoNoApiCaller(string url, FennoNoApiClient.AuthTypes authType, ServerSource serverSource = ServerSource.StandAlone)
        {
            _httpClient = new FennoNoApiClient(url, authType);
            _serverSource = serverSource;
            // The scope set follows UniversalSettings.ServerSource, not the serverSource argument.
            // For example, passing CentralServer while the settings say StandAlone still yields
            // FennoNoScopes.
            if (UniversalSettings.ServerSource == ServerSource.CentralServer)
            {
                _httpClient.SetAccessTokenDetails(UniversalSettings.ClientID, UniversalSettings.ClientPassword, Constants.CSScopes);
            }
            else
            {
                _httpClient.SetAccessTokenDetails(UniversalSettings.ClientID, UniversalSettings.ClientPassword, Constants.FennoNoScopes);
            }
        }

        public async Task<User> GetUserId(string username)
        {
            var userList = await ExecuteCall(() => _httpClient.GetAsync<FennoNoUsers>("/api/v2/users?username=" + Uri.EscapeDataString(username)));
            var userFound = new User();
            // A count of zero returns a fresh, empty User rather than null, so callers always get
            // an object.
            if (userList.Count > 0)
            {
                userFound = userList.Users[0];
            }
            return userFound;
        }

        public async Task<FennoNoJob> CreateClientJob(FennoNoJob job)
        {
            return await ExecuteCall(() => _httpClient.PostAsync<FennoNoJob>("/api/v2/jobs/client", job));
        }

        public Task<FennoNoJob> CreateAccountingJob(FennoNoJob job)
        {
            return ExecuteCall(() => _httpClient.PostAsync<FennoNoJob>("/api/v2/accounting/jobs", job));
        }

        public async Task<FennoNoPrinter[]> GetLocalPrinters(string name)
        {
            var printersList = await ExecuteCall(() => _httpClient.GetAsync<FennoNoPrinters>("/api/v2/printers?status=local&name=" + name));
            return printersList.Printers;
        }

        public async Task<FennoNoPrinter[]> GetPrintersBySerialNumberOrMacAddress(string serialNumber, string macAddress)
        {
            var printersList = new FennoNoPrinters();

            // The lookups cascade: the serial number first, then the MAC address only if the
            // serial query found nothing. For example, serial "S1" with no match and an empty MAC
            // returns that empty result, and neither status query runs.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                printersList = await ExecuteCall(() => _httpClient.GetAsync<FennoNoPrinters>("/api/v2/printers?serialNumber=" + serialNumber));
            }

            if (printersList.Count == 0 && !string.IsNullOrEmpty(macAddress))
            {
                printersList = await ExecuteCall(() => _httpClient.GetAsync<FennoNoPrinters>("/api/v2/printers?mac=" + macAddress));
            }

            // The status queries run only when both identifiers are empty; local printers are
            // fetched only if the active query returns none.
            if (printersList.Count == 0 && string.IsNullOrEmpty(macAddress) && string.IsNullOrEmpty(serialNumber))
            {
                printersList = await ExecuteCall(() => _httpClient.GetAsync<FennoNoPrinters>("/api/v2/printers?status=active"));
            }

            if (printersList.Count == 0 && string.IsNullOrEmpty(macAddress) && string.IsNullOrEmpty(serialNumber))
            {
                printersList = await ExecuteCall(() => _httpClient.GetAsync<FennoNoPrinters>("/api/v2/printers?status=local"));
            }

            return printersList.Printers;
        }

        public Task<FennoNoPrinter> CreatePrinter(FennoNoPrinter printer)
        {
            return ExecuteCall(() => _httpClient.PostAsync<FennoNoPrinter>("/api/v2/printers", printer));
        }

        public Task DeleteJobs(int[] jobsServerIdsToBeDeleted)
        {

            return ExecuteCall(() => _httpClient.DeleteAsync("/api/v2/printServices/jobs", jobsServerIdsToBeDeleted));
        }

        public Task UpdateJobState(string userSessionId, int jobId, UpdateJobState state)
        {
            return ExecuteCall(() => _httpClient.PatchAsync(string.Format("/api/v2/userSessions/{0}/jobs/{1}", userSessionId, jobId), state));
        }

        public Task<ServerInfo> GetServerInfo()
        {
            return ExecuteCall(() => _httpClient.GetAsync<ServerInfo>("/api/v3/server/config"));
        }

        public Task<Windows.AllaTia.Library.ApiModels.SitesServer> GetSites(string clientIp)
        {
            return ExecuteCall(() => _httpClient.GetAsync<Windows.AllaTia.Library.ApiModels.SitesServer>("/api/v2/sites?client_ip=" + clientIp));
        }

        public Task<FennoNoQueue> GetQueueInfo(string name)
        {
            return ExecuteCall(() => _httpClient.GetAsync<FennoNoQueue>("/api/v2/queues/name:" + name));
        }

        public Task<FennoNoPrinters> GetLastUsedPrinterForFallPrint(string userId, int numberOfPrinters)
        {
            return ExecuteCall(() => _httpClient.GetAsync<FennoNoPrinters>($"/api/v2/printers/last?userId={userId}&limit={numberOfPrinters}"));
        }

        public void UpdateSpsCredentials()
        {

            // The lock serializes registration. The early return lets threads that waited reuse
            // the first thread's result instead of registering again.
            lock (_refreshingCredentialsLock)
            {
                if (_credentialsReady) { return; }
                var clientInfo = new ClientInfoRequest()
                {
                    ClientName = "SPS",
                    SoftwareId = UniversalSettings.SoftwareId,
                    SoftwareVersion = "8.2",
                    Scope = String.Join(" ", Constants.FennoNoScopes),
                };
                // SoftwareId and SoftwareSecret are joined by a colon, UTF-8 encoded and base64'd
                // as the credential handed to the registration client.
                var base64encodedData = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(UniversalSettings.SoftwareId + ":" + UniversalSettings.SoftwareSecret));
                var apiPath = "/api/v3/";
                // The path ends with a slash, so the relative "clients" resolves to
                // .../api/v3/clients, or .../api/v2/clients for a central server.
                if (_serverSource == ServerSource.CentralServer)
                {
                    apiPath = "/api/v2/";
                }
                var registrationClient = new FennoNoApiClient($"https://{UniversalSettings.FennoNoAddress}:{UniversalSettings.Port}{apiPath}", base64encodedData);
                // .Result blocks this thread until registration completes. If it throws,
                // _credentialsReady stays false, so the next retry or Caller read tries to
                // register again.
                var response = registrationClient.PostWithoutToken<ClientInfoResponse>("clients", clientInfo).Result;

                // The id and secret go into the settings and are persisted before this client's
                // token details change, so instances that Caller builds later pick them up too.
                UniversalSettings.ClientID = response.ClientId;
                UniversalSettings.ClientPassword = response.ClientSecret;

                UniversalSettings.StoreSpsCredentials(response.ClientId, response.ClientSecret);

                _httpClient.SetAccessTokenDetails(UniversalSettings.ClientID, UniversalSettings.ClientPassword,
                    _serverSource == ServerSource.CentralServer ? Constants.CSScopes : Constants.FennoNoScopes);
                _httpClient.AutoRenewAccessToken = true;
                // The flag is set last. Only a fully completed registration stops Caller from
                // rebuilding, and only then does the early return in UpdateSpsCredentials apply.
                _credentialsReady = true;
            }
        }

        protected async Task<T> ExecuteCall<T>(Func<Task<T>> funcCall)
        {
            try
            {
                return await funcCall();
            }
            catch (FennoNoApiException e)
            {
                // && binds tighter than ||, so the 401 status is tested only together with the
                // InvalidToken type. If credentials are already marked ready, UpdateSpsCredentials
                // returns at once and the retry reuses the same credentials. Any failure in the
                // retry propagates unchanged.
                if (e.ErrorCode == HttpStatusCode.Unauthorized && e.Type == FennoNoApiException.ExceptionType.InvalidToken ||
                    e.Message.Contains("The subject of the token must be the same server that messed with SPS Api Client.") ||
                    e is FennoNoApiAuthorizationException)
                {
                    UpdateSpsCredentials();
                    return await funcCall();
                }
                throw;
            }
        }

        protected async Task ExecuteCall(Func<Task> funcCall)
        {
            try
            {
                await funcCall();
            }
            catch (FennoNoApiException e)
            {
                // This is the same retry rule as the generic overload, for calls with no result.
                // Exceptions that don't match are rethrown from the else branch.
                if (e.ErrorCode == HttpStatusCode.Unauthorized && e.Type == FennoNoApiException.ExceptionType.InvalidToken ||
                    e.Message.Contains("The subject of the token must be the same server that messed with SPS Api Client.") ||
                    e is FennoNoApiAuthorizationException)
                {
                    UpdateSpsCredentials();
                    await funcCall();
                }
                else
                {
                    throw;
                }
            }
        }

    }
}
