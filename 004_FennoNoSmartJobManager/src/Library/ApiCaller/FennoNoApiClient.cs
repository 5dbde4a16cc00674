/*
 * Wraps HttpClient to call a JSON REST service. Every public verb method funnels into CallMethod,
 * which sends the request, passes the response to ExtractResult, and turns failures into retries,
 * rethrown exceptions or a default value. ExtractResult throws SmartJobManagerApiException for
 * listed status codes and ArgumentException for other non-2xx codes, and CallMethod retries 503,
 * 502 and 504 up to five attempts. Failures that are not retried or rethrown go to
 * ExceptionHandler, which logs, may queue a translated popup through JobManager, and returns
 * default(T). The constructor sets process-wide state: the ServicePointManager certificate
 * callback and revocation flag, and JsonConvert.DefaultSettings.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using FennoNo.AllaTia.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.AllaTia.Windows.AllaTia.Library.Extensions;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.UdpCaller;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static FennoNo.SmartJobManager.Library.UdpCaller.PopupAction;

namespace FennoNo.SmartJobManager.Library.ApiCaller
{
    public class FennoNoApiClient : HttpClient
    {
        private static readonly ILog log = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType);

        private static HttpClientHandler _httpClientHandler = null;
        protected static HttpClientHandler HttpClientHandler
        {
            get 
            {
                if (_httpClientHandler == null)
                        _httpClientHandler = new HttpClientHandler();
                
                return _httpClientHandler; 
            }
            set {  _httpClientHandler = value; }
        }

        /// <summary>
        /// Both ServicePointManager and JsonConvert.DefaultSettings are static, so each new client
        /// overwrites them for every client in the process.
        /// </summary>
        public FennoNoApiClient(string baseUrl) 
        {
            {
                BaseAddress = new Uri(baseUrl);
                // Applies to each SendAsync call. When it elapses, the await fails with
                // TaskCanceledException, which CallMethod rethrows to the caller.
                Timeout = TimeSpan.FromSeconds(15);

                ServicePointManager.ServerCertificateValidationCallback = GetServerCertificateCustomValidationCallback();

                ServicePointManager.CheckCertificateRevocationList = false;

                DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                DefaultRequestHeaders.Add("User-Agent", "LPMS");

                var defaultSettings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    NullValueHandling = NullValueHandling.Ignore
                };

                defaultSettings.Converters.Add(new FieldConverter());
                // The delegate hands back the same settings instance on every call, so all
                // JsonConvert calls without explicit settings use camel case and skip nulls,
                // including the deserialization in ExtractResult.
                JsonConvert.DefaultSettings = delegate () { return defaultSettings; };
            }
        }

        /// <summary>
        /// Reads the body as a string first, so every exception thrown here carries the raw body
        /// text.
        /// </summary>
        private async Task<T> ExtractResult<T>(HttpResponseMessage response, params HttpStatusCode[] ignoreCodes)
        {
            var result = await response.Content.ReadAsStringAsync();

            // The ignore-code check runs before the range check, so a listed code throws even if
            // it is 2xx.
            if (ignoreCodes.ToList().Contains(response.StatusCode))
            {
                ErrorResponse errorResponse;
                try
                {
                    errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(result);
                }
                catch
                {
                    // A body that is not valid ErrorResponse JSON still produces the API
                    // exception, with a null ErrorResponse and the raw body as text.
                    throw new SmartJobManagerApiException(result, response.StatusCode, null);
                }

                throw new SmartJobManagerApiException(result, response.StatusCode, errorResponse);
            }
            else if ((int)response.StatusCode < 200 ||
                    ((int)response.StatusCode >= 300 && response.StatusCode != HttpStatusCode.ServiceUnavailable))
            {
                // For example, a 404 that is not listed lands here; the general catch in
                // CallMethod then turns the ArgumentException into an Error popup built from the
                // body.
                throw new ArgumentException(result);
            }

            var deserializedObject = JsonConvert.DeserializeObject<T>(result);

            return deserializedObject;
        }

        /// <summary>
        /// timesTried counts attempts starting at 1 and is raised only by the recursive retry call.
        /// </summary>
        private async Task<T> CallMethod<T>(HttpMethod method, string url, object data, bool throwExceptionOnIgnoreCodes, HttpStatusCode[] ignoreCodes, int timesTried = 1)
        {
            try
            {
                // Works on a copy, so the caller's array stays unchanged and each retry rebuilds
                // the list from the original. 502 and 504 are added unconditionally; a duplicate
                // only repeats a Contains match.
                var localIgnoreCodes = ignoreCodes.ToList();
                if (!localIgnoreCodes.Contains(HttpStatusCode.ServiceUnavailable)) localIgnoreCodes.Add(HttpStatusCode.ServiceUnavailable);
                localIgnoreCodes.Add(HttpStatusCode.BadGateway);
                localIgnoreCodes.Add(HttpStatusCode.GatewayTimeout);

                var message = new HttpRequestMessage(method, url);

                if (data != null) message.Content = new JsonContent(data);

                if (SessionManager.CurrentSession != null)
                {
                    // Sends the logged-in user's language on each request so the server can
                    // localize its replies.
                    message.Headers.TryAddWithoutValidation("Accept-Language", SessionManager.CurrentSession.User.Lang);
                }

                var response = await SendAsync(message);

                return await ExtractResult<T>(response, localIgnoreCodes.ToArray());
            }
            catch (SmartJobManagerApiException ex)
            {
                if (ex.StatusCode == HttpStatusCode.ServiceUnavailable ||
                    ex.StatusCode == HttpStatusCode.BadGateway ||
                    ex.StatusCode == HttpStatusCode.GatewayTimeout)
                {
                    // With timesTried 1 to 4 a retry is scheduled, so a request is sent at most
                    // five times. If the fifth attempt fails and the flag is false, control falls
                    // to the silent ExceptionHandler call below, which logs and returns
                    // default(T).
                    if (timesTried >= 5)
                    {
                        if (throwExceptionOnIgnoreCodes)
                        {
                            // Token requests rethrow so the caller sees the failure instead of an
                            // Info popup.
                            if (url.ToLowerInvariant().Contains("auth/token")) throw ex;

                            return ExceptionHandler<T>(ex, true, url, ActionTypes.Info);
                        }
                    }
                    else
                    {
                        // Random.Next excludes its upper bound: 503 waits 1000 to 4999 ms, while
                        // 502 and 504 wait 5000 to 14999 ms. For example, 7342 ms is logged as 7
                        // seconds.
                        var timeout = new Random().Next(1000, 5000);
            
                        if (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                        {
                                timeout = new Random().Next(5000, 15000);
                        }

                        log.Debug($"The server is busy, and the request will be send in {timeout / 1000} seconds");

                        await Task.Delay(timeout);

                        // Passes the original ignoreCodes, and the gateway codes are re-added on
                        // the next attempt.
                        return await CallMethod<T>(method, url, data, throwExceptionOnIgnoreCodes, ignoreCodes, ++timesTried);
                    }
                }
                else if (throwExceptionOnIgnoreCodes)
                {
                    throw;
                }

                return ExceptionHandler<T>(ex, false, url);
            }
            //these exceptions are recoverable - LPMS still works after that
            catch (ObjectDisposedException ex)
            {
                log.Error("Error while processing the request. The object was disposed", ex, false);
                return ExceptionHandler<T>(ex, false, url);
            }
            catch (Exception ex)
            {
                log.Error("Error while processing the request.", ex, false);
                // TaskCanceledException (including the timeout) and HttpRequestException are
                // rethrown. Anything else, such as the ArgumentException from ExtractResult, shows
                // an Error popup and returns default(T).
                var notRecoverable = !(ex is TaskCanceledException) && !(ex is HttpRequestException);
                if (!notRecoverable)
                    throw ex;

                return ExceptionHandler<T>(ex, notRecoverable, url);
            }
        }

        /// <summary>
        /// showNotification false only logs. Info shows the busy text, and Error formats the server
        /// text into the ServerResponseError template.
        /// </summary>
        private static T ExceptionHandler<T>(Exception ex, bool showNotification, string url, ActionTypes type = ActionTypes.Error)
        {
            if (showNotification)
            {
                var popupText = SessionManager.LanguageController.GetTranslation("ServerIsBusyOrUnaviable") ?? "";

                if (type == ActionTypes.Error)
                {
                    popupText = SessionManager.LanguageController.GetTranslation("ServerResponseError") ?? "";

                    try
                    {
                        // Expects the message to be JSON with a message property. For example, a
                        // body of {"message":"Quota exceeded"} fills the template's placeholder
                        // with Quota exceeded.
                        dynamic jsonObj = Newtonsoft.Json.Linq.JObject.Parse(ex.Message);
                        popupText = string.Format(popupText, jsonObj.message);
                    }
                    catch (Exception e)
                    {
                        log.Error("Error on server that could not be deserialized", e);

                        // For an HTML error page, the text between the title tags is used. If no
                        // title matches, the template is shown unformatted.
                        if (ex.Message.StartsWith("<!DOCTYPE HTML"))
                        {
                            Regex regex = new Regex("(?<=<title>)([^\"]*)(?=</title>)", RegexOptions.IgnoreCase);
                            var matches = regex.Matches(ex.Message);

                            if (matches.Count > 0) popupText = string.Format(popupText, matches[0].Value);
                        }
                        else
                        {
                            popupText = string.Format(popupText, ex.Message);
                        }
                    }
                }

                // The StopShowingErrorPopups flag suppresses only the popup; the log line below
                // runs in every case.
                if (!JobManager.StopShowingErrorPopups)
                {
                    var popup = new PopupAction
                    {
                        Type = type,
                        Text = type == ActionTypes.Error ? $"{popupText}{Environment.NewLine}{Environment.NewLine}{SessionManager.LanguageController.GetTranslation("ContactAdministrator")}" : $"{popupText}{Environment.NewLine}{Environment.NewLine}",
                    };

                    // Runs on the thread pool, so showing the popup does not block the caller or
                    // delay the return.
                    Task.Run(() => JobManager.ShowNotification(popup));
                }
            }

            log.Error($"Error on server calling endpoint '{url}'.", ex, false);

            // After any handled failure the caller receives default(T), for example null for
            // reference types.
            return default(T);
        }
        
        /// <summary>
        /// Only this method and the second PostAsync let callers rethrow on ignored codes; the
        /// others always pass false.
        /// </summary>
        public async Task<T> GetAsync<T>(string url, bool throwExceptionOnIgnoreCodes = false, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Get, url, null, throwExceptionOnIgnoreCodes, ignoreCodes);
        }

        public async Task<T> PostAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Post, url, data, false, ignoreCodes);
        }

        public async Task<T> PostAsync<T>(string url, object data, bool throwExceptionOnIgnoreCodes, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Post, url, data, throwExceptionOnIgnoreCodes, ignoreCodes);
        }

        public async Task<T> PutAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(HttpMethod.Put, url, data, false, ignoreCodes);
        }

        /// <summary>
        /// The response body is deserialized as object and then discarded.
        /// </summary>
        public async Task DeleteAsync(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            await CallMethod<object>(HttpMethod.Delete, url, data, false, ignoreCodes);
        }

        public async Task<T> PatchAsync<T>(string url, object data, params HttpStatusCode[] ignoreCodes)
        {
            return await CallMethod<T>(new HttpMethod("PATCH"), url, data, false, ignoreCodes);
        }

        /// <summary>
        /// Rejects any policy error and logs each chain status, joined with no separator.
        /// </summary>
        static bool ValidateFennoNoCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            var chainErrors = chain.ChainStatus.Select(x => $"{x.Status} - {x.StatusInformation}");
            log.Error($"Certificate validation error - {sslPolicyErrors}{Environment.NewLine}{string.Join(string.Empty, chainErrors)}");

            return false;
        }

        /// <summary>
        /// Reads the setting on each call; the constructor installs the result process-wide.
        /// </summary>
        public static RemoteCertificateValidationCallback GetServerCertificateCustomValidationCallback()
        {
            if (UniversalSettings.IsUnsecureCommunicationAllowed())
            {
                return new RemoteCertificateValidationCallback((sender, certificate, chain, errors) => true);
            }
            else
            {
                return new RemoteCertificateValidationCallback((sender, cert, chain, sslPolicyErrors) => ValidateFennoNoCertificate(sender, cert, chain, sslPolicyErrors));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposing) return;

            HttpClientHandler?.Dispose();
            HttpClientHandler = null;

            base.Dispose(disposing);
        }
    } 
}
