using System.Windows.Forms.Automation;

namespace TalkCaster;

/// <summary>
/// The small CSV the caches and logs share: one record per line, commas separate columns, and a
/// value with a comma or a quote in it goes inside double quotes with the quote doubled.
/// </summary>
public static class Csv
{
    /// <summary>
    /// A quote opens quoting anywhere in a field and is dropped, and inside quotes "" gives one
    /// quote. An unclosed quote runs to the end of the line. For example, a,"b,c","d""e" gives a |
    /// b,c | d"e.
    /// </summary>
    public static List<string> Split(string line)
    {
        var fields = new List<string>();
        var cell = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cell.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        // The last field is always added, so n commas give n+1 fields, and an empty line gives one
        // empty field.
        fields.Add(cell.ToString());
        return fields;
    }

    /// <summary>
    /// Always quotes, even when not needed, and Split reads the result back unchanged.
    /// </summary>
    public static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}

/// <summary>
/// What a schedule event plays, and the small amount of arithmetic it needs.
/// </summary>
public class ScheduledEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public TimeSpan Time { get; set; } = new(20, 0, 0);
    public ScheduleRepeat Repeat { get; set; }
    public List<DayOfWeek> Days { get; set; } = new();
    public DateTime? Date { get; set; }
    public ScheduleAction Action { get; set; } = ScheduleAction.PlayFolder;
    public string Path { get; set; } = "";
    public bool Shuffle { get; set; } = true;
    public bool RightAway { get; set; }
    /// <summary>
    /// Whether the event replaces the rest of the playlist rather than adding to it.
    /// </summary>
    public bool ReplaceList { get; set; }
    public DateTime? LastRun { get; set; }     // so restarting the program never fires twice

    /// <summary>True if the event should run on the given calendar day.</summary>
    public bool RunsOn(DateTime day) => Repeat switch
    {
        ScheduleRepeat.EveryDay => true,
        ScheduleRepeat.Weekdays => day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
        ScheduleRepeat.Weekends => day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
        ScheduleRepeat.ChosenDays => Days.Contains(day.DayOfWeek),
        ScheduleRepeat.Once => Date?.Date == day.Date,
        _ => false,
    };

    /// <summary>True if this event is due now and has not already run at this time.</summary>
    public bool IsDue(DateTime now)
    {
        if (!Enabled || !RunsOn(now)) return false;
        var due = now.Date + Time;
        // Due from its time to just under five minutes after, so 20:00 gives 20:00:00 to 20:04:59.
        // An event at 23:58 is due only until midnight, because now.Date then moves on.
        if (now < due || now - due >= TimeSpan.FromMinutes(5)) return false;   // only within five minutes of its time
        // Runs once per due time, as long as LastRun is set at or after due when it runs.
        return LastRun is null || LastRun < due;
    }

    /// <summary>"8:00 PM" for a time of day.</summary>
    public static string TimeText(TimeSpan t) => DateTime.Today.Add(t).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Monday comes first: ((int)d + 6) % 7 maps Monday 1 to 0 and Sunday 0 to 6.
    /// </summary>
    public string RepeatText() => Repeat switch
    {
        ScheduleRepeat.EveryDay => "every day",
        ScheduleRepeat.Weekdays => "Monday to Friday",
        ScheduleRepeat.Weekends => "Saturday and Sunday",
        ScheduleRepeat.ChosenDays => Days.Count == 0 ? "no days chosen" :
            "on " + string.Join(", ", Days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString())),
        ScheduleRepeat.Once => "once on " + (Date?.ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "no date"),
        _ => "",
    };

    public string WhatText() => Action switch
    {
        ScheduleAction.PlayFile => "play " + System.IO.Path.GetFileName(Path),
        ScheduleAction.PlayFolder => "play folder " + Path + (Shuffle ? " shuffled" : " in order"),
        ScheduleAction.PlayCurrentFolder => "play folder " + System.IO.Path.GetDirectoryName(Path) + " again" + (Shuffle ? " shuffled" : " in order"),
        ScheduleAction.PlayPlaylist => "play playlist " + System.IO.Path.GetFileName(Path) + (Shuffle ? " shuffled" : ""),
        ScheduleAction.StopPlaying => "stop playing",
        _ => "",
    };

    public override string ToString()
    {
        string text = $"{TimeText(Time)} {RepeatText()}: {(Name.Length > 0 ? Name + ", " : "")}{WhatText()}";
        if (Action != ScheduleAction.StopPlaying) text += RightAway ? ", right away" : ", after the current song";
        if (ReplaceList && Action != ScheduleAction.StopPlaying) text += ", replaces the rest of the playlist";
        if (!Enabled) text += " (off)";
        return text;
    }

    /// <summary>
    /// The files this event plays, in the order it plays them. File, folder or playlist only — the
    /// caller deals with StopPlaying itself. A playlist contributes only the songs that are still
    /// there, and a folder that is empty is reported rather than played as silence.
    /// </summary>
    /// <param name="lookup">
    /// How to turn a path into a Track. When it is missing or gives nothing, the file's tags are read.
    /// </param>
    public List<Track> LoadTracks(Func<string, Track?>? lookup = null)
    {
        // StopPlaying and any other action give an empty list rather than an error.
        switch (Action)
        {
            case ScheduleAction.PlayFile:
                if (!File.Exists(Path)) throw new FileNotFoundException(Missing(Path));
                return new List<Track> { lookup?.Invoke(Path) ?? Track.Read(Path) };

            case ScheduleAction.PlayFolder:
            {
                if (!Directory.Exists(Path)) throw new DirectoryNotFoundException(Missing(Path));
                // Subfolders the account cannot open are skipped.
                var files = Directory.EnumerateFiles(Path, "*",
                        new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Where(Track.IsAudio).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
                if (files.Count == 0) throw new FileNotFoundException("The folder " + Path + " has no songs in it.");
                // Shuffling comes after the sort, so the unshuffled order is always the full path
                // order.
                if (Shuffle) files = files.OrderBy(_ => Random.Shared.Next()).ToList();
                return files.Select(f => lookup?.Invoke(f) ?? Track.Read(f)).ToList();
            }

            case ScheduleAction.PlayPlaylist:
            {
                if (!File.Exists(Path)) throw new FileNotFoundException(Missing(Path));
                // Missing songs are dropped without notice. A playlist that cannot be read still
                // throws from ReadM3u.
                var paths = Playlist.ReadM3u(Path).Where(File.Exists).ToList();
                if (paths.Count == 0) throw new FileNotFoundException("None of the songs in " + Path + " could be found.");
                if (Shuffle) paths = paths.OrderBy(_ => Random.Shared.Next()).ToList();
                return paths.Select(f => lookup?.Invoke(f) ?? Track.Read(f)).ToList();
            }

            case ScheduleAction.PlayCurrentFolder:
                return new ScheduledEvent { Action = ScheduleAction.PlayFolder, Path = System.IO.Path.GetDirectoryName(Path)!, Shuffle = Shuffle }.LoadTracks(lookup);

            default:
                return new List<Track>();
        }
    }

    /// <summary>A file that cannot be found may be on a drive that is not plugged in today.</summary>
    private static string Missing(string path)
    {
        // D:\Music\a.mp3 with no D: gives "Drive D: is not plugged in." A relative path has no
        // root and gets the plain message.
        string? drive = System.IO.Path.GetPathRoot(path);
        return string.IsNullOrEmpty(drive) || System.IO.Directory.Exists(drive)
            ? path + " was not found."
            : "Drive " + drive.TrimEnd('\\') + " is not plugged in.";
    }

    /// <summary>
    /// pm is only the default for text with no a or p suffix, and a suffix overrides it. A dot
    /// reads as a colon, so 8.30 is 8:30.
    /// </summary>
    public static bool TryParseTime(string text, bool pm, out TimeSpan time)
    {
        time = default;
        string s = text.Trim().ToLowerInvariant().Replace(".", ":");
        if (s.EndsWith("pm") || s.EndsWith("p")) { pm = true; s = s.TrimEnd('m').TrimEnd('p').Trim(); }
        else if (s.EndsWith("am") || s.EndsWith("a")) { pm = false; s = s.TrimEnd('m').TrimEnd('a').Trim(); }
        // Accepted forms are h:mm, three or four digits read as hmm or hhmm (830 is 8:30, 1430 is
        // 14:30), or an hour alone.
        int h; int m = 0;
        if (s.Contains(':'))
        {
            var parts = s.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m)) return false;
        }
        else if (s.Length is 3 or 4 && int.TryParse(s, out int hhmm)) { h = hhmm / 100; m = hhmm % 100; }
        else if (!int.TryParse(s, out h)) return false;
        if (h < 0 || h > 23 || m < 0 || m > 59) return false;
        // Any leading zero marks 24-hour time, so 08:00 stays 8:00 whatever pm says. 7:15 with pm
        // gives 19:15, 12a gives 0:00, and 12 with pm stays 12:00.
        if (h is >= 1 and <= 12 && !(s.Length == 4 && s.StartsWith("0")) && !s.StartsWith("0"))
        {
            // an hour from 1 to 12 takes am or pm; 0800 and hours past 12 are already 24-hour
            if (pm && h < 12) h += 12;
            if (!pm && h == 12) h = 0;
        }
        time = new TimeSpan(h, m, 0);
        return true;
    }

    /// <summary>
    /// On failure, date is still set to today.
    /// </summary>
    public static bool TryParseDate(string text, out DateTime date)
    {
        string s = text.Trim().ToLowerInvariant();
        date = DateTime.Today;
        if (s is "" or "today") return true;
        if (s == "tomorrow") { date = DateTime.Today.AddDays(1); return true; }
        // en-US order, so 8/9 is August 9.
        var us = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        if (DateTime.TryParse(s, us, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsed))
        {
            date = parsed.Date;
            // Without a four-digit year or two slashes, a past date moves a year on. After August
            // 9, 8/9 gives next August 9, while 8/9/24 is kept as given.
            if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"\d{4}") && s.Count(c => c == '/') != 2 && date < DateTime.Today)
                date = date.AddYears(1);   // "August 9th" means next August when August has passed
            return true;
        }
        return false;
    }
}

