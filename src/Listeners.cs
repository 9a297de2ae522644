using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalkCaster;

// Asks the station what audience we have. Icecast, SHOUTcast and AzuraCast all
// publish that, so any broadcaster can watch their own numbers.
public static class Listeners
{
    /// <summary>
    /// One client serves every probe, so a server that never answers costs up to eight seconds per
    /// guessed address.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    // What we learned about a server: the status address to read it from.
    // Works out the address once instead of probing a list of guesses every time.
    private static readonly ConcurrentDictionary<string, string> Found = new();

    // What we learned, or why we couldn't learn it.
    public sealed record Result(int? Count, string Problem);

    // Which server we know: the address and port, and what the broadcaster was
    // pointed to explicitly, which is the only way to find a page the server
    // doesn't advertise.
    private static string Key(BroadcastSettings e)
        => $"{e.Host}|{e.Port}|{e.MountPath}|{e.ListenersFrom}|{e.StationName}|{e.Label}";

    public static async Task<Result> GetAsync(BroadcastSettings e)
    {
        // Every setting that changes which page is read is in the key, so editing any of them
        // starts a fresh search.
        string key = Key(e);
        if (Found.TryGetValue(key, out string? addr))
        {
            Result r = await TryAsync(addr, e);
            if (r.Count is not null) return r;
            // Drop the remembered address so the full search below runs again on this same call.
            Found.TryRemove(key, out _);    // it stopped answering
        }

        string host = e.Host.Trim();
        var urls = new List<string>();

        // The broadcaster told us where their number lives: a station's public
        // page. When nobody said, everything below is only a guess.
        string from = e.ListenersFrom.Trim();
        if (from.Length > 0)
        {
            if (!from.Contains("://")) from = "https://" + from;
            if (Uri.TryCreate(from, UriKind.Absolute, out Uri? page))
            {
                // AzuraCast puts one address over the whole broadcaster, and a
                // host often carries stations for more than one: the screen asks
                // for exactly its own programming rather than taking the first
                // station the server hands back and quoting that.
                Match m = Regex.Match(page.AbsolutePath, @"/(?:public|listen|api/nowplaying)/([A-Za-z0-9_\-]+)");
                // A path like /public/abc becomes /api/nowplaying/abc on the same scheme and host,
                // which asks for that one station. Any other page is read as typed.
                urls.Add(m.Success ? $"{page.Scheme}://{page.Authority}/api/nowplaying/{m.Groups[1].Value}" : from);
            }
        }
        else
        {
            // Order matters: the first address that yields a count is remembered and the rest are
            // never tried.
            urls.Add($"http://{host}:{e.Port}/status-json.xsl");
            if (e.IsShoutcast)
            {
                urls.Add($"http://{host}:{e.Port}/stats?sid=1&json=1");
                urls.Add($"http://{host}:{e.Port}/7.html");
            }

            // The common case: the web port serves it.
            urls.Add($"https://{host}/api/nowplaying");
            // Plain http is tried only after https gave no count.
            urls.Add($"http://{host}/api/nowplaying");
        }

        string problem = "";
        foreach (string url in urls)
        {
            Result r = await TryAsync(url, e);
            if (r.Count is not null)
            {
                Found[key] = url;
                return r;
            }

            // Network failures and unreadable replies come back with an empty problem. So the only
            // message that survives is one from Parse, and a later one replaces an earlier one.
            if (r.Problem.Length > 0) problem = r.Problem;
        }

        return new Result(null,
            problem.Length > 0 ? problem
            : from.Length > 0 ? "The listener address didn't give a listener count."
            : "This server doesn't show its listener count. Type the station's address in the encoder settings.");
    }

    private static async Task<Result> TryAsync(string url, BroadcastSettings e)
    {
        string text;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.UserAgent.ParseAdd("Mozilla/5.0 (compatible; TalkCaster)");
            using HttpResponseMessage res = await Http.SendAsync(req);
            // A failed request is not an error here. It just means this guess was wrong, so the
            // loop moves on.
            if (!res.IsSuccessStatusCode) return new Result(null, "");
            text = await res.Content.ReadAsStringAsync();
        }
        catch (Exception) { return new Result(null, ""); }

