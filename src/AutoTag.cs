namespace TalkCaster;

using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TagLib;
using Path = System.IO.Path;
using TextBox = System.Windows.Forms.TextBox;

// Looks untagged songs up on MusicBrainz.
// When one clearly matches the song's name (and the artist, when there is one), its title, album, year, track number and genre can be written into the song's tags, by default only for details the song doesn't already have.
// A one-second pause between its requests keeps MusicBrainz from cutting us off.
public static class AutoTag
{
    private static readonly HttpClient Http = MakeClient();

    // MusicBrainz asks for a contact in the User-Agent, otherwise it rejects requests with 403.
    private static HttpClient MakeClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders =
        {
            UserAgent = {
                new ProductInfoHeaderValue("TalkCaster", Application.ProductVersion.Split('+')[0]),
                new ProductInfoHeaderValue("(+https://talkcaster.example/)"),
            },
            Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
        },
    };

    // One request at a time, and no more than one a second, across the whole program.
    private static readonly SemaphoreSlim Turn = new(1, 1);
    private static DateTime _last = DateTime.MinValue;

    private static readonly Regex Alternate = new(
        @"\b(live|demo|remix|remixed|acoustic|radio edit|edit|version|mix|instrumental|karaoke|session|rehearsal|bbc)\b",
        RegexOptions.IgnoreCase);

    public static bool NeedsTags(Track t) => t.Artist.Length == 0 || t.Album.Length == 0 || t.Title.Length == 0;

    // What the song's name and folders say it is: artist, title, album. "01 - Artist - Title.mp3", and "Artist/Album/01 Title.mp3" both work.
    public static (string Artist, string Title, string Album) Guess(Track t)
    {
        string artist = t.Artist, title = t.Title, album = t.Album;

        string file = Path.GetFileNameWithoutExtension(t.Path);
        // Strips "01 - ", "A1. ", "3)" and similar, before splitting on " - ".
        file = Regex.Replace(file, @"^\s*(\d{1,3}|[A-D]\d{1,2})\s*[-._)]\s*", "");          // leading track number / disc code
        string folder = Path.GetFileName(Path.GetDirectoryName(t.Path) ?? "") ?? "";
        string grandFolder = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(t.Path) ?? "") ?? "") ?? "";
        // Bracketed parts and a "001. " prefix are dropped from the folder name.
        string albumFromFolder = Regex.Replace(folder, @"\[[^\]]*\]|\([^)]*\)|^\d{3}\.\s*", "").Trim(' ', '-');

        string[] parts = file.Split(" - ", StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A tag title equal to the bare file name is treated as no title.
        if (artist.Length == 0 || title.Length == 0 || title.Equals(Path.GetFileNameWithoutExtension(t.Path), StringComparison.OrdinalIgnoreCase))
        {
            if (parts.Length >= 2)
            {
                // When the last part looks like the grandparent folder or the known artist, the
                // name is "Title - Artist". So "Song - Artist.mp3" under "Artist/Album" gives
                // artist "Artist".
                if (Similar(parts[^1], grandFolder) > .8 || Similar(parts[^1], artist) > .8) { title = string.Join(" - ", parts.Take(parts.Length - 1)); artist = parts[^1]; }
                else { artist = parts[0]; title = string.Join(" - ", parts.Skip(1)); }
            }
            else { title = file; if (artist.Length == 0) artist = grandFolder; }
        }
        // Similar returns exactly 1 only when the normalized names are equal, so a folder named
        // after the artist is not taken as the album.
        if (album.Length == 0 && albumFromFolder.Length > 0 && !Similar(albumFromFolder, artist).Equals(1)) // The folder name usually turns out to be "Album" or "Artist - Album".
        {
            int dash = albumFromFolder.IndexOf(" - ", StringComparison.Ordinal);
            // "Artist - Album" becomes "Album" when the part before the dash resembles the artist.
            album = dash > 0 && Similar(albumFromFolder[..dash], artist) > .8 ? albumFromFolder[(dash + 3)..] : albumFromFolder;
        }
        artist = artist.Trim();
        var articleFirst = Regex.Match(artist, @"^(.+),\s*(The|A|An)$", RegexOptions.IgnoreCase);
        if (articleFirst.Success) artist = articleFirst.Groups[2].Value + " " + articleFirst.Groups[1].Value; // "Beatles, The" -> "The Beatles"
        return (artist, title.Trim(), album.Trim());
    }

    // The best tags for the song, or null when MusicBrainz doesn't have a confident enough match.
    // A recording is looked up two ways, among official studio albums and everywhere, and the better of them wins; studio hits weigh more when their releases are compared.
    public static async Task<TagMatch?> LookUp(Track t, CancellationToken cancel = default)
    {
        var (artist, title, album) = Guess(t);
        if (title.Length == 0) return null;
        // Esc turns reserved characters into spaces, so a title can't break out of the quoted
        // phrase.
        string q = $"recording:\"{Esc(title)}\"" + (artist.Length > 0 ? $" AND artist:\"{Esc(artist)}\"" : "");
        var studio = await Ask(Web.Address("https://musicbrainz.org/ws/2/recording?fmt=json&limit=15&query=") + Uri.EscapeDataString(q + " AND primarytype:album AND status:official AND NOT secondarytype:*"), cancel);
        var doc = await Ask(Web.Address("https://musicbrainz.org/ws/2/recording?fmt=json&limit=25&query=") + Uri.EscapeDataString(q), cancel);
        var candidates = new List<(TagMatch Match, int Weight)>();
        if (studio is { } s) Collect(s, t, artist, title, album, candidates, studioOnly: true);
        if (doc is { } d) Collect(d, t, artist, title, album, candidates, studioOnly: false);
        if (candidates.Count == 0) return null;
        int top = candidates.Max(c => c.Match.Confidence);
        // Among candidates within 5 points of the best, the lowest weight wins, so a studio hit
        // (weight lowered by 5000) beats an equally sure hit from the open search.
        var m = candidates.Where(c => c.Match.Confidence >= top - 5).OrderBy(c => c.Weight).ThenByDescending(c => c.Match.Confidence).First().Match;
        // The earliest year among candidates within 20 points of the best replaces the winner's
        // year. Years of 1900 or less are ignored. With none left, Min sees 0 and the winner's own
        // year stays.
        var year = candidates.Where(c => c.Match.Confidence >= top - 20).Select(c => c.Match.Year).Where(y => y > 1900).DefaultIfEmpty(0u).Min();
        if (year > 0) m.Year = year;
        return m.Confidence >= 70 ? m : null;
    }

    private static void Collect(JsonElement doc, Track t, string artist, string title, string album, List<(TagMatch Match, int Weight)> into, bool studioOnly)
    {
        foreach (var rec in doc.GetProperty("recordings").EnumerateArray())
        {
            int score = rec.TryGetProperty("score", out var s) ? s.GetInt32() : 0;
            string foundTitle = rec.GetProperty("title").GetString() ?? "";
            string foundArtist = rec.TryGetProperty("artist-credit", out var ac)
                ? string.Concat(ac.EnumerateArray().Select(a => (a.TryGetProperty("name", out var n) ? n.GetString() : "") + (a.TryGetProperty("joinphrase", out var j) ? j.GetString() : "")))
                : "";
            double titleSim = Similar(foundTitle, title);
            // With no artist, a flat .7 still passes the .6 gate below but keeps the match from
            // reaching full confidence.
            double artistSim = artist.Length > 0 ? Similar(foundArtist, artist) : .7;
            if (titleSim < .75 || artistSim < .6) continue;
            // MusicBrainz's score counts 40%, the title 35 and the artist 25. An exact hit with
            // score 100 gives 40 + 35 + 25 = 100. With no artist known, the best is 40 + 35 +
            // 17.5, which rounds to 92.
            int confidence = (int)Math.Round(score * .4 + titleSim * 35 + artistSim * 25);
            if (Alternate.IsMatch(foundTitle) && !Alternate.IsMatch(title + " " + Path.GetFileNameWithoutExtension(t.Path))) confidence -= 25; // An alternative take, unless the file says that's what it is.
            if (rec.TryGetProperty("disambiguation", out var dis) && Alternate.IsMatch(dis.GetString() ?? "") && !Alternate.IsMatch(title)) confidence -= 20;
            // A song whose length is nowhere near the file's is a different recording.
            if (rec.TryGetProperty("length", out var len) && len.ValueKind == JsonValueKind.Number && t.Duration > TimeSpan.Zero)
            {
                double diff = Math.Abs(len.GetDouble() / 1000 - t.Duration.TotalSeconds);
                // MusicBrainz gives length in milliseconds. Within 4 s adds 5, more than 20 s off
                // takes 15.
                confidence += diff < 4 ? 5 : diff > 20 ? -15 : 0;
            }
            var m = new TagMatch
            {
                Path = t.Path, Artist = foundArtist, Title = foundTitle,
                Confidence = Math.Clamp(confidence, 0, 100),
                Before = t.Display + (t.Album.Length > 0 ? ", album " + t.Album : ""),
            };
            // A recording with no usable release gets int.MaxValue here. Subtracting 5000 from
            // that cannot overflow, and it still sorts after any real release.
            int weight = PickRelease(rec, m, album) - (studioOnly ? 5000 : 0);
            if (rec.TryGetProperty("tags", out var tags))
                m.Genre = tags.EnumerateArray().OrderByDescending(x => x.TryGetProperty("count", out var c) ? c.GetInt32() : 0).Select(x => x.GetProperty("name").GetString() ?? "").FirstOrDefault(g => g.Length > 0) is { } g ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(g) : "";
            into.Add((m, weight));
        }
    }

    // Among a recording's releases, an album the guessed name matches beats everything, then releases that aren't compilations or live sets, then official ones, then albums over singles, and then the earliest year.
    // The track number comes from the release that won.
    private static int PickRelease(JsonElement rec, TagMatch m, string albumGuess)
    {
        // Takes the first four characters, so "1969-05-01" gives 1969. A release's own date below
        // is used only when this left Year at 0.
        if (rec.TryGetProperty("first-release-date", out var fr) && (fr.GetString() ?? "").Length >= 4 && uint.TryParse(fr.GetString()![..4], out var fy)) m.Year = fy;
        if (!rec.TryGetProperty("releases", out var releases)) return int.MaxValue;
        JsonElement? best = null;
        int bestScore = int.MaxValue;
        foreach (var r in releases.EnumerateArray())
        {
            string album = r.GetProperty("title").GetString() ?? "";
            string status = r.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
            var rg = r.TryGetProperty("release-group", out var g) ? g : default;
            string primary = rg.ValueKind == JsonValueKind.Object && rg.TryGetProperty("primary-type", out var pt) ? pt.GetString() ?? "" : "";
            bool secondary = rg.ValueKind == JsonValueKind.Object && rg.TryGetProperty("secondary-types", out var st2) && st2.GetArrayLength() > 0;
            int year = r.TryGetProperty("date", out var rd) && (rd.GetString() ?? "").Length >= 4 && int.TryParse(rd.GetString()![..4], out var y) ? y : 9999;
            bool compilation = Regex.IsMatch(album, @"greatest|best of|hits|collection|essential|anthology|singles|gold|now that|volume|vol\.|\d{4}s\b|century|ultimate|years|live|concert|jam\b|box|sessions|tour|unplugged|bbc|sampler", RegexOptions.IgnoreCase);
            // Lower is better. An official studio album matching the guessed album from 1969 ranks
            // 1969. An official single from 1970 with no album match ranks 100000 + 5000 + 1970 =
            // 106970. An undated release counts as year 9999.
            int rank = (albumGuess.Length > 0 && Similar(album, albumGuess) > .75 ? 0 : 100_000)
                     + (status == "Official" ? 0 : 20_000)
                     + (primary == "Album" ? 0 : primary == "Single" ? 5000 : 10_000)
                     + (secondary || compilation ? 30_000 : 0) + year;
            if (rank < bestScore) { bestScore = rank; best = r; }
        }
        if (best is not { } rel) return int.MaxValue;
        m.Album = rel.GetProperty("title").GetString() ?? "";
        if (m.Year == 0 && rel.TryGetProperty("date", out var rdd) && (rdd.GetString() ?? "").Length >= 4 && uint.TryParse(rdd.GetString()![..4], out var yy)) m.Year = yy;
        if (rel.TryGetProperty("media", out var media))
            foreach (var disc in media.EnumerateArray())
                if (disc.TryGetProperty("track", out var tracks))
                    foreach (var tr in tracks.EnumerateArray())
                        if (tr.TryGetProperty("number", out var num) && uint.TryParse(num.GetString(), out var n)) { m.TrackNumber = n; return bestScore; }
        return bestScore;
    }

    // One request somebody is waiting on: the next one waits its turn and gets the slots as they come.
    private static async Task<JsonElement?> Ask(string url, CancellationToken cancel)
    {
        await Turn.WaitAsync(cancel);
        try
        {
            // Spaces each request at least 1.1 s after the last one started. _last is shared and
            // only touched while holding Turn.
            var wait = TimeSpan.FromSeconds(1.1) - (DateTime.UtcNow - _last);
            if (wait > TimeSpan.Zero) await Task.Delay(wait, cancel);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Stamped before every attempt, so retries also count toward the spacing.
                _last = DateTime.UtcNow;
                using var r = await Http.GetAsync(url, cancel);
                // After three 503 answers the loop ends and the song counts as not found.
                if (r.StatusCode == HttpStatusCode.ServiceUnavailable) { await Task.Delay(3000, cancel); continue; } // Too busy: back off and try again.
                if (!r.IsSuccessStatusCode) { Log.Write($"Auto-tag: MusicBrainz answered {(int)r.StatusCode}"); return null; }
                string body = await r.Content.ReadAsStringAsync(cancel);
                // Clone lets the element outlive the parsed document.
                return JsonDocument.Parse(body).RootElement.Clone();
            }
            return null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception x) { Log.Write("Auto-tag: " + x.Message); return null; }
        finally { Turn.Release(); }
    }

    // Writes a match into the file's tags. With onlyMissing, a detail the song already has stays as it is.
    public static string? Write(TagMatch m, bool onlyMissing)
    {
        try
        {
            using var file = TagLib.File.Create(m.Path);
            var tag = file.Tag;
            // Replaces every performer, not just the first.
            if (!onlyMissing || string.IsNullOrWhiteSpace(tag.FirstPerformer)) tag.Performers = [m.Artist];
            if (!onlyMissing || string.IsNullOrWhiteSpace(tag.Title)) tag.Title = m.Title;
            if (m.Album.Length > 0 && (!onlyMissing || string.IsNullOrWhiteSpace(tag.Album))) tag.Album = m.Album;
            if (m.Year > 0 && (!onlyMissing || tag.Year == 0)) tag.Year = m.Year;
            if (m.TrackNumber > 0 && (!onlyMissing || tag.Track == 0)) tag.Track = m.TrackNumber;
            if (m.Genre.Length > 0 && (!onlyMissing || string.IsNullOrWhiteSpace(tag.FirstGenre))) tag.Genres = [m.Genre];
            // A save failure surfaces as the returned message, which the caller logs.
            file.Save();
            return null;
        }
        catch (Exception x) { return x.Message; }
    }

    // MusicBrainz's own search syntax reserves these.
    private static string Esc(string s) => Regex.Replace(s, @"[+\-&|!(){}\[\]^""~*?:\\/]", " ");

    // A name reduced to the letters and digits, for comparing names.
    public static string Normalize(string s) => Norm(s);
    private static string Norm(string s)
    {
        // Drops bracketed parts, everything from "feat." on, "the", "and" and "&".
        s = Regex.Replace(s.ToLowerInvariant(), @"\(.*?\)|\[.*?\]|\bfeat\..*$|\bthe\b|&|\band\b", " ");
        // FormD splits accents off as combining marks, which are not letters, so "é" keeps only
        // "e".
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (char c in d) if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    // How alike two names are, 1 for the same, down toward 0.
    public static double Similar(string a, string b)
    {
        string x = Norm(a), y = Norm(b);
        // A name that normalizes to nothing never matches, so the .8 and .75 checks fail on empty
        // folders or guesses.
        if (x.Length == 0 || y.Length == 0) return 0;
        if (x == y) return 1;
        var dist = new int[x.Length + 1, y.Length + 1];
        for (int i = 0; i <= x.Length; i++) dist[i, 0] = i;
        for (int j = 0; j <= y.Length; j++) dist[0, j] = j;
        for (int i = 1; i <= x.Length; i++)
            for (int j = 1; j <= y.Length; j++)
                dist[i, j] = Math.Min(Math.Min(dist[i - 1, j] + 1, dist[i, j - 1] + 1),
                    dist[i - 1, j - 1] + (x[i - 1] == y[j - 1] ? 0 : 1));
        // Edit distance over the longer length: "beatles" against "beatle" is 1 - 1/7, about .86.
        return 1 - dist[x.Length, y.Length] / (double)Math.Max(x.Length, y.Length);
    }
}

