/*
 * Finds Winamp's settings folders and the playlists listed in them. SettingsFolders checks the
 * Winamp folder under both program-files locations for a paths.ini redirect or a winamp.ini, then
 * adds the per-user application-data folder. Playlists reads the Media Library playlist indexes in
 * each of those folders, plus a playlist saved on close, and keeps only entries whose files exist.
 * Both results drop duplicate paths, ignoring case.
 */
namespace TalkCaster;

public static class Winamp
{
    /// <summary>
    /// Where Winamp keeps its settings: a folder named in paths.ini, the program folder when it holds
    /// winamp.ini, and the Winamp folder in the user's application data.
    /// </summary>
    public static List<string> SettingsFolders()
    {
        var dirs = new List<string>();
        var pf = new[]
        {
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ProgramFiles,
        };
        foreach (var pfold in pf)
        {
            var prog = Path.Combine(Environment.GetFolderPath(pfold), "Winamp");
            // A read failure in one program folder is ignored, so the other program folder and the
            // per-user folder are still checked.
            try
            {
                var paths = Path.Combine(prog, "paths.ini");
                if (File.Exists(paths))
                    foreach (var line in File.ReadAllLines(paths))
                    {
                        var t = line.Trim();
                        // The seven characters of "inidir=" are cut off, and each matching line
                        // adds a folder, not just the first one.
                        if (t.StartsWith("inidir=", StringComparison.OrdinalIgnoreCase))
                        {
                            var dir = ExpandFolder(t[7..].Trim(), prog);
                            if (Directory.Exists(dir)) dirs.Add(dir);
                        }
                    }
                if (File.Exists(Path.Combine(prog, "winamp.ini"))) dirs.Add(prog);
            }
            catch (Exception) { }
        }
        // Added unconditionally; the final filter drops it when it does not exist.
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Winamp"));
        return dirs.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Winamp paths may use environment variables or a {number} form naming a special Windows folder.</summary>
    private static string ExpandFolder(string dir, string prog)
    {
        // Environment variables are expanded first, so %APPDATA%\Winamp becomes a full path.
        dir = Environment.ExpandEnvironmentVariables(dir);
        if (dir.StartsWith('{'))
        {
            var close = dir.IndexOf('}');
            if (close > 0 && int.TryParse(dir[1..close], out var id))
            {
                // Only 26, 28 and 5 are mapped, and any other number gives an empty prefix
                // followed by the rest of the path; for example, {26}\Winamp becomes the
                // application-data folder followed by \Winamp.
                var folder = id switch
                {
                    26 => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    28 => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    5 => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    _ => "",
                };
                dir = folder + dir[(close + 1)..];
            }
        }
        // Relative results are resolved against the program folder that holds paths.ini.
        return Path.IsPathRooted(dir) ? dir : Path.GetFullPath(Path.Combine(prog, dir));
    }

    /// <summary>
    /// The playlists in Winamp's Media Library, plus a playlist written when Winamp closes.
    /// </summary>
    public static List<WinampPlaylist> Playlists(IEnumerable<string>? folders = null)
    {
        var found = new List<WinampPlaylist>();
        foreach (var dir in folders ?? SettingsFolders())
        {
            var ml = Path.Combine(dir, "Plugins", "ml");
            // The index may sit in the ml folder or in its playlists subfolder, and both are read
            // when present.
            foreach (var index in new[] { Path.Combine(ml, "playlists.xml"), Path.Combine(ml, "playlists", "playlists.xml") })
            {
                if (!File.Exists(index)) continue;
                try
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.Load(index);
                    foreach (System.Xml.XmlElement e in doc.GetElementsByTagName("playlist"))
                    {
                        var file = e.GetAttribute("filename");
                        var title = e.GetAttribute("title");
                        if (file.Length == 0) continue;
                        // Relative names are looked for under ml\playlists first, then beside the
                        // index file.
                        if (!Path.IsPathRooted(file))
                        {
                            var deep = Path.Combine(ml, "playlists", file);
                            file = File.Exists(deep) ? deep : Path.Combine(Path.GetDirectoryName(index)!, file);
                        }
                        if (!File.Exists(file)) continue;
                        // A missing or non-numeric songs attribute leaves the count at 0.
                        int.TryParse(e.GetAttribute("songs"), out var songs);
                        found.Add(new WinampPlaylist(title.Length > 0 ? title : Path.GetFileNameWithoutExtension(file), file, songs));
                    }
                }
                catch (Exception ex) { Log.Write("Winamp playlists: " + ex.Message); }
            }
            // Only the first saved file over 20 bytes is listed; smaller files are treated as
            // empty.
            foreach (var saved in new[] { "winamp.m3u8", "Winamp.m3u" })
            {
                var file = Path.Combine(dir, saved);
                if (File.Exists(file) && new FileInfo(file).Length > 20)
                {
                    found.Add(new WinampPlaylist("Winamp's current playlist (saved when Winamp closes)", file, 0));
                    break;
                }
            }
        }
        // The first entry for each path wins, so a Media Library title beats the saved-playlist
        // label.
        return found.GroupBy(r => r.File, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    }

    public static int CountSongs(string file)
    {
        // Any read error counts as zero songs.
        try { return Playlist.ReadM3u(file).Count; }
        catch (Exception) { return 0; }
    }

    public record WinampPlaylist(string Title, string File, int Songs);
}
