/*
 * Unzips music archives found under a music folder. Each zip goes into its own subfolder of
 * "TalkCaster Music", and only audio entries are extracted. A zip's key combines its full path,
 * size and write time. Keys are kept in a set that is loaded lazily from a text file in the data
 * folder and appended to as zips are marked. All access to that set goes through a lock.
 * ZipPickForm lets the announcer choose which zips to unzip and whether to add the songs to the
 * playlist.
 */
using System.IO.Compression;

namespace TalkCaster;

/// <summary>Lets the announcer pick which zip files to unzip, and whether the songs
/// go into the playlist too.</summary>
public sealed class ZipPickForm : SimpleDialog
{
    /// <summary>
    /// Indices of the selected rows, in list order.
    /// </summary>
    public List<int> Chosen => _list.SelectedIndices.Cast<int>().ToList();
    public bool AddToPlaylist { get; private set; }
    readonly ListBox _list = new() { Width = 640, Height = 260, SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true };

    public ZipPickForm(string title, IEnumerable<string> rows) : base(title, 720, 440)
    {
        Add("&Zip files (select the ones you need; Shift or Control with the arrows chooses several)", _list);
        foreach (string row in rows) _list.Items.Add(row);
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        // DialogResult.None keeps the button from closing the form before Done checks that
        // something is selected.
        Button unzip = AddButton("&Unzip the selected", DialogResult.None, null);
        unzip.Click += (_, _) => Done(false);
        AddButton("Unzip and add the songs to my &playlist", DialogResult.None, () => Done(true));
        Button cancel = AddButton("Cancel", DialogResult.Cancel, null);
        // Enter acts like "Unzip the selected", without adding to the playlist.
        AcceptButton = unzip;
        CancelButton = cancel;
    }

    void Done(bool add)
    {
        if (_list.SelectedIndices.Count == 0)
        {
            ScreenReader.Speak(this, "Select one or more zip files first.", true);
            return;
        }
        AddToPlaylist = add;
        DialogResult = DialogResult.OK;
        Close();
    }
}

/// <summary>Zip files of music. Zips found in the music folder are unzipped into a
/// "TalkCaster Music" folder inside it, one folder for each zip, and only the songs in
/// them are taken out. Which zips were unzipped is remembered in a list, so the same
/// zip is not unzipped again unless it changes.</summary>
public static class ZipMusic
{
    /// <summary>The folder inside the music folder that the zips are unzipped into.</summary>
    public const string FolderName = "TalkCaster Music";
    static readonly object Gate = new();
    /// <summary>
    /// Null until first use. After that it is the in-memory copy of the file at DonePath.
    /// </summary>
    static HashSet<string>? _done;
    static string DonePath => Path.Combine(Settings.DataFolder, "unzipped.txt");

    /// <summary>
    /// For an existing file the key is full path|length|write ticks, so a rewritten zip gets a new
    /// key and counts as not done. Any other string is used as the key as it stands.
    /// </summary>
    static string Key(string zipOrKey)
        => File.Exists(zipOrKey)
            ? $"{new FileInfo(zipOrKey).FullName}|{new FileInfo(zipOrKey).Length}|{new FileInfo(zipOrKey).LastWriteTimeUtc.Ticks}"
            : zipOrKey;

    static HashSet<string> DoneSet()
    {
        if (_done != null) return _done;
        _done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(DonePath))
                foreach (string line in File.ReadAllLines(DonePath))
                    if (line.Length > 0) _done.Add(line);
        }
        catch (Exception) { }
        return _done;
    }

    public static bool Done(string zipOrKey)
    {
        lock (Gate) return DoneSet().Contains(Key(zipOrKey));
    }

    public static void MarkDone(string zipOrKey)
    {
        lock (Gate)
        {
            string key = Key(zipOrKey);
            // A key already present returns early and isn't written again. If the append fails,
            // the key still counts as done in memory.
            if (!DoneSet().Add(key)) return;
            try
            {
                Directory.CreateDirectory(Settings.DataFolder);
                File.AppendAllLines(DonePath, [key]);
            }
            catch (Exception) { }
        }
    }

    public static List<string> FindZips(string root)
    {
        try
        {
            // The trailing separator makes the skip match only inside "TalkCaster Music", not a
            // sibling like "TalkCaster Music2".
            string skip = Path.Combine(root, FolderName) + Path.DirectorySeparatorChar;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
            return Directory.EnumerateFiles(root, "*.zip", options)
                .Where(f => !f.StartsWith(skip, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        catch (Exception) { return new List<string>(); }
    }

    public static string FolderFor(string zip)
    {
        // Removes invalid file-name characters. "12~~Best Of.zip" becomes "Best Of", since only
        // the text after the first "~~" is kept. An empty result becomes "Music".
        string name = string.Concat(Path.GetFileNameWithoutExtension(zip).Split(Path.GetInvalidFileNameChars())).Trim();
        int at = name.IndexOf("~~", StringComparison.Ordinal);
        if (at >= 0) name = name.Substring(at + 2);
        return name.Length != 0 ? name : "Music";
    }

    public static (string Folder, int Count) Unzip(string zip, string root)
        => UnzipTo(zip, Path.Combine(root, FolderName));

    public static (string Folder, int Count) UnzipTo(string zip, string parent)
    {
        string folder = Path.Combine(parent, FolderFor(zip));
        // A full path with one trailing separator, used as the prefix every extracted path must
        // start with.
        string inside = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int count = 0;
        using var archive = ZipFile.OpenRead(zip);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Entries ending in '/' are directories. Non-audio files are never extracted.
            if (entry.FullName.EndsWith('/') || !Track.IsAudio(entry.Name)) continue;
            string target = Path.GetFullPath(Path.Combine(folder, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // Skips any entry whose resolved path leaves the folder, such as "../x.mp3".
            if (!target.StartsWith(inside, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A file already there with the same length isn't extracted again, but it is still
            // counted.
            if (!File.Exists(target) || new FileInfo(target).Length != entry.Length)
                entry.ExtractToFile(target, true);
            count++;
        }
        return (folder, count);
    }
}
