// Stand-in for TalkCaster's update feed on nordatia.net: talkcaster/latest.json describes the highest-numbered
// <data>/update/TalkCaster-Setup-<version>.exe, and talkcaster/<that name> downloads it.
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TalkCaster;

/// <summary>The release file and the installer it names.</summary>
public static class Updates
{
    public static async Task Handle(HttpListenerContext c, string[] path)
    {
        string folder = Path.Combine(Program.Data, "update");
        var installers = (Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
            .Select(f => (File: f, Match: Regex.Match(Path.GetFileName(f), @"^TalkCaster-Setup-(\d+(?:\.\d+){1,3})\.exe$")))
            .Where(x => x.Match.Success).OrderByDescending(x => Version.Parse(x.Match.Groups[1].Value)).ToList();
        string asked = string.Join('/', path[1..]);
        if (asked == "talkcaster/latest.json" && installers.Count > 0)
        {
            var (file, match) = installers[0];
            await using FileStream f = File.OpenRead(file);
            await Program.Json(c, new
            {
                version = match.Groups[1].Value,
                installer = "https://nordatia.net/talkcaster/" + Path.GetFileName(file),
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(f)),
            });
        }
        else if (installers.FirstOrDefault(x => asked == "talkcaster/" + Path.GetFileName(x.File)).File is { } file)
            await Program.SendFile(c, file);
        else
            await Program.Text(c, 404, "text/plain", "Not found");
    }
}
