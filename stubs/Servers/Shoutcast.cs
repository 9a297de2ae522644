// Stand-in for a SHOUTcast v1 server, one per shoutcast=<port>:<password> setting: listeners, admin.cgi?mode=updinfo,
// stats?sid=1&json=1 and 7.html on the public port, the source login on the port above it. Also stands in for
// AzuraCast's api/nowplaying[/<code>], which lists these stations: the name the source sent, its short code (that
// name in lower case, with _ between words) and the listeners connected.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace TalkCaster;

/// <summary>One station: the source's audio goes to every listener connected to the public port.</summary>
public sealed class Shoutcast
{
    private static readonly List<Shoutcast> Stations = [];
    private readonly string _password;
    private readonly List<TcpClient> _listeners = [];
    private TcpClient? _source;
    /// <summary>The headers the last source sent: content-type, icy-name, icy-br and the rest.</summary>
    private Dictionary<string, string> _icy = [];
    private string _song = "";
    private int _peak;

    private Shoutcast(string password) => _password = password;

    public static void Start(int port, string password)
    {
        var station = new Shoutcast(password);
        Stations.Add(station);
        Listen(port, station.PublicAsync);
        Listen(port + 1, station.SourceAsync);
        Console.WriteLine($"SHOUTcast on 127.0.0.1:{port}, source on {port + 1}");
    }

    private static void Listen(int port, Func<TcpClient, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    try { await serve(client); }
                    catch (Exception ex) { Console.WriteLine($"Port {port}: {ex.Message}"); }
                    finally { client.Dispose(); }
                });
            }
        });
    }

    private string Icy(string name) => _icy.GetValueOrDefault(name, "");
    private int Unique => _listeners.Select(l => ((IPEndPoint)l.Client.RemoteEndPoint!).Address).Distinct().Count();

    /// <summary>A listener gets the stream on / or /;…; the other addresses are the server's pages.</summary>
    private async Task PublicAsync(TcpClient client)
    {
        NetworkStream n = client.GetStream();
        string[] request = (await ReadLineAsync(n)).Split(' ');
        while ((await ReadLineAsync(n)).Length > 0) { }
        var url = new Uri("http://127.0.0.1" + request.ElementAtOrDefault(1));
        var q = HttpUtility.ParseQueryString(url.Query);
        string page;
        bool listener = url.AbsolutePath == "/" || url.AbsolutePath.StartsWith("/;");
        lock (this)
        {
            if (listener)
                page = "HTTP/1.0 200 OK\r\ncontent-type:" + (Icy("content-type") is { Length: > 0 } type ? type : "audio/mpeg") + "\r\n"
                    + string.Concat(_icy.Where(h => h.Key is "icy-name" or "icy-genre" or "icy-url" or "icy-br").Select(h => $"{h.Key}:{h.Value}\r\n")) + "\r\n";
            else if (url.AbsolutePath == "/admin.cgi")
            {
                bool ok = q["pass"] == _password && q["mode"] == "updinfo";
                if (ok) _song = q["song"] ?? "";
                page = Answer(ok ? "200 OK" : "403 Forbidden", "text/html", ok ? "<html><body>Updated</body></html>" : "<html><body>Invalid password</body></html>");
            }
            else if (url.AbsolutePath == "/stats" && q["sid"] == "1")
                page = Answer("200 OK", "application/json", JsonSerializer.Serialize(new
                {
                    currentlisteners = _listeners.Count, peaklisteners = _peak, uniquelisteners = Unique,
                    streamstatus = _source is null ? 0 : 1, servertitle = Icy("icy-name"), songtitle = _song,
                }));
            // v1's order: listeners, stream up, peak, the most allowed (no limit here, so empty), unique listeners,
            // bit rate, song.
            else if (url.AbsolutePath == "/7.html")
                page = Answer("200 OK", "text/html", $"<html><body>{_listeners.Count},{(_source is null ? 0 : 1)},{_peak},,{Unique},{Icy("icy-br")},{_song}</body></html>");
            else page = Answer("404 Not Found", "text/plain", "Not found");
        }
        await n.WriteAsync(Encoding.UTF8.GetBytes(page));
        if (!listener) return;
        // A listener stays until it hangs up; the source's audio is written to it meanwhile.
        client.Client.SendTimeout = 5000;
        lock (this)
        {
            _listeners.Add(client);
            _peak = Math.Max(_peak, _listeners.Count);
        }
        try { while (await n.ReadAsync(new byte[512]) > 0) { } }
        catch (Exception) { }
        finally { lock (this) _listeners.Remove(client); }
    }

    private static string Answer(string status, string type, string body)
        => $"HTTP/1.0 {status}\r\nContent-Type: {type}; charset=utf-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}";

    /// <summary>The password line, "OK2" or a refusal, the source's "name:value" headers up to a blank line, then audio.</summary>
    private async Task SourceAsync(TcpClient client)
    {
        NetworkStream n = client.GetStream();
        bool right = await ReadLineAsync(n) == _password;
        lock (this) if (right && _source is null) _source = client;
        if (_source != client)
        {
            await n.WriteAsync(Encoding.UTF8.GetBytes(right ? "Stream in use\r\n" : "invalid password\r\n"));
            return;
        }
        try
        {
            await n.WriteAsync(Encoding.UTF8.GetBytes("OK2\r\nicy-caps:11\r\n\r\n"));
            var icy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line; (line = await ReadLineAsync(n)).Length > 0;)
                if (line.IndexOf(':') is > 0 and int colon) icy[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
            lock (this) _icy = icy;
            var audio = new byte[16384];
            for (int got; (got = await n.ReadAsync(audio)) > 0;)
            {
                TcpClient[] listeners;
                lock (this) listeners = _listeners.ToArray();
                foreach (TcpClient l in listeners)
                    try { l.Client.Send(audio, got, SocketFlags.None); }
                    catch (Exception) { lock (this) _listeners.Remove(l); l.Close(); }
            }
        }
        finally { lock (this) _source = null; }
    }

    private static async Task<string> ReadLineAsync(NetworkStream n)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (line.Count < 8192 && await n.ReadAsync(one) == 1 && one[0] != '\n') line.Add(one[0]);
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }

    /// <summary>AzuraCast: every station, or the one whose short code or number (from 1) is asked for.</summary>
    public static Task NowPlaying(HttpListenerContext c, string[] path)
    {
        var all = new JsonArray();
        for (int i = 0; i < Stations.Count; i++)
            lock (Stations[i])
            {
                string name = Stations[i].Icy("icy-name");
                all.Add(new JsonObject
                {
                    ["station"] = new JsonObject { ["id"] = i + 1, ["name"] = name, ["shortcode"] = Regex.Replace(name.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", "_").Trim('_') },
                    ["listeners"] = new JsonObject { ["total"] = Stations[i]._listeners.Count, ["unique"] = Stations[i].Unique },
                });
            }
        if (path.Length == 2) return Program.Json(c, all);
        JsonNode? one = all.FirstOrDefault(s => (string?)s!["station"]!["shortcode"] == path[2] || s!["station"]!["id"]!.ToString() == path[2]);
        return one is null ? Program.Json(c, new { code = 404, message = "Station not found." }, 404) : Program.Json(c, one);
    }
}
