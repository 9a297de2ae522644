// Stand-in for the two chart feeds: Apple's (rss.applemarketingtools.com/api/v2/us/music/most-played/<limit>/songs.json)
// from <data>/charts/apple.txt, and iTunes' (itunes.apple.com/us/rss/topsongs/limit=<n>[/genre=<id>]/json) from
// <data>/charts/itunes.txt or itunes-<id>.txt. A chart file has a line per song, number 1 first: "artist<Tab>title".
using System.Net;
using System.Text.Json.Nodes;

namespace TalkCaster;

/// <summary>Serves a chart file in the shape of the feed that was asked for.</summary>
public static class Charts
{
    public static Task Feed(HttpListenerContext c, string[] path)
    {
        bool apple = path[0] == "rss.applemarketingtools.com";
        string? genre = path.FirstOrDefault(p => p.StartsWith("genre="))?[6..];
        string file = Path.Combine(Program.Data, "charts", apple ? "apple.txt" : genre is null ? "itunes.txt" : $"itunes-{genre}.txt");
        if (!File.Exists(file)) return Program.Text(c, 404, "text/plain", "No such chart");
        // Apple puts the length in its own path segment, before songs.json; iTunes writes limit=<n>.
        string limit = apple ? path[^2] : path.First(p => p.StartsWith("limit="))[6..];
        var songs = File.ReadAllLines(file).Where(l => l.Contains('\t')).Take(int.Parse(limit)).Select(l => l.Split('\t', 2));
        var feed = apple
            ? new JsonObject { ["results"] = new JsonArray(songs.Select(s => new JsonObject { ["artistName"] = s[0], ["name"] = s[1] }).ToArray<JsonNode?>()) }
            : new JsonObject { ["entry"] = new JsonArray(songs.Select(s => new JsonObject
            {
                ["im:artist"] = new JsonObject { ["label"] = s[0] }, ["im:name"] = new JsonObject { ["label"] = s[1] },
            }).ToArray<JsonNode?>()) };
        return Program.Json(c, new JsonObject { ["feed"] = feed });
    }
}
