// Stand-in for MusicBrainz's recording search (musicbrainz.org/ws/2/recording?fmt=json&limit=&query=), over the
// catalogue in <data>/musicbrainz.json (its format is in Program.cs).
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TalkCaster;

/// <summary>Finds the recordings a query names and scores them the way a search engine would.</summary>
public static class MusicBrainz
{
    /// <summary>Understands recording:"…", artist:"…", primarytype:x, status:x and NOT secondarytype:*, all joined by
    /// AND. A recording is found when each phrase's words come in a row in its title or artist; the score is higher the
    /// more of the name they cover. The filters keep the releases that pass, and the recordings that still have one.</summary>
    public static JsonObject Search(NameValueCollection q)
    {
        string query = q["query"] ?? "";
        string Term(string field) => Regex.Match(query, @"(?<!NOT )\b" + field + @":(?:""([^""]*)""|(\w+))") is { Success: true } m ? m.Groups[1].Value + m.Groups[2].Value : "";
        string title = Term("recording"), artist = Term("artist"), primary = Term("primarytype"), status = Term("status");
        bool noSecondary = query.Contains("NOT secondarytype:*");
        bool filtered = primary.Length > 0 || status.Length > 0 || noSecondary;
        var found = new List<(int Score, JsonObject Recording)>();
        JsonArray catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(Program.Data, "musicbrainz.json")))!.AsArray();
        foreach (JsonObject r in catalogue.Cast<JsonObject>())
        {
            string name = (string?)r["artist"] ?? "";
            double fit = Fit(title, (string?)r["title"] ?? "") * (artist.Length > 0 ? Fit(artist, name) : 1);
            var releases = (r["releases"]?.AsArray() ?? []).Cast<JsonObject>()
                .Where(x => (primary.Length == 0 || Same(x["type"], primary)) && (status.Length == 0 || Same(x["status"], status))
                    && (!noSecondary || (x["secondary"]?.AsArray().Count ?? 0) == 0))
                .Select(x => new JsonObject
                {
                    ["title"] = (string?)x["title"], ["status"] = (string?)x["status"], ["date"] = (string?)x["date"],
                    ["release-group"] = new JsonObject { ["primary-type"] = (string?)x["type"], ["secondary-types"] = x["secondary"]?.DeepClone() ?? new JsonArray() },
                    ["media"] = new JsonArray(new JsonObject { ["track"] = new JsonArray(new JsonObject { ["number"] = x["track"]?.ToString() }) }),
                }).ToArray<JsonNode?>();
            if (fit == 0 || filtered && releases.Length == 0) continue;
            int score = (int)Math.Round(100 * Math.Sqrt(fit));
            found.Add((score, new JsonObject
            {
                ["score"] = score, ["title"] = (string?)r["title"], ["length"] = r["length"]?.DeepClone(),
                ["disambiguation"] = (string?)r["disambiguation"] ?? "", ["first-release-date"] = (string?)r["date"],
                ["artist-credit"] = new JsonArray(new JsonObject { ["name"] = name, ["joinphrase"] = "" }),
                ["releases"] = new JsonArray(releases),
                ["tags"] = new JsonArray((r["tags"]?.AsObject() ?? []).Select(t => new JsonObject { ["name"] = t.Key, ["count"] = t.Value?.DeepClone() }).ToArray<JsonNode?>()),
            }));
        }
        int limit = int.TryParse(q["limit"], out int l) ? l : 25;
        return new JsonObject
        {
            ["count"] = found.Count, ["offset"] = 0,
            ["recordings"] = new JsonArray(found.OrderByDescending(f => f.Score).Take(limit).Select(f => f.Recording).ToArray<JsonNode?>()),
        };
    }

    private static bool Same(JsonNode? value, string wanted) => string.Equals((string?)value, wanted, StringComparison.OrdinalIgnoreCase);

    /// <summary>The share of the name's words that the phrase's words, in a row, make up; 0 when they aren't in it.</summary>
    private static double Fit(string phrase, string name)
    {
        string[] p = Words(phrase), n = Words(name);
        for (int i = 0; p.Length > 0 && i + p.Length <= n.Length; i++)
            if (p.SequenceEqual(n.Skip(i).Take(p.Length))) return (double)p.Length / n.Length;
        return 0;
    }

    /// <summary>Lower-case words without accents, as the search engine indexes them.</summary>
    private static string[] Words(string s)
    {
        string plain = string.Concat(s.ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark));
        return Regex.Split(plain, @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).ToArray();
    }
}
