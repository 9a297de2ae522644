using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalkCaster;

// The noise gate has a face like the other settings panels.
public sealed class NoiseGateForm : SimpleDialog
{
    public NoiseGateForm(NoiseGateSettings g) : base("Noise gate", 600, 520)
    {
        Add("", new Label
        {
            Text = "Like the gate in an FM station's processor: when there's only noise (hiss, hum, fans, room " +
                   "sound), it's turned down; when someone talks or music plays, it opens again at once.",
            AutoSize = true,
            MaximumSize = new Size(540, 0)
        });
        var on = Add("", new CheckBox { Text = "&Noise gate on (Control+G turns it on or off)", Checked = g.On, AutoSize = true });
        var mic = Add("", new CheckBox { Text = "On the &microphone", Checked = g.OnMic, AutoSize = true });
        var line = Add("", new CheckBox { Text = "On the &line in (guests)", Checked = g.OnLineIn, AutoSize = true });
        var air = Add("", new CheckBox { Text = "On &everything on the air (quiet hiss between songs)", Checked = g.OnAir, AutoSize = true });
        // Each saved value is clamped into the control's range before it is assigned, because
        // NumericUpDown throws if Value falls outside Minimum..Maximum.
        var thr = Add("&Threshold: sound quieter than this is noise (dB, -70 gentle to -30 strong)",
            new NumericUpDown { Minimum = -80, Maximum = -20, Value = (decimal)Math.Clamp(g.ThresholdDb, -80, -20), Width = 80 });
        var range = Add("Turn noise &down by (dB)",
            new NumericUpDown { Minimum = 3, Maximum = 60, Value = (decimal)Math.Clamp(g.RangeDb, 3, 60), Width = 80 });
        var rel = Add("&Close this many milliseconds after the sound stops",
            new NumericUpDown { Minimum = 50, Maximum = 2000, Increment = 50, Value = (decimal)Math.Clamp(g.ReleaseMs, 50, 2000), Width = 80 });
        OkCancel(() =>
        {
            // The dialog controls are copied into g only inside this OK callback.
            g.On = on.Checked; g.OnMic = mic.Checked; g.OnLineIn = line.Checked; g.OnAir = air.Checked;
            g.ThresholdDb = (double)thr.Value;
            g.RangeDb = (double)range.Value;
            g.ReleaseMs = (int)rel.Value;
            return true;
        });
    }
}

// Online song requests. The web half is a request page and its back end on the requests server,
// one web address per station. TalkCaster tells the server what is playing and fetches the
// requests waiting for that station.
public sealed class OnlineRequests
{
    // The requests server address, settable so station staff can point TalkCaster somewhere else.
    public static string Server { get; set; } = "https://requests.example/requests/";
    public const string DefaultServer = "https://requests.example/requests/";
    // The server address used by earlier versions.
    public const string OldDefaultServer = "https://requests.example/talkcaster/requests/";
    /// <summary>
    /// One client is shared by every call. A timeout surfaces as an exception, which each caller
    /// catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// With this option, lowercase keys such as "ok" and "station" fill the Ok and Station record
    /// members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// This relies on Server ending in a slash, as CleanServer guarantees. Otherwise "api.php"
    /// would be glued onto the last path segment.
    /// </summary>
    private static string Api => Server + "api.php";

