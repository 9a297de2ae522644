// Stand-in for the online request server (the one OnlineRequests talks to): <path>/api.php?action=register|songs|poll
// and the listeners' request page <path>/?s=<station>. Stations and requests are kept in memory while it runs.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace TalkCaster;

/// <summary>Registers stations, keeps their song lists and the settings of their last check-in, takes listeners'
/// requests on the page and hands each one to the station once.</summary>
public static class Requests
{
    private sealed class Station
    {
        public string Name = "", Secret = "";
        /// <summary>Rows of id, artist, title, album, as SendSongs sends them.</summary>
        public List<string[]> Songs = [];
        /// <summary>The last poll's body. Until the first one, requests are open and every field is optional.</summary>
        public JsonElement? CheckIn;
        public readonly List<Request> Made = [];
        /// <summary>The listeners the station blocked, by their cookie or, without one, their address.</summary>
        public readonly HashSet<string> Blocked = [];
    }

    private sealed record Request(long Id, string Sid, string Artist, string Title, string Name, string Message, string Location, string Listener, DateTime At)
    {
        public bool Sent { get; set; }
    }

    private static readonly ConcurrentDictionary<string, Station> Stations = new();
    private static long _lastId;

    public static async Task Api(HttpListenerContext c)
    {
        string action = c.Request.QueryString["action"] ?? "";
        if (action == "register")
        {
            using JsonDocument doc = JsonDocument.Parse(await Program.Body(c));
            string name = doc.RootElement.GetProperty("name").GetString()?.Trim() ?? "";
            if (name.Length == 0) { await Program.Json(c, new { ok = false, message = "Type the station's name." }, 400); return; }
            string id = Key(4), secret = Key(16);
            Stations[id] = new Station { Name = name, Secret = secret };
            string page = c.Request.Url!.GetLeftPart(UriPartial.Path)[..^"api.php".Length] + "?s=" + id;
            await Program.Json(c, new { ok = true, message = "Registered.", station = id, secret, page });
            return;
        }
        if (!Stations.TryGetValue(c.Request.Headers["X-Station"] ?? "", out Station? st) || st.Secret != c.Request.Headers["X-Secret"])
        {
            await Program.Json(c, new { ok = false, message = "Unknown station or wrong secret. Register the station again." }, 403);
            return;
        }
        if (action == "songs")
        {
            await using var gzip = new GZipStream(c.Request.InputStream, CompressionMode.Decompress);
            List<string[]> songs = await JsonSerializer.DeserializeAsync<List<string[]>>(gzip) ?? [];
            lock (st) st.Songs = songs;
            await Program.Json(c, new { ok = true, count = songs.Count });
        }
        else if (action == "poll")
        {
            using JsonDocument doc = JsonDocument.Parse(await Program.Body(c));
            List<Request> handed;
            lock (st)
            {
                st.CheckIn = doc.RootElement.Clone();
                if (doc.RootElement.GetProperty("clear_blocks").GetBoolean()) st.Blocked.Clear();
                foreach (JsonElement id in doc.RootElement.GetProperty("block").EnumerateArray())
                    foreach (Request r in st.Made.Where(r => r.Id == id.GetInt64())) st.Blocked.Add(r.Listener);
                handed = st.Made.Where(r => !r.Sent).ToList();
                handed.ForEach(r => r.Sent = true);
            }
            await Program.Json(c, new
            {
                ok = true,
                requests = handed.Select(r => new { id = r.Id, sid = r.Sid, artist = r.Artist, title = r.Title, name = r.Name, message = r.Message, location = r.Location }),
            });
        }
        else await Program.Json(c, new { ok = false, message = "Unknown action." }, 400);
    }

