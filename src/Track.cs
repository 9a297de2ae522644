namespace TalkCaster;

/// <summary>
/// One song: a file with its tags. Rows compare by reference, so the same song twice in the playlist
/// is two rows. Saved in library.json, so every property the library keeps is settable.
/// </summary>
public class Track
{
    public string Path { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public string Album { get; set; } = "";
    /// <summary>Zero when the length is not known.</summary>
    public TimeSpan Duration { get; set; }
    /// <summary>The file's LastWriteTimeUtc when it was read, so an unchanged file is not read again.</summary>
    public DateTime Modified { get; set; }
    /// <summary>The row's "don't play" tick.</summary>
    public bool Skip { get; set; }
    public bool FromAutomation { get; set; }

    /// <summary>"Artist - Title", or the title alone; the playlist file's #EXTINF text.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Display => Artist.Length > 0 ? Artist + " - " + Title : Title;

    public Track Copy() => (Track)MemberwiseClone();

    /// <summary>Every word, ignoring case, is in the artist, title, album or file name; no words match
    /// every song.</summary>
    public bool Matches(string[] words) => words.All(w =>
        Artist.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 ||
        Title.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 ||
        Album.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 ||
        System.IO.Path.GetFileName(Path).IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

    public override string ToString() => Duration > TimeSpan.Zero ? Display + ", " + FormatTime(Duration) : Display;

    public static readonly string[] Extensions = [".mp3", ".wav", ".m4a", ".aac", ".flac", ".wma", ".ogg"];

    public static bool IsAudio(string pathOrName) =>
        Extensions.Contains(System.IO.Path.GetExtension(pathOrName), StringComparer.OrdinalIgnoreCase);

    /// <summary>The tags of the file. Never throws: a file TagLib can't read is named from its file name.</summary>
    public static Track Read(string path)
    {
        DateTime modified = default;
        try
        {
            modified = File.GetLastWriteTimeUtc(path);
            using var file = TagLib.File.Create(path);
            string title = file.Tag.Title ?? "";
            return new Track
            {
                Path = path,
                Artist = file.Tag.JoinedPerformers ?? "",
                Title = title.Length > 0 ? title : System.IO.Path.GetFileNameWithoutExtension(path),
                Album = file.Tag.Album ?? "",
                Duration = file.Properties?.Duration ?? TimeSpan.Zero,
                Modified = modified,
            };
        }
        catch (Exception)
        {
            Track t = FromFileName(path);
            t.Modified = modified;
            return t;
        }
    }

    /// <summary>"Artist - Title.mp3" gives the artist and title; any other name is the title. No file access.</summary>
    public static Track FromFileName(string pathOrName)
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(pathOrName);
        int dash = name.IndexOf(" - ", StringComparison.Ordinal);
        return dash < 0
            ? new Track { Path = pathOrName, Title = name }
            : new Track { Path = pathOrName, Artist = name.Substring(0, dash), Title = name.Substring(dash + 3) };
    }

    /// <summary>m:ss, or h:mm:ss from an hour up; a negative span counts as zero.</summary>
    public static string FormatTime(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }
}

/// <summary>A jingle key: Control+1 to Control+0 and Control+Shift+1 to Control+Shift+0.</summary>
public class Cart
{
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public bool DuckMusic { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string Title => string.IsNullOrWhiteSpace(Name) ? System.IO.Path.GetFileNameWithoutExtension(Path) : Name;

    /// <summary>0-9 are Control+1 to Control+0, 10-19 the same with Shift, as the main window's keys.</summary>
    public static string KeyName(int i) => (i >= 10 ? "Control+Shift+" : "Control+") + (i % 10 + 1) % 10;
}

public enum SourceKind { Folder, PlaylistFile, Artist, Album, Song, WholeLibrary }

/// <summary>The order of the event window's "Repeat" list.</summary>
public enum ScheduleRepeat { EveryDay, ChosenDays, Once, Weekdays, Weekends }

/// <summary>The numbers are the rows of the event window's "What to do" list; PlayPlaylist shares row 0.</summary>
public enum ScheduleAction { PlayFile = 0, PlayFolder = 1, PlayCurrentFolder = 2, StopPlaying = 3, PlayPlaylist = 4 }

/// <summary>The order of the main window's "When the playlist ends" list.</summary>
public enum ListEndAction { Stop, StartAgain, RandomFromLibrary, LoopFromTop = StartAgain }

/// <summary>Saved by name.</summary>
public enum ProcessingMode { Off, Winamp, FmRadio, BuiltIn, None = Off }

public enum TalkStyle { Professional, Adult }

public enum ServerKind { Icecast, Shoutcast }

public enum AudioCodec { Mp3, Aac, Opus }

public enum MicMonitor { Off, Headphones, MainDevice }

/// <summary>Ids of features that are on unless the presenter turns them off; lower case like those in
/// <see cref="Features"/>.</summary>
public static class FeatureIds
{
    public const string FmServers = "fmservers";
    public const string Automation = "automation";
    public const string LineIn = "linein";
}

public static class UiFactory
{
    public static readonly Font HeadingFont = new(SystemFonts.MessageBoxFont.FontFamily, 12f, FontStyle.Bold);
}