    // The address as the station should see it, always ending in a slash.
    public static string CleanServer(string address)
    {
        string s = address.Trim();
        // Blank or whitespace-only input gives the default server.
        if (s.Length == 0) return DefaultServer;
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "https://" + s;
        // The query is removed before the file-name check, so ".../api.php?x=1" still reduces to
        // ".../".
        int cut = s.IndexOf('?');                            // drop any query string
        if (cut >= 0) s = s[..cut];
        foreach (string tail in new[] { "index.php", "api.php" })
            if (s.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
                s = s[..^tail.Length];
        return s.EndsWith('/') ? s : s + '/';
    }

    // The sixteen-character id a song is known by on the server. It comes from the file's path,
    // so the same file gets the same id across restarts.
    public static string SongId(string path)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())))[..16].ToLowerInvariant();

    // The request page for a station.
    public static string PageFor(string station) => Server + "?s=" + Uri.EscapeDataString(station);

    // The same page as a small copy-paste box for the station's own website.
    public static string EmbedCode(string station, string name)
    {
        // The name is HTML-encoded because it goes inside an attribute value.
        string title = WebUtility.HtmlEncode("Request a song" + (name.Length > 0 ? " on " + name : ""));
        // PageFor already holds "?s=", so the embed flag is joined with "&".
        return $"<iframe src=\"{PageFor(station)}&embed=1\" title=\"{title}\" width=\"100%\" height=\"650\" style=\"border:0;max-width:800px\" loading=\"lazy\"></iframe>";
    }

    // Answers from the server. They may also include keys of their own, which the serialiser ignores.
    sealed record RegisterAnswer(bool Ok, string Message, string? Station, string? Secret, string? Page);
    sealed record PollAnswer(bool Ok, string Message, List<Incoming>? Requests);

    // One listener request as the server returns it: the song being asked for, who asked, and where.
    public sealed record Incoming(long Id, string Sid, string Artist, string Title, string Name, string Message, string Location);

    /// <summary>
    /// Every action except register carries the stored station and secret as headers.
    /// </summary>
    private static HttpRequestMessage Post(string action, Settings s, HttpContent content)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Api + "?action=" + action);
        req.Content = content;
        req.Headers.Add("X-Station", s.OnlineStation);
        req.Headers.Add("X-Secret", s.OnlineSecret);
        return req;
    }

    // Registers the station under this name and keeps the station number and the secret it came
    // with. Returns a message either way: the request page address, or what went wrong.
    public static async Task<string> Register(Settings s, string name)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(Api + "?action=register", new { name });
            var answer = await resp.Content.ReadFromJsonAsync<RegisterAnswer>(Json);
            // The settings change only when the answer has Ok true and both a station and a
            // secret. Anything less leaves the previous registration in place.
            if (answer is { Ok: true, Station: { } station, Secret: { } secret })
            {
                s.OnlineStation = station;
                s.OnlineSecret = secret;
                s.OnlineStationName = name;
                s.Save();
                return "Your request page is ready: " + PageFor(station);
            }
            // A null answer, such as a literal "null" body, falls back to the generic message.
            return answer?.Message ?? "The requests server didn't answer properly.";
        }
        catch (Exception ex)
        {
            Log.Write("Online requests, register: " + ex.Message);
            return "TalkCaster couldn't reach the requests server. Check the internet connection.";
        }
    }

    // Sends the station's requestable music to the server as a gzip-compressed list of [id, artist,
    // title, album] rows. The file's path itself never leaves the computer.
    // Returns the count the server now holds, or -1 if it didn't say or couldn't be reached.
    public static async Task<int> SendSongs(Settings s, IReadOnlyList<Track> songs)
    {
        try
        {
            // The library is serialised and gzipped off the calling thread.
            byte[] packed = await Task.Run(() =>
            {
                // Only the hashed id goes in each row. Paths that differ only in letter case are
                // lowercased first, so they get the same id.
                var rows = songs.Select(t => new[] { SongId(t.Path), t.Artist, t.Title, t.Album }).ToList();
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(rows);
                using var ms = new MemoryStream();
                // The gzip stream must be disposed before ms.ToArray() so it writes its final
                // block and trailer. leaveOpen keeps ms usable after that.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true)) gz.Write(json);
                return ms.ToArray();
            });
            using var content = new ByteArrayContent(packed);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/gzip");
            using var resp = await Http.SendAsync(Post("songs", s, content));
            // A body that isn't JSON throws here and also ends up as -1.
            var doc = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // Property names are matched exactly here, unlike the case-insensitive Json options. A
            // non-boolean "ok" or a missing "count" throws, which the catch turns into -1.
            if (doc.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                return doc.GetProperty("count").GetInt32();
            Log.Write("Online requests, song list: " + (doc.TryGetProperty("message", out var m) ? m.GetString() : resp.StatusCode.ToString()));
            return -1;
        }
        catch (Exception ex)
        {
            Log.Write("Online requests, song list: " + ex.Message);
            return -1;
        }
    }

    // One check-in: tells the server what the station is playing and picks up the requests waiting.
    // A null result means the server couldn't be reached or didn't accept the check-in.
    public static async Task<List<Incoming>?> Poll(Settings s, string nowPlaying, bool open,
                                                   List<string> pending, List<long> block)
    {
        try
        {
            // Each check-in resends all the page settings, so changes reach the server on the next
            // poll.
            using var resp = await Http.SendAsync(Post("poll", s, JsonContent.Create(new
            {
                now_playing = nowPlaying,
                open,
                // With no limits set, each limit is sent as zero.
                listener_minutes = s.RequestsUnlimited ? 0 : s.RequestListenerMinutes,
                song_hours = s.RequestsUnlimited ? 0 : s.RequestSongHours,
                per_hour = s.RequestsUnlimited ? 0 : s.RequestsPerHour,
                per_day = s.RequestsUnlimited ? 0 : s.RequestsPerDay,
                name_field = s.RequestNameField,
                location_field = s.RequestLocationField,
                message_field = s.RequestMessageField,
                welcome = s.RequestWelcome,
                home_url = s.RequestHomeLink,
                pending,                                    // requests we already have
                block,                                      // requests whose senders this station has blocked
                clear_blocks = s.RequestsClearBlocks
            })));
            var answer = await resp.Content.ReadFromJsonAsync<PollAnswer>(Json);
            // A successful check-in with no "requests" key gives an empty list, so the caller can
            // tell "nothing waiting" apart from failure, which is null.
            if (answer is { Ok: true })
                return answer.Requests ?? new List<Incoming>();
            Log.Write("Online requests, check-in: " + answer?.Message);
            return null;
        }
        catch (Exception ex)
        {
            Log.Write("Online requests, check-in: " + ex.Message);
            return null;
        }
    }
}
