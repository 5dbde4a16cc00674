/*
 * Wraps HttpClient to call a JSON REST API, getting an access token from api/auth/token with Basic
 * credentials and putting it on each authorized request. Every verb helper goes through
 * CallMethodWithToken or CallMethodWithoutToken, which build the request and retry on 503. They
 * pass it to CallMethod, which adds a JSON body, sends it and hands the response to ExtractResult
 * to check the status and deserialize. The token, Basic credentials and form parameters are
 * per-instance state, so SetAccessTokenDetails or the public GetAccessToken must run before
 * token-based calls. Certificate checking is fixed once per instance when the handler is built.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Net.Security;

namespace FennoNo.AllaTia.Library.ApiCaller
{
    public class FennoNoApiClient : HttpClient
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FennoNoApiClient));

        public enum AuthTypes
        {
            User,
            RenewableUser,
            Client
        }

        public AuthTypes SelectedAuthType { get; private set; }


        /// <summary>
        /// Base64 of "name:password", sent as the Basic parameter both to the token endpoint and to
        /// calls made without a token; the string constructor stores its argument here unchanged.
        /// </summary>
        private string _credentials;

        /// <summary>
        /// Form fields posted to the token endpoint; only SetAccessTokenDetails builds them, and
        /// the password is not among them.
        /// </summary>
        private Dictionary<string, string> _tokenParams;

        /// <summary>
        /// Cached token; null forces GetAccessToken to request a new one.
        /// </summary>
        private AccessToken _currentAccessToken
        {
            get;
            set;
        }

        // Auto Renew
        public bool AutoRenewAccessToken { get; set; } = true;

        public FennoNoApiClient(string serverUrl, string credentials) : base(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = GetServerCertificateCustomValidationCallback(),
            CheckCertificateRevocationList = false
        })
        {
            BaseAddress = new Uri(serverUrl);
            DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            DefaultRequestHeaders.Add("User-Agent", "LPMS");

            JsonSerializerSettings defaultSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };

            // JsonConvert.DefaultSettings is static, so this camel-case, null-skipping setup
            // applies to all Newtonsoft default serialization in the process, not just this
            // client.
            JsonConvert.DefaultSettings = () => defaultSettings;
            _credentials = credentials;
        }

        public FennoNoApiClient(string serverUrl, AuthTypes authType) : base(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = GetServerCertificateCustomValidationCallback(),
            CheckCertificateRevocationList = false
        })
        {
            BaseAddress = new Uri(serverUrl);
            SelectedAuthType = authType;

            // Only this constructor shortens the timeout; the other keeps the HttpClient default
            // of 100 seconds.
            Timeout = TimeSpan.FromSeconds(15);

            DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            DefaultRequestHeaders.Add("User-Agent", "LPMS");

            JsonSerializerSettings defaultSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore
            };

            JsonConvert.DefaultSettings = () => defaultSettings;
        }
        public FennoNoApiClient(string serverUrl, AuthTypes authType, bool autoRenew) : this(serverUrl, authType)
        {
            AutoRenewAccessToken = autoRenew;
        }

        public async Task<AccessToken> GetAccessToken(string name, string password, params string[] scopes)
        {
            SetAccessTokenDetails(name, password, scopes);
            return await GetAccessToken();
        }

        public void SetAccessTokenDetails(string name, string password, params string[] scopes)
        {
            _tokenParams = new Dictionary<string, string>();
            // Client auth uses client_credentials; User and RenewableUser both use the password
            // grant.
            _tokenParams.Add("grant_type", SelectedAuthType == AuthTypes.Client ? "client_credentials" : "password");
            _tokenParams.Add("client_id", name);
            _credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name + ":" + password));
            if (scopes.Length > 0)
            {
                // Scopes are joined with spaces, e.g. ("read", "write") becomes "read write"; with
                // no scopes the field is left out.
                _tokenParams.Add("scope", string.Join(" ", scopes));
            }
            // Dropping the cached token makes the next GetAccessToken fetch one with the new
            // details.
            _currentAccessToken = null;
        }

        protected async Task<AccessToken> GetAccessToken()
        {
            // A cached token is reused until it reports IsExpired, so most calls make no
            // round-trip to the token endpoint.
            if (_currentAccessToken != null && !_currentAccessToken.IsExpired)
            {
                return _currentAccessToken;
            }

            if (string.IsNullOrEmpty(_credentials))
            {
                throw new FennoNoApiAuthorizationException("Missing credentials");
            }



            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/auth/token");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", _credentials);
            request.Content = new FormUrlEncodedContent(_tokenParams);

            // The token request uses CallMethod directly, so it gets the timeout mapping but not
            // the 503 retry.
            _currentAccessToken = await CallMethod<AccessToken>(request);
            return _currentAccessToken;
        }


        public async Task<T> GetAsync<T>(string url)
        {
            return await CallMethodWithToken<T>(HttpMethod.Get, url, null);
        }

        public async Task<T> PostAsync<T>(string url, object data)
        {
            return await CallMethodWithToken<T>(HttpMethod.Post, url, data);
        }

        public async Task PostAsync(string url, object data)
        {
            await CallMethodWithToken<object>(HttpMethod.Post, url, data);
        }

        public Task<T> PostWithoutToken<T>(string url, object data)
        {
            return CallMethodWithoutToken<T>(HttpMethod.Post, url, data);
        }

        public async Task<T> PatchAsync<T>(string url, object data)
        {
            return await CallMethodWithToken<T>(new HttpMethod("PATCH"), url, data);
        }

        public async Task PatchAsync(string url, object data)
        {
            await CallMethodWithToken<object>(new HttpMethod("PATCH"), url, data);
        }

        public async Task<T> PutAsync<T>(string url, object data)
        {
            return await CallMethodWithToken<T>(HttpMethod.Put, url, data);
        }

        public async Task DeleteAsync(string url, object data)
        {
            await CallMethodWithToken<object>(HttpMethod.Delete, url, data);
        }

        private async Task<T> ExtractResult<T>(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync();
            // Anything outside 200–299 throws, with the body already read so the server's error
            // text travels in the exception.
            if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
            {
                throw new FennoNoApiMethodException(response.StatusCode, content);
            }

            return JsonConvert.DeserializeObject<T>(content);
        }

        private async Task<T> CallMethodWithoutToken<T>(HttpMethod method, string url, object data, int timesTried = 1)
        {
            T result = default(T);

            try
            {
                // A new HttpRequestMessage is built on each attempt because HttpClient will not
                // send the same message twice.
                var request = new HttpRequestMessage(method, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", _credentials);
                result = await CallMethod<T>(request, data);
            }
            catch (FennoNoApiMethodException ex) when (ex.ErrorCode == HttpStatusCode.ServiceUnavailable && timesTried <= 5)
            {
                // Call again
                var time = new Random().Next(1000, 5000);
                // The delay is 1000–4999 ms and integer division truncates the log value, e.g.
                // 3750 ms is logged as 3 seconds.
                log.Error($"The request to {url} will be send in {time / 1000} seconds");
                await Task.Delay(time);
                // timesTried starts at 1 and a retry is allowed while it is at most 5, so there
                // are at most six sends before the 503 exception propagates.
                result = await CallMethodWithoutToken<T>(method, url, data, ++timesTried);
            }

            return result;
        }

        private async Task<T> CallMethodWithToken<T>(HttpMethod method, string url,
            object data, int timesTried = 1)
        {
            T result = default(T);

            try
            {
                // With auto-renew off, the token must already be cached from an earlier
                // GetAccessToken call, because the header below reads _currentAccessToken
                // directly.
                if (AutoRenewAccessToken)
                {
                    // The token is refreshed inside the try, so a 503 from the token endpoint also
                    // triggers a retry of the whole call.
                    await GetAccessToken();
                }

                var request = new HttpRequestMessage(method, url);
                // The scheme comes from the token's own TokenType, so whatever type the server
                // returns is used as is.
                request.Headers.Authorization = new AuthenticationHeaderValue(_currentAccessToken.TokenType, _currentAccessToken.AccessTokenString);
                result = await CallMethod<T>(request, data);
            }
            catch (FennoNoApiMethodException ex) when (ex.ErrorCode == HttpStatusCode.ServiceUnavailable && timesTried <= 5)
            {
                // Call again
                var time = new Random().Next(1000, 5000);
                log.Error($"The request to {url} will be send in {time / 1000} seconds");
                await Task.Delay(time);
                // Each retry calls GetAccessToken again, so a token that expired during the wait
                // is renewed first.
                result = await CallMethodWithToken<T>(method, url, data, ++timesTried);
            }

            return result;
        }

        private async Task<T> CallMethod<T>(HttpRequestMessage request, object data)
        {
            if (data != null)
            {
                // A null payload means no body at all; GET calls always pass null.
                request.Content = new JsonContent(data);
            }

            return await CallMethod<T>(request);
        }

        private async Task<T> CallMethod<T>(HttpRequestMessage msg)
        {
            try
            {
                HttpResponseMessage result = await SendAsync(msg);
                return await ExtractResult<T>(result);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its Timeout as TaskCanceledException; it is turned into a
                // server exception here so callers need not catch cancellation.
                throw new FennoNoApiServerException("Connection Timeout");
            }
        }

        private static bool ValidateFennoNoCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            // The chain statuses are joined with no separator, so several errors run together in
            // one log line.
            var errors = chain.ChainStatus.Select(x => $"{x.Status} - {x.StatusInformation}");
            log.Error($"Certificate validation error - {sslPolicyErrors}{Environment.NewLine}{string.Join(string.Empty, errors)}");
            return false;
        }

        private static Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> GetServerCertificateCustomValidationCallback()
        {
            // The setting is read once for each instance, when the handler is built; changing it
            // later does not affect existing clients.
            if (UniversalSettings.Instance.ValidateCertificate)
            {
                return ValidateFennoNoCertificate;
            }
            else
            {
                return (sender, certificate, chain, errors) => true;
            }
        }

    }
}
