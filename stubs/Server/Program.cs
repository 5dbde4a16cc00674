// Stand-in for the print-management server (a server that commands other machines, so not rebuilt):
// answers the API calls of the print service over HTTPS on 127.0.0.1 with a self-signed certificate,
// keeps what it is sent in memory and prints each request, learns the service's UDP endpoint from its
// keep-alives on UDP 11112, releases a stored job to a printer on request (as the real server does
// when a user is at the printer) and receives server-spooled jobs on an LPR port.
// Usage: dotnet Server.dll [--https-port 8443] [--lpr-port 5515] [--spool spooled] [--users alice,bob]
//        [--refuse-owner mallory] [--private-queue secret] [--site 127.0.0.0/8=127.0.0.1:8443]
// Run control: POST /stand-in/release {uuid, ip, port, protocol, queue, pjl, deleteAfterPrint},
//              GET /stand-in/state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

var settings = new Dictionary<string, string>
{
    ["--https-port"] = "8443", ["--lpr-port"] = "5515", ["--spool"] = "spooled", ["--users"] = "",
    ["--refuse-owner"] = "", ["--private-queue"] = "", ["--site"] = ""
};
for (var i = 0; i + 1 < args.Length; i += 2) settings[args[i]] = args[i + 1];
List<string> ListSetting(string name) => settings[name].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

var gate = new object();
var clients = new Dictionary<string, string>();
var tokens = new HashSet<string>();
var users = ListSetting("--users").Select((name, index) => new JsonObject { ["id"] = index + 1, ["username"] = name }).ToList();
var jobs = new List<JsonObject>();
var accountingJobs = new List<JsonObject>();
var printers = new List<JsonObject>();
var jobStates = new List<JsonObject>();
var serviceEndpoints = new Dictionary<string, IPEndPoint>();
var nextId = 1;
var serializer = new JsonSerializerOptions { WriteIndented = false };

void Log(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
IResult Error(int status, string message) => Results.Json(new { message, data = (object)null }, statusCode: status);
bool Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && tokens.Contains(header.Substring(7));
(string, string) BasicCredentials(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic ")) return (null, null);
    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
    return (pair[0], pair.Length > 1 ? pair[1] : null);
}
async Task<JsonNode> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body);
JsonObject PrintersList(IEnumerable<JsonObject> found)
{
    var list = found.ToList();
    return new JsonObject { ["count"] = list.Count, ["printers"] = new JsonArray(list.Select(p => (JsonNode)p.DeepClone()).ToArray()) };
}
string Text(JsonNode node, string name) => node?[name]?.ToString() ?? string.Empty;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var certificateRequest = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var certificate = X509CertificateLoader.LoadPkcs12(certificateRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)).Export(X509ContentType.Pfx), null);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(settings["--https-port"]), o => o.UseHttps(certificate)));
var app = builder.Build();
app.Use(async (context, next) =>
{
    await next();
    Log($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

IResult RegisterClient(HttpRequest request, JsonNode body)
{
    var (softwareId, _) = BasicCredentials(request);
    if (softwareId == null) return Error(401, "Missing software credentials");
    var clientId = Guid.NewGuid().ToString("N");
    var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    lock (gate) clients[clientId] = secret;
    Log($"client registered: {clientId} for {Text(body, "clientName")} {Text(body, "softwareVersion")} (software {softwareId}), scope {Text(body, "scope")}");
    return Results.Json(new { clientId, clientSecret = secret });
}
app.MapPost("/api/v3/clients", async (HttpRequest request) => RegisterClient(request, await Body(request)));
app.MapPost("/api/v2/clients", async (HttpRequest request) => RegisterClient(request, await Body(request)));

app.MapPost("/api/auth/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var (clientId, secret) = BasicCredentials(request);
    lock (gate)
    {
        if (form["grant_type"] != "client_credentials" || clientId == null || !clients.TryGetValue(clientId, out var known) || known != secret)
        {
            // The service registers again when it reads this.
            return Error(401, "The subject of the token must be the same server that messed with SPS Api Client.");
        }
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // Tokens stay valid for the life of the process although expires_in says 3600 seconds,
        // whereas an OAuth 2.0 server refuses an access token after it expires.
        tokens.Add(token);
        return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = form["scope"].ToString() });
    }
});

