// Stand-in for the web and streaming servers TalkCaster talks to, on 127.0.0.1 only (see README.md).
//
//   dotnet run --project stubs/Servers -- <port> <dataFolder> [shoutcast=<port>:<password>]... [opendrive=<user>:<password>]
//
// HTTP on <port> (set TALKCASTER_WEB=http://127.0.0.1:<port>):
//   /<host>/<path>?<query>   the fixed addresses, under their host name: musicbrainz.org, rss.applemarketingtools.com,
//                            itunes.apple.com, dev.opendrive.com and nordatia.net
//   /<any path>/api.php, /<any path>/?s=<station>   the online request server (its address is a setting)
//   /api/nowplaying[/<code>] AzuraCast, listing the SHOUTcast stations below
// Each shoutcast=<port>:<password> is one SHOUTcast v1 station: listeners (at / or /;), admin.cgi, stats and 7.html on
// <port>, the source login on <port>+1. Icecast, SMTP and FFmpeg are Debian's own (icecast.xml, smtp.sh).
// The data folder, read again on every request:
//   musicbrainz.json           [{"title", "artist", "length" (ms), "date", "disambiguation", "tags": {"rock": 3},
//                                "releases": [{"title", "date", "status", "type", "secondary": ["Live"], "track"}]}]
//   charts/apple.txt           the Apple Music chart; charts/itunes.txt the iTunes one, charts/itunes-<genre id>.txt
//                              one genre: a line per song, number 1 first, "artist<Tab>title"
//   opendrive/                 the OpenDrive account's drive (folder id 0)
//   opendrive-shared/<person>/<folder>/   folders that person shares with the account
//   update/TalkCaster-Setup-<version>.exe the installer the update feed offers (the highest version)
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TalkCaster;

/// <summary>Starts the servers and sends each web request to its part.</summary>
public static class Program
{
    public static string Data { get; private set; } = "";

    public static void Main(string[] args)
    {
        Data = Path.GetFullPath(args[1]);
        foreach (string setting in args.Skip(2))
        {
            string[] p = setting.Split('=', 2)[1].Split(':', 2);
            if (setting.StartsWith("shoutcast=")) Shoutcast.Start(int.Parse(p[0]), p[1]);
            else if (setting.StartsWith("opendrive=")) OpenDrive.Account = (p[0], p[1]);
            else throw new ArgumentException("Unknown setting: " + setting);
        }
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        http.Start();
        Console.WriteLine($"Serving {Data} on http://127.0.0.1:{args[0]}/");
        while (true)
        {
            HttpListenerContext c = http.GetContext();
            _ = Task.Run(() => Handle(c));
        }
    }

    private static async Task Handle(HttpListenerContext c)
    {
        string[] path = c.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        NameValueCollection q = c.Request.QueryString;
        Console.WriteLine($"{c.Request.HttpMethod} {c.Request.Url.PathAndQuery}");
        try
        {
            switch (path.FirstOrDefault())
            {
                case "musicbrainz.org": await Json(c, MusicBrainz.Search(q)); break;
                case "rss.applemarketingtools.com" or "itunes.apple.com": await Charts.Feed(c, path); break;
                case "dev.opendrive.com": await OpenDrive.Handle(c, path[3..]); break;
                case "nordatia.net": await Updates.Handle(c, path); break;
                case "api" when path.ElementAtOrDefault(1) == "nowplaying": await Shoutcast.NowPlaying(c, path); break;
                case var _ when path.LastOrDefault() == "api.php": await Requests.Api(c); break;
                case var _ when q["s"] is { } station: await Requests.Page(c, station); break;
                default: await Text(c, 404, "text/plain", "Not found"); break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            try { await Text(c, 500, "text/plain", ex.Message); } catch (Exception) { }
        }
    }

    public static Task Json(HttpListenerContext c, object? value, int status = 200)
        => Text(c, status, "application/json; charset=utf-8", JsonSerializer.Serialize(value));

    public static async Task Text(HttpListenerContext c, int status, string type, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = body.Length;
        await c.Response.OutputStream.WriteAsync(body);
        c.Response.Close();
    }

    public static async Task SendFile(HttpListenerContext c, string file)
    {
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength64 = new FileInfo(file).Length;
        await using (FileStream f = File.OpenRead(file)) await f.CopyToAsync(c.Response.OutputStream);
        c.Response.Close();
    }

    public static async Task<string> Body(HttpListenerContext c)
    {
        using var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }
}