    /// <summary>The listeners' page: what is playing, what is coming up and the request form. A POST makes a request.</summary>
    public static async Task Page(HttpListenerContext c, string station)
    {
        if (!Stations.TryGetValue(station, out Station? st))
        {
            await Program.Text(c, 404, "text/html; charset=utf-8", "<!DOCTYPE html><html><body><p>There is no request page at this address.</p></body></html>");
            return;
        }
        string? cookie = c.Request.Cookies["listener"]?.Value;
        if (cookie is null) c.Response.SetCookie(new Cookie("listener", Key(8)));
        string listener = cookie ?? c.Request.RemoteEndPoint.Address.ToString();
        string said = c.Request.HttpMethod == "POST" ? Take(st, HttpUtility.ParseQueryString(await Program.Body(c)), listener) : "";
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var html = new StringBuilder();
        lock (st)
        {
            string Setting(string name) => st.CheckIn?.GetProperty(name).GetString() ?? "";
            html.Append($"<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Request a song on {E(st.Name)}</title></head><body>");
            html.Append($"<h1>Request a song on {E(st.Name)}</h1>");
            if (Setting("welcome").Length > 0) html.Append($"<p>{E(Setting("welcome"))}</p>");
            if (said.Length > 0) html.Append($"<p role=\"alert\">{E(said)}</p>");
            if (Setting("now_playing").Length > 0) html.Append($"<p>Now playing: {E(Setting("now_playing"))}</p>");
            if (st.CheckIn?.GetProperty("pending") is { } pending && pending.GetArrayLength() > 0)
                html.Append("<h2>Coming up</h2><ul>" + string.Concat(pending.EnumerateArray().Select(p => $"<li>{E(p.GetString())}</li>")) + "</ul>");
            if (Open(st))
            {
                html.Append($"<form method=\"post\" action=\"?s={E(Uri.EscapeDataString(station))}\"><p><label>Song <select name=\"sid\">");
                foreach (string[] s in st.Songs.OrderBy(s => s[1], StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s[2], StringComparer.CurrentCultureIgnoreCase))
                    html.Append($"<option value=\"{E(s[0])}\">{E(s[1])} - {E(s[2])}{(s[3].Length > 0 ? " (" + E(s[3]) + ")" : "")}</option>");
                html.Append("</select></label></p>");
                foreach (var (field, key, label) in Fields)
                    if (Asks(st, field) > 0)
                        html.Append($"<p><label>{label}{(Asks(st, field) == 2 ? "" : " (optional)")} <input name=\"{key}\"{(Asks(st, field) == 2 ? " required" : "")}></label></p>");
                html.Append("<p><button type=\"submit\">Send the request</button></p></form>");
            }
            else html.Append("<p>Requests are closed right now.</p>");
            if (Setting("home_url").Length > 0) html.Append($"<p><a href=\"{E(Setting("home_url"))}\">Back to {E(st.Name)}</a></p>");
        }
        await Program.Text(c, 200, "text/html; charset=utf-8", html.Append("</body></html>").ToString());
    }

    private static readonly (string Field, string Key, string Label)[] Fields =
        [("name_field", "name", "Your name"), ("location_field", "location", "Where you're listening from"), ("message_field", "message", "Message or dedication")];

    private static bool Open(Station st) => st.CheckIn?.GetProperty("open").GetBoolean() ?? true;

    /// <summary>A field or limit from the last check-in: for a field 0 don't ask, 1 optional, 2 required.</summary>
    private static int Asks(Station st, string name) => st.CheckIn?.GetProperty(name).GetInt32() ?? (name.EndsWith("_field") ? 1 : 0);

    /// <summary>Takes one request from the page's form within the station's limits; says how it went.</summary>
    private static string Take(Station st, System.Collections.Specialized.NameValueCollection form, string listener)
    {
        lock (st)
        {
            if (!Open(st)) return "Requests are closed right now.";
            if (st.Blocked.Contains(listener)) return "This station doesn't take your requests.";
            if (st.Songs.FirstOrDefault(s => s[0] == form["sid"]) is not { } song) return "Choose a song from the list.";
            foreach (var (field, key, label) in Fields)
                if (Asks(st, field) == 2 && string.IsNullOrWhiteSpace(form[key])) return $"Please fill in \"{label}\".";
            DateTime now = DateTime.UtcNow;
            var mine = st.Made.Where(r => r.Listener == listener).ToList();
            int minutes = Asks(st, "listener_minutes"), hours = Asks(st, "song_hours"), perHour = Asks(st, "per_hour"), perDay = Asks(st, "per_day");
            if (minutes > 0 && mine.Any(r => now - r.At < TimeSpan.FromMinutes(minutes))) return $"You can request one song every {minutes} minutes.";
            if (perHour > 0 && mine.Count(r => now - r.At < TimeSpan.FromHours(1)) >= perHour) return $"You can request {perHour} songs an hour.";
            if (perDay > 0 && mine.Count(r => now - r.At < TimeSpan.FromDays(1)) >= perDay) return $"You can request {perDay} songs a day.";
            if (hours > 0 && st.Made.Any(r => r.Sid == song[0] && now - r.At < TimeSpan.FromHours(hours)))
                return $"{song[1]} - {song[2]} was requested in the last {hours} hours. Choose another song.";
            string Field(string field, string key) => Asks(st, field) > 0 ? (form[key] ?? "").Trim() : "";
            st.Made.Add(new Request(Interlocked.Increment(ref _lastId), song[0], song[1], song[2],
                Field("name_field", "name"), Field("message_field", "message"), Field("location_field", "location"), listener, now));
            return $"Thank you. Your request for {song[1]} - {song[2]} has gone to the station.";
        }
    }

    private static string Key(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