app.MapGet("/api/v2/users", (HttpRequest request, string username) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    lock (gate)
    {
        var found = users.Where(u => string.Equals(Text(u, "username"), username, StringComparison.OrdinalIgnoreCase)).Select(u => (JsonNode)u.DeepClone()).ToArray();
        return Results.Json(new JsonObject { ["count"] = found.Length, ["users"] = new JsonArray(found) });
    }
});

app.MapPost("/api/v2/jobs/client", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var job = (JsonObject)await Body(request);
    if (ListSetting("--refuse-owner").Contains(Text(job, "owner"), StringComparer.OrdinalIgnoreCase))
    {
        Log($"client job refused: {job.ToJsonString(serializer)}");
        return Error(403, $"User {Text(job, "owner")} may not print");
    }
    lock (gate)
    {
        job["id"] = nextId++;
        jobs.Add(job);
    }
    Log($"client job created: {job.ToJsonString(serializer)}");
    return Results.Json(job);
});

app.MapPost("/api/v2/accounting/jobs", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var job = (JsonObject)await Body(request);
    lock (gate)
    {
        var owner = Text(job, "owner");
        if (owner != "*unauthenticated" && !users.Any(u => string.Equals(Text(u, "username"), owner, StringComparison.OrdinalIgnoreCase)))
        {
            Log($"accounting job refused, unknown user {owner}");
            return Error(400, $"Unknown user {owner}");
        }
        job["id"] = nextId++;
        accountingJobs.Add(job);
    }
    Log($"accounting job: {job.ToJsonString(serializer)}");
    return Results.Json(job);
});

app.MapGet("/api/v2/printers", (HttpRequest request) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var query = request.Query;
    lock (gate)
    {
        IEnumerable<JsonObject> found = printers;
        if (query.ContainsKey("name")) found = found.Where(p => Text(p, "name") == query["name"]);
        if (query.ContainsKey("serialNumber")) found = found.Where(p => Text(p, "serialNumber") == query["serialNumber"]);
        if (query.ContainsKey("mac")) found = found.Where(p => Text(p, "mac").Contains(query["mac"]));
        if (query.ContainsKey("status")) found = found.Where(p => query["status"] == "active" ? Text(p, "type") != "local" : Text(p, "type") == query["status"]);
        return Results.Json(PrintersList(found));
    }
});

app.MapPost("/api/v2/printers", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var printer = (JsonObject)await Body(request);
    lock (gate)
    {
        printer["id"] = nextId++;
        printers.Add(printer);
    }
    Log($"printer created: {printer.ToJsonString(serializer)}");
    return Results.Json(printer);
});

app.MapGet("/api/v2/printers/last", (HttpRequest request, int userId, int limit) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    lock (gate)
    {
        var user = Text(users.FirstOrDefault(u => (int)u["id"] == userId), "username");
        var used = accountingJobs.Where(j => string.Equals(Text(j, "owner"), user, StringComparison.OrdinalIgnoreCase))
            .Reverse().Select(j => printers.FirstOrDefault(p => Text(p, "id") == Text(j, "printerId"))).Where(p => p != null).Distinct().Take(limit);
        return Results.Json(PrintersList(used));
    }
});

app.MapDelete("/api/v2/printServices/jobs", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var ids = (await Body(request)).AsArray().Select(x => (int)x).ToList();
    lock (gate)
    {
        var removed = jobs.RemoveAll(j => ids.Contains((int)j["id"]));
        Log($"jobs {string.Join(",", ids)} deleted: {removed} found");
        return removed == 0 ? Error(404, "No such job") : Results.Ok();
    }
});