        try
        {
            // Malformed JSON, or a count that is not a whole number, throws inside Parse and is
            // treated like an unanswered guess.
            return Parse(text, url, e);
        }
        catch (Exception) { return new Result(null, ""); }
    }

    // SHOUTcast's web page first, then Icecast's JSON, then SHOUTcast's, then
    // AzuraCast's.
    public static Result Parse(string text, string url, BroadcastSettings e)
    {
        // AzuraCast's count for one station.
        int? Total(JsonElement st)
        {
            if (!st.TryGetProperty("listeners", out JsonElement listeners) || !listeners.TryGetProperty("total", out JsonElement total))
                return null;
            return total.GetInt32();
        }

        string trimmed = text.TrimStart();

        // SHOUTcast's web page is the odd one out: plain text, a number where JSON
        // would be, and easy to mistake for a stats document.
        if (url.EndsWith("7.html", StringComparison.OrdinalIgnoreCase))
        {
            // The first number after <body>, up to its comma, is the count. For example,
            // "<body>12,1,..." gives 12.
            Match m = Regex.Match(trimmed, @"<body>\s*(\d+),", RegexOptions.IgnoreCase);
            return m.Success ? new Result(int.Parse(m.Groups[1].Value), "") : new Result(null, "");
        }

        // HTML error pages and login screens are turned away here without trying to parse them as
        // JSON.
        if (!trimmed.StartsWith('{') && !trimmed.StartsWith('[')) return new Result(null, "");

        using JsonDocument doc = JsonDocument.Parse(trimmed);
        JsonElement root = doc.RootElement;

        // Icecast: pick the mount the station actually streams from and ignore
        // the rest.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("icestats", out JsonElement stats))
        {
            if (!stats.TryGetProperty("source", out JsonElement sources)) return new Result(null, "");
            // Icecast sends one object for a single mount and an array for several. Both are
            // walked the same way.
            var list = sources.ValueKind == JsonValueKind.Array ? sources.EnumerateArray().ToList() : [sources];

            foreach (JsonElement s in list)
            {
                string mount = s.TryGetProperty("listenurl", out JsonElement u) ? u.GetString() ?? "" : "";
                // This is a case-insensitive suffix match on the listen address, and the first
                // matching mount wins. A mount path of "/" never matches.
                if (mount.EndsWith(e.MountPath, StringComparison.OrdinalIgnoreCase)
                    && e.MountPath != "/"
                    && s.TryGetProperty("listeners", out JsonElement n))
                    return new Result(n.GetInt32(), "");
            }

            return new Result(null, "");
        }

        // SHOUTcast v1.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("currentlisteners", out JsonElement cl))
            return new Result(cl.GetInt32(), "");

        // AzuraCast: one page per broadcaster, every station that host carries
        // under a single address, each naming itself. The audience worth showing
        // is this screen's own station, and never the first entry the server
        // returns nor a total across them.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("station", out _))
            return new Result(Total(root), "");

        if (root.ValueKind == JsonValueKind.Array)
        {
            // Entries without "station" are dropped here, so StationNameOf can read that property
            // without failing.
            var statuses = root.EnumerateArray().Where(s => s.TryGetProperty("station", out _)).ToList();
            // With only one station there is nothing to choose, so no name is needed.
            if (statuses.Count == 1) return new Result(Total(statuses[0]), "");

            // The station name first, then the label: an exact match, or failing
            // that one name containing the other.
            foreach (string want in new[] { e.StationName.Trim(), e.Label.Trim() }.Where(x => x.Length > 0))
            {
                JsonElement named = statuses.FirstOrDefault(s => StationNameOf(s).Equals(want, StringComparison.OrdinalIgnoreCase));
                if (named.ValueKind == JsonValueKind.Undefined)
                    named = statuses.FirstOrDefault(s => StationNameOf(s).Length > 0
                        && (want.Contains(StationNameOf(s), StringComparison.OrdinalIgnoreCase)
                            || StationNameOf(s).Contains(want, StringComparison.OrdinalIgnoreCase)));

                // A matched station without listeners.total still ends the search, with no count.
                if (named.ValueKind != JsonValueKind.Undefined) return new Result(Total(named), "");
            }

            // Several stations live on this address and we were not told which one
            // is ours. Asking is better than quoting whichever one the server put
            // first, which may be somebody else's entirely.
            if (statuses.Count > 1)
                return new Result(null, $"That server has {statuses.Count} stations. Type your station's page address in the encoder settings, under Listener count.");
        }

        return new Result(null, "");
    }

    // The station's name, or empty when it has none.
    internal static string StationNameOf(JsonElement s)
        => s.GetProperty("station").TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "";
}
