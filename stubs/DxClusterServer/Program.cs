// A stand-in for a DX cluster node, not a real one: written from what the DxClusterApi client
// sends and expects. It takes a callsign at "login: ", keeps posted DX spots in memory, sends
// each new spot to every logged-in connection and lists the last ten on SH/DX.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 7300;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"DX cluster stand-in listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");

var users = new List<StreamWriter>();
var spots = new List<string>();

while (true)
{
    var tcp = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(tcp));
}

async Task ServeAsync(TcpClient tcp)
{
    using var connection = tcp;
    var stream = tcp.GetStream();
    var reader = new StreamReader(stream, Encoding.UTF8);
    var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
    string? call = null;
    try
    {
        await writer.WriteAsync("login: ");
        while (await reader.ReadLineAsync() is { } line)
        {
            line = line.Trim();
            if (line.Length == 0)
                continue;
            if (call == null)
            {
                call = line.ToUpperInvariant();
                Send(writer, $"Hello {call}, this is the DX cluster stand-in node.");
                lock (users) users.Add(writer);
            }
            else
            {
                Send(writer, Answer(call, line));
            }
        }
    }
    catch (IOException) { }
    finally
    {
        lock (users) users.Remove(writer);
    }
}

// Answers one command line; a DX spot goes to every logged-in connection instead.
string? Answer(string call, string line)
{
    var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    switch (words[0].ToUpperInvariant())
    {
        case "DX":
            if (words.Length < 3 || !Regex.IsMatch(words[1], @"^\d+(\.\d+)?$"))
                return "Error: use DX <freq> <call> [comment]";
            var comment = words.Length > 3 ? words[3] + " " : "";
            var spot = $"DX de {call}: {words[1]} {words[2].ToUpperInvariant()} {comment}{DateTime.UtcNow:HHmm}Z";
            lock (spots) spots.Add(spot);
            StreamWriter[] all;
            lock (users) all = users.ToArray();
            foreach (var user in all)
                Send(user, spot);
            return null;
        case "SH/DX":
            lock (spots) return string.Join("\r\n", spots.TakeLast(10).Reverse());
        default:
            return "Unknown command";
    }
}

static void Send(StreamWriter writer, string? text)
{
    if (string.IsNullOrEmpty(text))
        return;
    try
    {
        lock (writer) writer.WriteLine(text);
    }
    catch (Exception e) when (e is IOException or ObjectDisposedException) { }
}
