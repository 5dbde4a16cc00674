/*
 * Drives the job manager library against an HttpListener on a free loopback port, which records
 * every request and answers each route through Answer. The constructor starts the listener and its
 * Serve loop, stores an API key and secret, points UniversalSettings at the port, rebuilds the API
 * caller and connects a session. That connection must succeed before any test runs. Dispose
 * disconnects, clears the jobs and closes the listener. Tests print the one paused job while a
 * handler answers the script questions, then inspect the recorded requests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Search;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Windows.Control;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FennoNo.AllaTia.Tests.SmartJobManager
{
    /// <summary>
    /// The Smart Job Manager's connection, paused jobs, printing and script questions against a
    /// loopback server that answers as the print-management server's API does.
    /// </summary>
    public class SjmApiTests : IDisposable
    {
        private readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// Each entry holds the method plus raw URL, the Authorization header and the body. A
        /// ConcurrentQueue is used because Serve writes it on another thread while the tests read
        /// it.
        /// </summary>
        private readonly ConcurrentQueue<(string Request, string Authorization, string Body)> _requests = new ConcurrentQueue<(string, string, string)>();
        /// <summary>
        /// Reply for the job script route, computed from the posted body. By default it returns no
        /// further scripts, so printing ends after the first answer.
        /// </summary>
        private Func<string, (int Status, string Json)> _scriptAnswer = body => (200, "{\"count\":0,\"scripts\":[]}");
        /// <summary>
        /// Reply for the process route. By default job 41 has one field set, tray, offering the
        /// fields a4 and a3.
        /// </summary>
        private (int, string) _processAnswer = (200, "{\"count\":1,\"scripts\":[{\"jobId\":41,\"fieldSets\":[{\"id\":\"tray\",\"fields\":[{\"name\":\"a4\",\"type\":504},{\"name\":\"a3\",\"type\":504}]}]}]}");

        public SjmApiTests()
        {
            TestEnvironment.InstallSettings();
            var port = TestEnvironment.FreePort();
            _server.Prefixes.Add($"http://127.0.0.1:{port}/");
            _server.Start();
            Task.Run(Serve);
            UniversalSettings.UpdateApiKeyAndSecret("sjm-key", "sjm-secret");
            UniversalSettings.FennoNoAddress = "127.0.0.1";
            UniversalSettings.Port = port;
            ApiCallerAccessor.RefreshCaller();
            SessionManager.Connect().Wait();
        }

        public void Dispose()
        {
            SessionManager.Disconnect();
            JobManager.ClearJobs();
            _server.Close();
        }

        /// <summary>
        /// Handles one request at a time until the listener is closed. Once that happens
        /// GetContextAsync throws, and the catch ends the loop.
        /// </summary>
        private async Task Serve()
        {
            while (_server.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _server.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var request = $"{context.Request.HttpMethod} {context.Request.RawUrl}";
                // The body is read before answering, both to record it and because the script
                // reply is computed from it.
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                _requests.Enqueue((request, context.Request.Headers["Authorization"], body));
                var (status, json) = Answer(request, context.Request.Headers["Authorization"], body);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// A token request must carry Basic credentials of key:secret in Base64. Every other route
        /// needs the bearer token that the token call returns, or it gets 401. Routes not listed
        /// get 404.
        /// </summary>
        private (int, string) Answer(string request, string authorization, string body)
        {
            if (request == "POST /api/auth/token")
            {
                return authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("sjm-key:sjm-secret"))
                    ? (200, "{\"access_token\":\"t0k3n\",\"expires_in\":3600}")
                    : (401, "{\"message\":\"unknown client\"}");
            }
            if (authorization != "Bearer t0k3n")
            {
                return (401, "{\"message\":\"no token\"}");
            }
            if (request == "GET /api/v3/server/config")
                return (200, "{\"version\":\"11.1\",\"quota\":{\"enabled\":false},\"credit\":{\"enabled\":false},\"projects\":{\"enabled\":true},\"lpm\":{\"userCreationAllowed\":false}}");
            // The user lookup returns the current user name with id 7. The paused-job query later
            // passes that id as priceForUserId.
            if (request.StartsWith("GET /api/v3/users/find?username="))
                return (200, "{\"users\":[{\"id\":7,\"username\":\"" + Environment.UserName + "\",\"lang\":\"en\"}]}");
            if (request == "GET /api/v3/queues?include=client&state=all")
                return (200, "{\"queues\":[{\"id\":3,\"client\":{\"interaction\":{\"project\":true}}}]}");
            // One paused job, 41, sits in queue 3, whose client interaction asks for a project.
            if (request.StartsWith("GET /api/v3/jobs/paused?"))
                return (200, "{\"jobs\":[{\"id\":41,\"name\":\"report.pdf\",\"queueId\":3,\"pageCount\":2,\"copies\":1,\"owner\":{\"id\":7}}]}");
            if (request == "POST /api/v3/jobs/process")
                return _processAnswer;
            if (request.StartsWith("POST /api/v3/jobs/") && request.EndsWith("/script"))
                return _scriptAnswer(body);
            if (request.StartsWith("GET /api/v3/projects?"))
                return (200, "{\"projects\":[{\"id\":5,\"name\":\"Lab 2\"}]}");
            return (404, "{\"message\":\"not found\"}");
        }

        /// <summary>
        /// Answers each question with its field of that name (none for ""), or cancels it when the
        /// name is null.
        /// </summary>
        private static EventHandler<NotificationProviderBlockObject> Answering(params string[] answers)
        {
            // Each question shown takes the next answer in the array, in order.
            var next = 0;
            return (sender, e) =>
            {
                var answer = answers[next++];
                if (answer != null)
                {
                    if (answer != "") e.Question.Fields.Single(x => x.Name == answer).Value = true;
                    e.UserAnswered = true;
                }
                // e.Value is set to true on every path. Only UserAnswered, which stays false for a
                // null answer, tells a cancel apart from an answer.
                e.Value = true;
            };
        }

        /// <summary>
        /// Loads the paused jobs, of which there must be exactly one, and prints job 41 with the
        /// owner, project 5 and account cc-1 that the process request is later checked for. The
        /// handler is removed even if printing throws, so later tests never see it. The method
        /// returns true when no paused job remains afterwards.
        /// </summary>
        private async Task<bool> PrintAnswering(params string[] answers)
        {
            await JobManager.RefreshJobs(true);
            Assert.Equal(1, JobManager.JobCount);
            EventHandler<NotificationProviderBlockObject> handler = Answering(answers);
            NotificationProvider.QuestionDisplayRequested += handler;
            try
            {
                await JobManager.Print(new FennoNo.SmartJobManager.Library.ApiModels.Job { Id = 41 }, "bob", 5, "cc-1", false);
            }
            finally
            {
                NotificationProvider.QuestionDisplayRequested -= handler;
            }
            return JobManager.JobCount == 0;
        }

        [Fact]
        public async Task PausedJobIsPrintedOnceItsScriptQuestionsAreAnswered()
        {
            // Choosing a3 leads to a second question, staple. Any other body ends the scripts.
            _scriptAnswer = body => JObject.Parse(body).ContainsKey("a3")
                ? (200, "{\"count\":1,\"scripts\":[{\"jobId\":41,\"fieldSets\":[{\"id\":\"staple\",\"fields\":[{\"name\":\"yes\",\"type\":504}]}]}]}")
                : (200, "{\"count\":0,\"scripts\":[]}");

            Assert.True(SessionManager.IsUserLoggedIn);
            // The a3 choice is posted to the job's script route, which returns the staple
            // question. Then yes is posted, the route returns no scripts, and the job leaves the
            // list.
            Assert.True(await PrintAnswering("a3", "yes"));

            var sent = _requests.ToArray();
            // The paused-job query carries the submitter, user id 7 from the lookup and this
            // host's address.
            Assert.Contains(sent, r => r.Request.StartsWith($"GET /api/v3/jobs/paused?submitter={Environment.UserName}&priceForUserId=7&addresses[]={Constants.Hostname}&"));
            var print = JObject.Parse(sent.Single(r => r.Request == "POST /api/v3/jobs/process").Body);
            Assert.Equal(new[] { 41 }, print["jobsIds"].ToObject<int[]>());
            Assert.Equal("bob", (string)print["owner"]);
            Assert.Equal(5, (int)print["projectId"]);
            Assert.Equal("cc-1", (string)print["account"]);
            var scripts = sent.Where(r => r.Request == "POST /api/v3/jobs/41/script").Select(r => JObject.Parse(r.Body)).ToArray();
            Assert.Equal(true, (bool)scripts[0]["a3"]);
            // Only the chosen field is sent; the unchosen a4 is absent from the body.
            Assert.Null(scripts[0]["a4"]);
            Assert.Equal(true, (bool)scripts[1]["yes"]);
        }

        [Fact]
        public async Task JobStaysWhenAFollowUpQuestionIsCancelledOrTheServerResetsIt()
        {
            // The staple question comes back after every answer. Cancelling it with null must
            // leave the job in the list.
            _scriptAnswer = body => (200, "{\"count\":1,\"scripts\":[{\"jobId\":41,\"fieldSets\":[{\"id\":\"staple\",\"fields\":[{\"name\":\"yes\",\"type\":504}]}]}]}");
            Assert.False(await PrintAnswering("a4", null));

            // A 205 status from the script route must also leave the job in the list.
            _scriptAnswer = body => (205, "{\"message\":\"the job changed\"}");
            Assert.False(await PrintAnswering("a4"));
        }

        [Fact]
        public async Task AQuestionAnsweredWithNothingSelectedIsNotAskedAgainForTheNextJob()
        {
            var tray = "{\"id\":\"tray\",\"fields\":[{\"name\":\"a4\",\"type\":504}]}";
            // Two jobs, 41 and 42, carry the same tray question.
            _processAnswer = (200, "{\"count\":2,\"scripts\":[{\"jobId\":41,\"fieldSets\":[" + tray + "]},{\"jobId\":42,\"fieldSets\":[" + tray + "]}]}");

            // The empty string answers without choosing a field. Its single answer must also serve
            // job 42, whose script is still posted. A second display of the question would find no
            // answer left in the array.
            Assert.True(await PrintAnswering(""));
            Assert.Contains(_requests, r => r.Request == "POST /api/v3/jobs/42/script");
        }

        [Fact]
        public async Task DownloadOfAMissingFileFails()
        {
            // The listener answers this unknown path with 404, which DownloadFile must raise as
            // HttpRequestException.
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => ApiCallerAccessor.Caller.DownloadFile("/missing.png"));
        }

        /// <summary>
        /// The apostrophe in the search text is doubled inside the quoted value. Contains is
        /// written =~ and StartsWith =^, and CodeOrName searches both fields joined with or.
        /// </summary>
        [Theory]
        [InlineData(SearchMode.Contains, SearchProperty.CodeOrName, "code=~'lab''s 2' or name=~'lab''s 2'")]
        [InlineData(SearchMode.StartsWith, SearchProperty.Name, "name=^'lab''s 2'")]
        public async Task ProjectSearchIsSentAsAQueryWithTheUsersToken(SearchMode mode, SearchProperty property, string query)
        {
            var projects = await ApiCallerAccessor.Caller.GetProjects(20, "lab's 2", mode, property);

            Assert.Equal("Lab 2", projects.Single().Name);
            var request = _requests.Last(r => r.Request.StartsWith("GET /api/v3/projects?"));
            // The recorded raw URL is unescaped before the comparison.
            Assert.Equal($"GET /api/v3/projects?limit=20&query={query}", Uri.UnescapeDataString(request.Request));
            // The token request body carries the current user name, so the project search runs
            // under a token for that user.
            Assert.Contains(_requests, r => r.Request == "POST /api/auth/token" && r.Body.Contains("username=" + Environment.UserName));
        }
    }
}
