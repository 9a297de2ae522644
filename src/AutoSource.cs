using System.IO;
using System.Text.Json.Serialization;

namespace TalkCaster;

/// <summary>
/// One thing the automation plays from: a folder, a playlist file, an artist,
/// an album, one song, or the whole library.
/// </summary>
public class AutoSource
{
    /// <summary>
    /// Same, Signature and Copy each list these four properties; one added here
    /// must be added to all three, or copies and comparisons drop it.
    /// </summary>
    public SourceKind Kind { get; set; }
    public string Path { get; set; } = "";
    public string Artist { get; set; } = "";
    /// <summary>The album's name; for a song, the song's title.</summary>
    public string Album { get; set; } = "";

    /// <summary>
    /// A song made by ForSong keeps its title in Album; with no title, the file name without
    /// extension is shown.
    /// </summary>
    public override string ToString() => Kind switch
    {
        SourceKind.Folder => "Folder " + Path,
        SourceKind.PlaylistFile => $"Playlist file {System.IO.Path.GetFileName(Path)} ({System.IO.Path.GetDirectoryName(Path)})",
        SourceKind.Artist => "Artist " + Artist,
        SourceKind.Album => "Album " + Album + " by " + Artist,
        SourceKind.Song => "Song " + (Artist.Length > 0 ? Artist + " - " : "")
            + (Album.Length > 0 ? Album : System.IO.Path.GetFileNameWithoutExtension(Path)),
        SourceKind.WholeLibrary => "The whole library",
        _ => ""
    };

    /// <summary>Whether two sources name the same thing, ignoring case.</summary>
    public bool Same(AutoSource o) => Kind == o.Kind
        && string.Equals(Path, o.Path, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Artist, o.Artist, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Album, o.Album, StringComparison.OrdinalIgnoreCase);

    /// <summary>A source for one song.</summary>
    public static AutoSource ForSong(Track t) => new()
        { Kind = SourceKind.Song, Path = t.Path, Artist = t.Artist, Album = t.Title };
}

/// <summary>A named set of sources that play together, shuffled or in order.</summary>
public class SourceSet
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Copy builds a new list of new sources, so editing a copy's sources leaves the original set
    /// untouched.
    /// </summary>
    public List<AutoSource> Sources { get; set; } = new();
    /// <summary>
    /// Signature begins with this flag, so a set differs from its copy when only Shuffle changes. A
    /// shuffled set with one folder C:\Music gives "True|Folder:C:\Music::". Signature compares
    /// with case, unlike Same.
    /// </summary>
    public bool Shuffle { get; set; } = true;

    /// <summary>A copy that can be edited without changing the original until OK.</summary>
    public SourceSet Copy() => new()
    {
        Name = Name,
        Shuffle = Shuffle,
        Sources = Sources.Select(s => s.Copy()).ToList()
    };

    /// <summary>Everything the set holds but its name, in one string.</summary>
    [JsonIgnore]
    public string Signature =>
        $"{Shuffle}|" + string.Join("|",
            Sources.Select(s => $"{s.Kind}:{s.Path}:{s.Artist}:{s.Album}"));
}

internal static class AutoSourceExtensions
{
    /// <summary>A copy of a source, field by field.</summary>
    public static AutoSource Copy(this AutoSource s) => new()
    { Kind = s.Kind, Path = s.Path, Artist = s.Artist, Album = s.Album };
}