app.MapMethods("/api/v2/userSessions/{session}/jobs/{id}", new[] { "PATCH" }, async (HttpRequest request, string session, int id) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var state = (JsonObject)await Body(request);
    state["userSessionId"] = session;
    state["jobId"] = id;
    lock (gate) jobStates.Add(state);
    Log($"job state: {state.ToJsonString(serializer)}");
    return Results.Ok();
});

app.MapGet("/api/v3/server/config", (HttpRequest request) => Authorized(request) ? Results.Json(new JsonObject()) : Error(401, "Invalid token"));

app.MapGet("/api/v2/sites", (HttpRequest request, string client_ip) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var sites = ListSetting("--site").Select(s => s.Split('=', 2))
        .Where(s => IPNetwork.Parse(s[0]).Contains(IPAddress.Parse(client_ip)))
        .Select(s => (JsonNode)new JsonObject { ["address"] = s[1] }).ToArray();
    return Results.Json(new JsonObject { ["count"] = sites.Length, ["sites"] = new JsonArray(sites) });
});

app.MapGet("/api/v2/queues/{name}", (HttpRequest request, string name) =>
{
    if (!Authorized(request)) return Error(401, "Invalid token");
    var queue = name.StartsWith("name:") ? name.Substring(5) : name;
    return Results.Json(new { name = queue, @private = ListSetting("--private-queue").Contains(queue) });
});

var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 11112));
_ = Task.Run(async () =>
{
    while (true)
    {
        var received = await udp.ReceiveAsync();
        var type = BitConverter.ToInt32(received.Buffer, 0);
        var fields = Encoding.UTF8.GetString(received.Buffer, 4, received.Buffer.Length - 4).Split('\0');
        if (type == 4 && fields.Length > 1)
        {
            lock (gate) serviceEndpoints[fields[1]] = received.RemoteEndPoint;
            Log($"UDP keep-alive from {fields[1]} ({fields[0]}) at {received.RemoteEndPoint}");
        }
    }
});

app.MapPost("/stand-in/release", async (HttpRequest request) =>
{
    var release = (JsonObject)await Body(request);
    JsonObject job;
    IPEndPoint endpoint;
    lock (gate)
    {
        job = jobs.FirstOrDefault(j => Text(j, "uuid") == Text(release, "uuid"));
        endpoint = serviceEndpoints.TryGetValue(Text(job, "computer"), out var known) ? known : serviceEndpoints.Values.LastOrDefault();
    }
    if (endpoint == null) return Error(409, "No print service has sent a keep-alive yet");
    release["jobID"] = job != null ? (int)job["id"] : 0;
    release["userSessionId"] = Guid.NewGuid().ToString();
    var message = release.ToJsonString(serializer);
    var packet = BitConverter.GetBytes(5).Concat(Encoding.UTF8.GetBytes("API\0" + message + "\0")).ToArray();
    await udp.SendAsync(packet, packet.Length, endpoint);
    Log($"SendJobToPrinter to {endpoint}: {message}");
    return Results.Json(release);
});

app.MapGet("/stand-in/state", () =>
{
    lock (gate) return Results.Json(new { jobs, accountingJobs, printers, jobStates, users, endpoints = serviceEndpoints.ToDictionary(e => e.Key, e => e.Value.ToString()) });
});

var spool = Directory.CreateDirectory(settings["--spool"]).FullName;
LpdReceiver.Start(int.Parse(settings["--lpr-port"]), (queue, control, data) =>
{
    var path = Path.Combine(spool, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
    File.WriteAllText(path + ".cf", control ?? string.Empty);
    File.WriteAllBytes(path + ".df", data ?? new byte[0]);
    Log($"LPR job for queue {queue}: {data?.Length ?? 0} bytes, control file {control?.Replace("\n", " | ")}, kept as {path}.*");
});

Log($"Server stand-in: https://127.0.0.1:{settings["--https-port"]}, UDP 127.0.0.1:11112, LPR 127.0.0.1:{settings["--lpr-port"]}");
app.Run();