public static class Playlist
{
    /// <summary>A playlist line that marks the song below it to be skipped.</summary>
    public const string SkipMark = "#TALKCASTER-SKIP";

    /// <summary>
    /// The paths a playlist file marks to be skipped, so a rebuild can keep the mark as it rewrites
    /// the rest.
    /// </summary>
    public static HashSet<string> SkippedIn(string path)
    {
        var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing or unreadable file gives an empty set.
        try { foreach (var t in ReadEntries(path)) if (t.Skip) skipped.Add(t.Path); } catch (Exception) { }
        return skipped;
    }

    public static List<string> ReadM3u(string path)
    {
        string dir = System.IO.Path.GetDirectoryName(path) ?? "";
        var tracks = new List<string>();
        foreach (string raw in File.ReadAllLines(path))
        {
            // A byte order mark is stripped from every line, not only the first.
            string line = raw.Trim().TrimStart('\uFEFF');
            // #EXTINF lines and skip marks are ignored here.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                line = new Uri(line).LocalPath;
            // Relative lines resolve against the playlist's folder, so ..\Music\a.mp3 in
            // D:\Lists\x.m3u is D:\Music\a.mp3.
            tracks.Add(System.IO.Path.IsPathRooted(line) ? line : System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, line)));
        }
        return tracks;
    }

    /// <summary>
    /// A playlist's songs with enough of their tag attached to show on their own: #EXTINF gives the
    /// duration and the "Artist - Title" display text, so the contents can be listed without
    /// reading every file. ReadM3u gives the paths alone.
    /// </summary>
    public static List<Track> ReadEntries(string path)
    {
        string dir = System.IO.Path.GetDirectoryName(path) ?? "";
        var tracks = new List<Track>();
        string? extinf = null;
        bool skip = false;
        foreach (string raw in File.ReadAllLines(path))
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            // #EXTINF and the skip mark wait for the next path line, across blank and other
            // comment lines, and apply to that line only.
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase)) extinf = line[8..];
            else if (line == SkipMark) skip = true;
            else if (line.Length == 0 || line.StartsWith('#')) continue;
            else
            {
                if (line.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                    line = new Uri(line).LocalPath;
                string p = System.IO.Path.IsPathRooted(line) ? line : System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, line));
                var t = new Track { Path = p, Skip = skip };
                skip = false;
                int comma = extinf?.IndexOf(',') ?? -1;
                // comma > 0 needs a duration before the comma. Otherwise the title comes from the
                // file name.
                if (extinf is not null && comma > 0)
                {
                    // A duration of zero or less, such as -1, leaves Duration unset.
                    if (int.TryParse(extinf[..comma], out int secs) && secs > 0)
                        t.Duration = TimeSpan.FromSeconds(secs);
                    string shown = extinf[(comma + 1)..];
                    int dash = shown.IndexOf(" - ", StringComparison.Ordinal);
                    // Splits at the first " - ", so "A - B - C" gives artist A and title "B - C".
                    if (dash > 0) { t.Artist = shown[..dash]; t.Title = shown[(dash + 3)..]; }
                    else t.Title = shown;
                }
                else t.Title = System.IO.Path.GetFileNameWithoutExtension(p);
                tracks.Add(t);
                extinf = null;
            }
        }
        return tracks;
    }

    public static void WriteM3u(string path, IEnumerable<Track> tracks)
    {
        var lines = new List<string> { "#EXTM3U" };
        foreach (var t in tracks)
        {
            if (t.Skip) lines.Add(SkipMark);
            // Duration is cut to whole seconds, so 205.9 s is written as 205. The skip mark goes
            // first, and ReadEntries accepts the two lines in either order.
            lines.Add($"#EXTINF:{(int)t.Duration.TotalSeconds},{t.Display}");
            lines.Add(t.Path);
        }
        // UTF-8 without a byte order mark, overwriting the file.
        File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
    }
}

