// Stand-in for a network printer on 127.0.0.1: takes jobs over RAW (port 9100), LPD (RFC 1179) and
// IPP Print-Job (RFC 8010/8011, plain HTTP) and writes each received document to a folder.
// Usage: dotnet Printer.dll [--out printed] [--raw-port 9100] [--lpd-port 1515] [--ipp-port 6310]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

var settings = new Dictionary<string, string> { ["--out"] = "printed", ["--raw-port"] = "9100", ["--lpd-port"] = "1515", ["--ipp-port"] = "6310" };
for (var i = 0; i + 1 < args.Length; i += 2) settings[args[i]] = args[i + 1];
var outFolder = Directory.CreateDirectory(settings["--out"]).FullName;
var jobId = 0;

int Save(string protocol, byte[] document)
{
    var id = System.Threading.Interlocked.Increment(ref jobId);
    var path = Path.Combine(outFolder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{id}-{protocol}.prn");
    File.WriteAllBytes(path, document);
    Console.WriteLine($"{protocol}: job {id}, {document.Length} bytes written to {path}");
    return id;
}

var raw = new TcpListener(IPAddress.Loopback, int.Parse(settings["--raw-port"]));
raw.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await raw.AcceptTcpClientAsync();
        _ = Task.Run(() =>
        {
            using (client)
            {
                var document = new MemoryStream();
                client.GetStream().CopyTo(document);
                Save("RAW", document.ToArray());
            }
        });
    }
});

LpdReceiver.Start(int.Parse(settings["--lpd-port"]), (queue, control, data) =>
{
    Console.WriteLine($"LPD: queue {queue}, control file: {control?.Replace("\n", " | ")}");
    Save("LPD", data ?? new byte[0]);
});

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{settings["--ipp-port"]}");
var app = builder.Build();
app.MapPost("/{**path}", async (HttpContext context) =>
{
    var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    var request = body.ToArray();
    var operation = (request[2] << 8) | request[3];
    var requestId = request.AsSpan(4, 4).ToArray();

    // Attributes: tag, name length, name, value length, value; up to the end-of-attributes tag.
    var position = 8;
    // Attributes are skipped without being read, so a request that lacks attributes-charset or
    // attributes-natural-language is accepted here, whereas an IPP printer rejects it as a bad
    // request.
    while (request[position] != 0x03)
    {
        if (request[position] < 0x10) { position++; continue; }
        var nameLength = (request[position + 1] << 8) | request[position + 2];
        var valueLength = (request[position + 3 + nameLength] << 8) | request[position + 4 + nameLength];
        position += 5 + nameLength + valueLength;
    }

    var response = new List<byte> { 1, 1 };
    void Attribute(byte tag, string name, byte[] value)
    {
        response.Add(tag);
        response.AddRange(new[] { (byte)(name.Length >> 8), (byte)name.Length });
        response.AddRange(Encoding.ASCII.GetBytes(name));
        response.AddRange(new[] { (byte)(value.Length >> 8), (byte)value.Length });
        response.AddRange(value);
    }
    byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };

    // Only Print-Job is served. Every other operation is answered with status 0x0501,
    // server-error-operation-not-supported, including Get-Printer-Attributes and Validate-Job,
    // which IPP requires every printer to support.
    if (operation == 0x0002)
    {
        var id = Save("IPP", request.AsSpan(position + 1).ToArray());
        response.AddRange(new byte[] { 0, 0 });
        response.AddRange(requestId);
        response.Add(0x01);
        Attribute(0x47, "attributes-charset", Encoding.ASCII.GetBytes("utf-8"));
        Attribute(0x48, "attributes-natural-language", Encoding.ASCII.GetBytes("en"));
        response.Add(0x02);
        Attribute(0x45, "job-uri", Encoding.ASCII.GetBytes($"ipp://127.0.0.1:{settings["--ipp-port"]}/jobs/{id}"));
        Attribute(0x21, "job-id", Int(id));
        // Every accepted job is reported as completed (job-state 9) at once, whereas a real IPP
        // printer reports the state the job is actually in.
        Attribute(0x23, "job-state", Int(9));
        Attribute(0x44, "job-state-reasons", Encoding.ASCII.GetBytes("job-completed-successfully"));
    }
    else
    {
        Console.WriteLine($"IPP: operation 0x{operation:X4} not supported");
        response.AddRange(new byte[] { 0x05, 0x01 });
        response.AddRange(requestId);
        response.Add(0x01);
        Attribute(0x47, "attributes-charset", Encoding.ASCII.GetBytes("utf-8"));
        Attribute(0x48, "attributes-natural-language", Encoding.ASCII.GetBytes("en"));
    }
    response.Add(0x03);
    return Results.Bytes(response.ToArray(), "application/ipp");
});
Console.WriteLine($"Printer stand-in: RAW 127.0.0.1:{settings["--raw-port"]}, LPD :{settings["--lpd-port"]}, IPP http://127.0.0.1:{settings["--ipp-port"]}/ipp, documents in {outFolder}");
app.Run();
