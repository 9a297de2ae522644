using System.Text.Json;

namespace TalkCaster;

// The remembered library of songs, kept as a small cache file so TalkCaster never reads hundreds of
// tags when it opens. A background pass adds new files, drops deleted ones and refreshes changes.
public class Library : IDisposable
{
    private readonly object _gate = new();
    private Dictionary<string, Track> _tracks = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FileSystemWatcher> _watchers = [];
    private List<string> _folders = [];
    private CancellationTokenSource? _scan;
    private static string CachePath => Path.Combine(Settings.DataFolder, "library.json");
    // A copy of what the program knows about each folder of the tree: when it last changed and what
    // it holds.
    public sealed class FolderInfo
    {
        public DateTime Modified { get; set; }
        public List<string> Subfolders { get; set; } = new();
    }
    private Dictionary<string, FolderInfo> _index = new(StringComparer.OrdinalIgnoreCase);
    // A folder index kept beside the library: a library check skips every folder that has not changed, so it is
    // finished in almost no time however big the tree is.
    private static string FolderIndexPath => Path.Combine(Settings.DataFolder, "library-folders.json");
    public bool Loaded { get; private set; }
    public bool Checking { get; private set; }
    public bool Scanning { get; private set; }
    public int ScanDone { get; private set; }
    public int ScanTotal { get; private set; }
    public int Count { get { lock (_gate) return _tracks.Count; } }
    public event Action? Progress;              // scan status changed
    public event Action? Changed;               // the song list changed
    public event Action<List<Track>>? SongsAdded;   // new songs appeared on their own (watcher or check)
    public event Action<int, int>? CheckDone;       // news, then deletions, after a library check
    private static List<string> Clean(IEnumerable<string> folders)
        => folders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
    private static bool Under(string path, string root)
    {
        string trimmed = root.TrimEnd(Path.DirectorySeparatorChar);
        // A path counts as under a root only if a backslash follows the root's last letter, so
        // "D:\Music2\a.mp3" is not under "D:\Music", and the root itself is not under itself.
        // TrimEnd lets "D:\Music\" behave like "D:\Music".
        return path.Length > trimmed.Length && path[trimmed.Length] == Path.DirectorySeparatorChar &&
               path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase);
    }
    // The audio files and the subfolders right inside one folder; null if the folder can not be read.
    private static (List<(string Path, DateTime Modified)> Files, List<string> Subfolders)? ListFolder(string dir)
    {
        try
        {
            var files = new List<(string Path, DateTime Modified)>();
            var subs = new List<string>();
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
            foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options))
            {
                if (entry is DirectoryInfo sub)
                {
                    // Reparse points such as junctions and links are not followed, so a link back
                    // up the tree can not loop the walk.
                    if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) subs.Add(sub.FullName);
                }
                else if (Track.IsAudio(entry.FullName)) files.Add((entry.FullName, entry.LastWriteTimeUtc));
            }
            return (files, subs);
        }
        catch (Exception) { return null; }
    }
    private static DateTime FolderDate(string dir)
    {
        try { return Directory.GetLastWriteTimeUtc(dir); }
        catch (Exception) { return DateTime.MinValue; }
    }
    public void LoadCache()
    {
        try
        {
            if (File.Exists(CachePath))
            {
                var tracks = JsonSerializer.Deserialize<List<Track>>(File.ReadAllText(CachePath)) ?? new();
                var fresh = new Dictionary<string, Track>(tracks.Count, StringComparer.OrdinalIgnoreCase);
                // If a path appears twice in the file, the later entry wins.
                foreach (var t in tracks) fresh[t.Path] = t;
                lock (_gate) _tracks = fresh;
            }
        }
        catch (Exception ex) { Log.Write("Library cache could not be read: " + ex.Message); }
        try
        {
            if (File.Exists(FolderIndexPath))
            {
                var index = JsonSerializer.Deserialize<Dictionary<string, FolderInfo>>(File.ReadAllText(FolderIndexPath))
                            ?? new();
                // The index is rewrapped because the deserialised dictionary compares keys
                // case-sensitively.
                lock (_gate) _index = new(index, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex) { Log.Write("Library folder list could not be read: " + ex.Message); }
        Loaded = true;
    }
    // Saving the whole library is quick, but doing it once a second while a scan adds songs would still
    // spam the disk for thousands of writes. So saves are spaced: at most one straight after something
    // changes, and after that no more often than every half a minute until quiet returns.
    private readonly object _saveGate = new();
    private readonly object _fileGate = new();
    private bool _saveWanted, _saverRunning;

    /// <summary>
    /// The first request saves at once, and later ones at most every 30 s. For requests at 0 s, 5 s
    /// and 20 s, saves run at 0 s and 30 s, and the saver ends at 60 s when it finds nothing
    /// wanted.
    /// </summary>
    private void SaveCache()
    {
        lock (_saveGate)
        {
            _saveWanted = true;
            if (_saverRunning) return;
            _saverRunning = true;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                lock (_saveGate)
                {
                    // _saverRunning is cleared under the same lock that a new request takes. A
                    // request made at this moment is therefore either picked up by this loop or
                    // starts a fresh saver, and none is lost.
                    if (!_saveWanted) { _saverRunning = false; break; }
                    _saveWanted = false;
                }
                SaveCacheNow();
                await Task.Delay(30000);
            }
        });
    }

    private void SaveCacheNow()
    {
        // _fileGate keeps both cache writers and the deletes in Clear from running over the same
        // files at once.
        lock (_fileGate)
        {
            try
            {
                List<Track> all;
                // The values are copied under _gate so serialising and writing happen without
                // holding the library lock.
                lock (_gate) all = _tracks.Values.ToList();
                Directory.CreateDirectory(Settings.DataFolder);
                // Writing to .tmp first and then moving it over leaves the previous file whole if
                // writing fails.
                File.WriteAllText(CachePath + ".tmp", JsonSerializer.Serialize(all));
                File.Move(CachePath + ".tmp", CachePath, true);
            }
            catch (Exception ex) { Log.Write("Library cache could not be saved: " + ex.Message); }
        }
    }
    private void SaveIndex()
    {
        try
        {
            Dictionary<string, FolderInfo> index;
            lock (_gate) index = new(_index);
            Directory.CreateDirectory(Settings.DataFolder);
            lock (_fileGate)
            {
                File.WriteAllText(FolderIndexPath + ".tmp", JsonSerializer.Serialize(index));
                File.Move(FolderIndexPath + ".tmp", FolderIndexPath, true);
            }
        }
        catch (Exception ex) { Log.Write("Library folder list could not be saved: " + ex.Message); }
    }
    // Tidies the library to match the folders: new files (and folders) added, removed ones dropped and
    // changed files re-read. Quick because it only looks at what it is told to look at.
    public void CheckForNew(IEnumerable<string> folders)
    {
        _folders = Clean(folders);
        _scan?.Cancel();
        var cts = _scan = new CancellationTokenSource();
        Checking = true;
        Progress?.Invoke();
        _ = Task.Run(() =>
        {
            int added = 0, removed = 0;
            var newTracks = new List<Track>();
            bool finished = false;
            try
            {
                Dictionary<string, FolderInfo> old;
                // _index is only ever replaced whole and never changed in place, so this reference
                // stays a fixed snapshot after the lock is released.
                lock (_gate) old = _index;
                var present = _folders.Where(Directory.Exists).ToList();
                var index = new Dictionary<string, FolderInfo>(StringComparer.OrdinalIgnoreCase);
                var filesOf = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                var queue = new Stack<string>(present);
                while (queue.Count > 0)
                {
                    if (cts.IsCancellationRequested) return;
                    string dir = queue.Pop();
                    // Music folders that are listed twice or sit inside one another are walked
                    // only once.
                    if (index.ContainsKey(dir)) continue;
                    var now = FolderDate(dir);
                    // Both the MinValue from FolderDate and the 1601 date that GetLastWriteTimeUtc
                    // gives for a path it can not find fall below 1700. Such a folder is left out
                    // of the new index, unless it is remembered: then it is listed, or kept as it
                    // was when it can not be read, so a brief failure drops none of its songs.
                    if (now.Year < 1700 && !old.ContainsKey(dir)) continue;          // the drive is not reading back yet
                    // An unchanged folder date reuses the remembered subfolder list without
                    // listing the folder. Its files are not looked at, so a song edited in place
                    // is only re-read once its folder's date moves.
                    if (old.TryGetValue(dir, out var was) && was.Modified == now)
                    {
                        index[dir] = was;
                        foreach (string sub in was.Subfolders) queue.Push(sub);
                        continue;
                    }
                    var listed = ListFolder(dir);            // null if the folder can not be read
                    if (listed is null)
                    {
                        // Unreadable this time; remember it as it was, so it is tried again next time.
                        if (was != null) { index[dir] = was; foreach (string sub in was.Subfolders) queue.Push(sub); }
                        continue;
                    }
                    var (files, subs) = listed.Value;
                    index[dir] = new FolderInfo { Modified = now, Subfolders = subs };
                    foreach (string sub in subs) queue.Push(sub);
                    var here = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (path, modified) in files)
                    {
                        if (cts.IsCancellationRequested) return;
                        here.Add(path);
                        Track? tracked;
                        lock (_gate) tracked = _tracks.GetValueOrDefault(path);
                        if (tracked != null && tracked.Modified == modified) continue;   // unchanged
                        var track = Track.Read(path);
                        // The new track shows in the library at once. A re-read of a known path
                        // counts as neither new nor removed.
                        lock (_gate) _tracks[path] = track;
                        if (tracked == null) { added++; newTracks.Add(track); }
                    }
                    filesOf[dir] = here;
                }
                lock (_gate)
                {
                    // Take out the tracks that are gone: outside every music folder, or no longer in their folder.
                    // Songs on a music folder that is missing right now stay.
                    foreach (string path in _tracks.Keys.ToList())
                    {
                        string? inMusic = _folders.FirstOrDefault(f => Under(path, f));
                        string folder = Path.GetDirectoryName(path) ?? "";
                        // A song stays only if it lies under a music folder, and one of these
                        // holds: that music folder is missing right now, or its folder was listed
                        // this time and still holds the file, or its folder was skipped as
                        // unchanged but is still in the new index. A song whose folder has left
                        // the tree is dropped.
                        bool keep = inMusic != null && (!present.Contains(inMusic) ||
                                    (filesOf.TryGetValue(folder, out var held) ? held.Contains(path)
                                    : index.ContainsKey(folder)));
                        if (!keep) { _tracks.Remove(path); removed++; }
                    }
                    // Folders under a music folder that is missing right now stay in the remembered list.
                    foreach (var (dir, info) in old)
                        if (!index.ContainsKey(dir) && _folders.Any(f => !present.Contains(f) &&
                                (Under(dir, f) || string.Equals(dir, f, StringComparison.OrdinalIgnoreCase))))
                            index[dir] = info;
                    _index = index;
                }
                finished = true;
                if (added > 0 || removed > 0) SaveCache();
                SaveIndex();
            }
            catch (Exception ex) { Log.Write("Library check failed: " + ex.Message); }
            finally
            {
                // A run that was cancelled by a newer check, rescan or Clear leaves the flags,
                // events and watchers to whatever replaced it.
                if (!cts.IsCancellationRequested)
                {
                    Checking = Scanning = false;
                    Progress?.Invoke();
                    if (finished)
                    {
                        Log.Write($"Library check: {added} new, {removed} removed.");
                        CheckDone?.Invoke(added, removed);
                        if (newTracks.Count > 0) SongsAdded?.Invoke(newTracks);
                    }
                    // This fires even if the check failed partway, because songs may already have
                    // been written into _tracks one by one.
                    if (added > 0 || removed > 0) Changed?.Invoke();
                    Watch();
                }
            }
        });
    }
    public Track? Find(string path)
    {
        lock (_gate) return _tracks.GetValueOrDefault(path);
    }
    public List<Track> All() { lock (_gate) return _tracks.Values.ToList(); }
    public List<Track> Search(string text, int max = 500)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (_gate)
            return _tracks.Values.Where(t => t.Matches(words))
                .OrderBy(t => t.Artist, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
                .Take(max).ToList();
    }
    // Pulls a single folder in right away, so songs added while the program is running appear at once.
    private void AddFolderSongs(string folder)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(3000);   // let the drive finish copying
            bool any = false;
            foreach (string path in SafeFiles(folder, CancellationToken.None))
            {
                // Only paths not yet known are read here. A changed known file is left as it is.
                lock (_gate) if (_tracks.ContainsKey(path)) continue;
                var track = Track.Read(path);
                lock (_gate) _tracks[path] = track;
                any = true;
            }
            if (any) { SaveCache(); Changed?.Invoke(); }
        });
    }
    // Every audio file under a folder, stopping quietly where the folder can no longer be read.
    private static IEnumerable<string> SafeFiles(string folder, CancellationToken token)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System };
        IEnumerator<string> files;
        // The enumerator is driven by hand because C# does not allow yield return inside a try
        // that has a catch. Errors thrown while moving through the tree end the listing instead of
        // escaping.
        try { files = Directory.EnumerateFiles(folder, "*", options).GetEnumerator(); }
        catch (Exception) { yield break; }
        using (files)
        {
            while (!token.IsCancellationRequested)
            {
                bool more;
                try { more = files.MoveNext(); }
                catch (Exception) { yield break; }
                if (!more) yield break;
                if (Track.IsAudio(files.Current)) yield return files.Current;
            }
        }
    }
    /// <summary>
    /// ElementAt walks the values, so the cost grows with the library size.
    /// </summary>
    public Track? Random() { lock (_gate) return _tracks.Count == 0 ? null : _tracks.Values.ElementAt(System.Random.Shared.Next(_tracks.Count)); }

    // Reads the remembered library back and cleans it up to match the given music folders, in the
    // background, so the song list appears within a moment of opening the program.
    // The first run is a full find-and-read-everything scan. After that the library is kept as a copy of
    // the folders the program found last time, so finding out what has changed only has to ask each folder
    // how it looks now instead of walking the whole tree through network shares - and adding one new song
    // only reads that one file, because the files already recorded are left alone unless they look different.
    public void StartUp(IEnumerable<string> folders)
    {
        _folders = Clean(folders);
        _ = Task.Run(() =>
        {
            LoadCache();
            Loaded = true;
            Progress?.Invoke();
            Changed?.Invoke();
            bool remembered;
            // Both a folder index and songs are needed for the quick check. Otherwise a full scan
            // runs, or nothing at all when no music folder is set.
            lock (_gate) remembered = _index.Count > 0 && _tracks.Count > 0;
            if (remembered) CheckForNew(_folders);   // finds the new and takes out the gone, quickly
            else if (_folders.Count > 0) Rescan(_folders);
        });
    }
    public void Rescan(IEnumerable<string> folders)
    {
        _folders = Clean(folders);
        _scan?.Cancel();
        var cts = _scan = new CancellationTokenSource();
        Scanning = true; Checking = false; ScanDone = 0; ScanTotal = -1;  // -1 until the folders are all counted
        Progress?.Invoke();
        _ = Task.Run(() =>
        {
            try
            {
                Dictionary<string, Track> old;
                Dictionary<string, FolderInfo> oldIndex;
                lock (_gate) { old = new(_tracks, StringComparer.OrdinalIgnoreCase); oldIndex = _index; }
                var gone = _folders.Where(f => !Directory.Exists(f)).ToList();
                var found = new List<(string Path, DateTime Modified)>();
                var index = new Dictionary<string, FolderInfo>(StringComparer.OrdinalIgnoreCase);
                // One folder at a time, folder by folder: it is the network share that takes the time,
                // so listing them all up front before doing anything would just look frozen.
                var queue = new Stack<string>(_folders.Except(gone));
                while (queue.Count > 0)
                {
                    if (cts.IsCancellationRequested) return;
                    string dir = queue.Pop();
                    if (index.ContainsKey(dir)) continue;
                    var modified = FolderDate(dir);
                    var listed = ListFolder(dir);
                    if (listed is null) continue;   // can not be read
                    var (files, subs) = listed.Value;
                    index[dir] = new FolderInfo { Modified = modified, Subfolders = subs };
                    found.AddRange(files);
                    foreach (string sub in subs) queue.Push(sub);
                }
                if (cts.IsCancellationRequested) return;
                ScanTotal = found.Count;
                Progress?.Invoke();
                var fresh = new Dictionary<string, Track>(found.Count, StringComparer.OrdinalIgnoreCase);
                // Found songs are handed to the live list in batches of max(50, 1 %). For 20000
                // files that is every 200, and for 3000 files every 50.
                int every = Math.Max(50, found.Count / 100);
                var lastSave = DateTime.Now;
                var pending = new List<Track>();
                for (int n = 0; n < found.Count; n++)
                {
                    if (cts.IsCancellationRequested) return;
                    var (path, modified) = found[n];
                    if (old.TryGetValue(path, out var kept) && kept.Modified == modified)
                        fresh[path] = kept;
                    else
                    {
                        var track = Track.Read(path);
                        fresh[path] = track;
                        pending.Add(track);   // shared with the song list every so often
                    }
                    ScanDone = n + 1;
                    if (ScanDone % every == 0 || ScanDone == found.Count)
                    {
                        if (pending.Count > 0)
                        {
                            // Publishing in batches lets songs appear while the scan runs. Removed
                            // songs only leave at the swap below, because _tracks still holds the
                            // old entries until then.
                            lock (_gate) foreach (var t in pending) _tracks[t.Path] = t;
                            pending.Clear();
                        }
                        Progress?.Invoke();
                        // The throttled save may also run more often than this, but the scan asks
                        // for it at most once a minute.
                        if (DateTime.Now - lastSave > TimeSpan.FromMinutes(1)) { SaveCache(); lastSave = DateTime.Now; }
                    }
                }
                // Keep the songs and folders on music folders that are missing right now.
                foreach (var t in old.Values)
                    if (gone.Any(root => Under(t.Path, root))) fresh.TryAdd(t.Path, t);
                foreach (var (dir, info) in oldIndex)
                    if (gone.Any(root => Under(dir, root) || string.Equals(dir, root, StringComparison.OrdinalIgnoreCase))) index.TryAdd(dir, info);
                lock (_gate) { _tracks = fresh; _index = index; }
                SaveCache(); SaveIndex();
            }
            catch (Exception ex) { Log.Write("Library scan failed: " + ex.Message); }
            finally
            {
                if (!cts.IsCancellationRequested)
                {
                    Scanning = false; Progress?.Invoke(); Changed?.Invoke();
                    Watch();
                }
            }
        });
    }
    // The music folders that were there when the watchers were last set up.
    private string _watched = "";
    /// <summary>
    /// The joined string changes when a music folder appears or vanishes. The comparison depends on
    /// _folders keeping its order.
    /// </summary>
    private static string Present(IEnumerable<string> folders)
        => string.Join("|", folders.Where(Directory.Exists));

    // Looks again when a music folder has appeared or gone since the watchers were set up.
    public void CheckDrives()
    {
        if (Scanning || Checking || !Loaded) return;
        if (Present(_folders) != _watched) CheckForNew(_folders);
    }

    // Watch the music folders, so songs copied in afterwards show up on their own.
    private void Watch()
    {
        lock (_watchers)
        {
            _watched = Present(_folders);
            foreach (var old in _watchers) old.Dispose();
            _watchers.Clear();
            foreach (string folder in _folders.Where(Directory.Exists))
            {
                try
                {
                    var w = new FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    };
                    w.Created += (_, e) => FileArrived(e.FullPath);
                    // LastWrite also reports folders, so only audio paths are passed on.
                    w.Changed += (_, e) => { if (Track.IsAudio(e.FullPath)) FileArrived(e.FullPath); };
                    // A rename is handled as a removal plus an arrival. For a folder, FileGone
                    // drops everything under the old path and FileArrived reads the new one.
                    w.Renamed += (_, e) => { FileGone(e.OldFullPath); FileArrived(e.FullPath); };
                    w.Deleted += (_, e) => FileGone(e.FullPath);
                    w.Error += (_, _) =>
                    {
                        // Buffer overflow or similar: a watcher can stop telling the truth.
                        Log.Write("The music folder watcher missed some changes; use Library, Scan the music folders again if new songs are missing.");
                    };
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
                catch (Exception ex) { Log.Write("Can't watch " + folder + ": " + ex.Message); }
            }
        }
    }

    private readonly Dictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);
    private void FileArrived(string path)
    {
        if (Directory.Exists(path)) { AddFolderSongs(path); return; }
        if (!Track.IsAudio(path)) return;
        // Only the first path into an empty _pending starts a worker. Later arrivals just refresh
        // their time, so a file still being written keeps being put off.
        lock (_pending) { bool first = _pending.Count == 0; _pending[path] = DateTime.Now; if (!first) return; }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(1000);
                List<string> ready;
                lock (_pending) // wait until nothing new has appeared for a few seconds
                {
                    // A path is taken once nothing about it has happened for more than 3 s. The
                    // worker looks once a second.
                    ready = _pending.Where(p => DateTime.Now - p.Value > TimeSpan.FromSeconds(3)).Select(p => p.Key).ToList();
                    foreach (string p in ready) _pending.Remove(p);
                }
                bool changed = false;
                var added = new List<Track>();
                foreach (string path in ready)
                {
                    if (File.Exists(path))
                    {
                        // Opening while another process still holds the file for writing throws
                        // IOException. The path goes back into _pending with a new time and is
                        // tried again after another quiet spell.
                        try { using var s = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
                        catch (IOException) { lock (_pending) _pending[path] = DateTime.Now; continue; } // still copying
                        catch (Exception) { continue; }   // can not be opened at all, e.g. access denied: left out
                        var track = Track.Read(path);
                        bool fresh;
                        lock (_gate) { fresh = !_tracks.ContainsKey(path); _tracks[path] = track; }
                        if (fresh) added.Add(track);
                        changed = true;
                    }
                }
                if (changed) { SaveCache(); Changed?.Invoke(); }
                if (added.Count > 0) SongsAdded?.Invoke(added);
                // The worker stops under the same lock that FileArrived uses to decide whether to
                // start one, so a path added now is either seen here or starts a new worker.
                lock (_pending) { if (_pending.Count == 0) break; }
            }
        });
    }
    private void FileGone(string path)
    {
        bool changed;
        lock (_gate)
        {
            changed = _tracks.Remove(path);
            // The trailing backslash keeps siblings with longer names, such as "Rock2" next to
            // "Rock", from being removed.
            if (!changed) // a whole folder was removed
                foreach (string key in _tracks.Keys.Where(k => k.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToList())
                { _tracks.Remove(key); changed = true; }
        }
        if (changed) Changed?.Invoke();
    }
    public void Clear()
    {
        _scan?.Cancel();
        lock (_watchers) { foreach (var w in _watchers) w.Dispose(); _watchers.Clear(); }
        lock (_gate) { _tracks = new(StringComparer.OrdinalIgnoreCase); _index = new(StringComparer.OrdinalIgnoreCase); }
        _folders = new();
        lock (_saveGate) _saveWanted = false;   // an old save file must not bring the songs back
        Scanning = false; Checking = false; Loaded = true;
        lock (_fileGate)
        {
            foreach (string file in new[] { CachePath, FolderIndexPath })
                try { if (File.Exists(file)) File.Delete(file); } catch (Exception) { }
        }
        Changed?.Invoke();
    }
    // A library that has changed is written as it stands rather than held back till the timer comes round.
    public void Dispose()
    {
        _scan?.Cancel();
        lock (_watchers) { foreach (var w in _watchers) w.Dispose(); _watchers.Clear(); }
        bool wanted;
        lock (_saveGate) wanted = _saveWanted;
        // Only the cache is written here, straight away. A saver still waiting in its delay is not
        // waited for.
        if (wanted) SaveCacheNow();
    }
}