/// <summary>
/// Tells a screen reader about something new that is not reachable by moving the arrow keys.
/// </summary>
public static class ScreenReader
{
    /// <summary>
    /// Say something a person cannot otherwise find by hand. With <paramref name="interrupt"/> the
    /// message is marked important and replaces earlier ones still waiting. Must be called on the
    /// thread that owns the control.
    /// </summary>
    public static void Speak(Control target, string text, bool interrupt = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // The notification travels through the control's own provider, which only reaches the
        // form's provider if the control forwards there. A plain Control does not, so reaching
        // the form is what lets a screen reader announce it.
        Control owner = target.FindForm() ?? target;
        // Without a handle there is nothing to raise on, so nothing is said.
        if (owner.IsDisposed || !owner.IsHandleCreated) return;
        try
        {
            // Any failure here is swallowed and never reaches the caller.
            Raise(owner, text, interrupt);
        }
        // Mono's Windows Forms has no UI Automation: there the text goes to standard output, one
        // line each, standing in for the screen reader.
        catch (Exception e) when (e is TypeLoadException or MissingMethodException) { Console.WriteLine(text); }
        catch (Exception) { }
    }

    /// <summary>In its own method, so a missing UI Automation fails this call, inside Speak's try.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Raise(Control owner, string text, bool interrupt) =>
            owner.AccessibilityObject.RaiseAutomationNotification(
                AutomationNotificationKind.Other,
                interrupt ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.All,
                text);
}
