// Part of the stand-ins (server and printer): a plain RFC 1179 receiver for "receive a printer job".
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Any subcommand other than 02 is kept as the data file, a later one replacing an earlier one, and
/// the loop stops once both files are in; RFC 1179 also defines subcommand 01 to abort the job and
/// lets a job carry several data files.
/// </summary>
static class LpdReceiver
{
    /// <summary>
    /// Accepts jobs on 127.0.0.1:<paramref name="port"/> and hands each one (queue, control file,
    /// data file) to <paramref name="onJob"/>.
    /// </summary>
    public static void Start(int port, Action<string, string, byte[]> onJob)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Handle(client, onJob));
            }
        });
    }

    private static void Handle(TcpClient client, Action<string, string, byte[]> onJob)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                var command = ReadLine(stream);
                if (command == null || command[0] != '\x02')
                {
                    stream.WriteByte(1);
                    return;
                }
                stream.WriteByte(0);
                string control = null;
                byte[] data = null;
                string line;
                while ((control == null || data == null) && (line = ReadLine(stream)) != null)
                {
                    line = line.TrimStart('\0');
                    var count = int.Parse(line.Substring(1).Split(' ')[0]);
                    stream.WriteByte(0);
                    var content = new byte[count];
                    for (var read = 0; read < count;)
                    {
                        var n = stream.Read(content, read, count - read);
                        if (n == 0) throw new IOException("connection closed in a file");
                        read += n;
                    }
                    stream.ReadByte();
                    stream.WriteByte(0);
                    if (line[0] == '\x02') control = Encoding.UTF8.GetString(content); else data = content;
                }
                onJob(command.Substring(1).Trim(), control, data);
            }
            catch (Exception e)
            {
                Console.WriteLine("LPD: " + e.Message);
            }
        }
    }

    private static string ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) >= 0)
        {
            if (b == '\n') return line.ToString();
            line.Append((char)b);
        }
        return line.Length > 0 ? line.ToString() : null;
    }
}