// Auto-tag songs: look every selected song up, read the matches, and save the ones that were checked.
public sealed class AutoTagForm : SimpleDialog
{
    private readonly CheckedListBox _results = new() { Width = 700, Height = 260, CheckOnClick = true, HorizontalScrollbar = true };
    private readonly TextBox _status = new() { Width = 700, ReadOnly = true, BackColor = SystemColors.Window };
    private readonly CheckBox _onlyMissing = new() { Text = "Only fill in &missing details (keep tags the songs already have)", AutoSize = true, Checked = true };
    private readonly List<TagMatch> _matches = [];
    private readonly CancellationTokenSource _cancel = new();
    private readonly Button _save;

    public AutoTagForm(List<Track> songs, string what) : base("Auto-tag songs", 780, 560)
    {
        Add("&Status", _status);
        Add("&Found (checked ones are saved; Space checks or unchecks)", _results);
        Add("", _onlyMissing);
        _save = AddButton("&Save the checked songs' tags", DialogResult.None, Save);
        _save.Enabled = false;
        CancelButton = AddButton("Close", DialogResult.Cancel);
        // Closing the window cancels the lookup in progress.
        FormClosed += (_, _) => _cancel.Cancel();
        Shown += async (_, _) => await Run(songs, what);
    }

    private async Task Run(List<Track> songs, string what)
    {
        _status.Text = $"Looking up {songs.Count:N0} songs ({what}) in MusicBrainz, about one a second. You can close this window to stop.";
        ScreenReader.Speak(this, _status.Text, true);
        int notFound = 0;
        for (int i = 0; i < songs.Count; i++)
        {
            TagMatch? m;
            try { m = await AutoTag.LookUp(songs[i], _cancel.Token); }
            catch (OperationCanceledException) { return; }
            // After the await the window may have been closed; its controls must not be touched
            // then.
            if (IsDisposed) return;
            // Matches 85 or more start checked.
            if (m != null) { _matches.Add(m); _results.Items.Add(m.ToString(), m.Confidence >= 85); }
            else notFound++;
            _status.Text = $"{i + 1:N0} of {songs.Count:N0} looked up: {_matches.Count:N0} found, {notFound:N0} not found.";
            if ((i + 1) % 10 == 0) ScreenReader.Speak(this, $"{i + 1} of {songs.Count} looked up.");
        }
        _status.Text = $"Done: {_matches.Count:N0} found, {notFound:N0} not found. Matches 85% sure or more are checked. Check or uncheck, then press Save.";
        _save.Enabled = _matches.Count > 0;
        if (_results.Items.Count > 0) { _results.SelectedIndex = 0; _results.Focus(); }
        ScreenReader.Speak(this, _status.Text, true);
    }

    private void Save()
    {
        int saved = 0, failed = 0;
        // _matches and _results are filled together in Run, so their indexes line up.
        for (int i = 0; i < _matches.Count; i++)
        {
            if (!_results.GetItemChecked(i)) continue;
            var why = AutoTag.Write(_matches[i], _onlyMissing.Checked);
            if (why == null) saved++; else { failed++; Log.Write("Auto-tag: couldn't save " + _matches[i].Path + ": " + why); }
        }
        _status.Text = $"Saved the tags of {saved:N0} songs." + (failed > 0 ? $" {failed} couldn't be saved (a song that's playing can't be changed); the details are in log.txt." : "");
        ScreenReader.Speak(this, _status.Text, true);
    }
}
