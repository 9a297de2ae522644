namespace TalkCaster;

/// <summary>
/// Chooses what automation plays next. Every source given to it — a whole library, one or
/// several artists, a list of albums, whole folders, single songs, playlists — is expanded into
/// one pool, and the pool is what gets played. The pools are forgotten whenever the library
/// changes, so new songs are part of the rotation with no list to maintain.
/// </summary>
public sealed class Rotation
{
    private readonly Library _library;
    private readonly Dictionary<string, List<Track>> _pools = new();
    /// <summary>
    /// Positions survive Invalidate, so an in-order set resumes at the same index even after its
    /// pool is rebuilt.
    /// </summary>
    private readonly Dictionary<string, int> _positions = new();
    private readonly Dictionary<string, DateTime> _songPlayed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _artistPlayed = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>Don't repeat an artist more often than this, so one artist does not dominate.</summary>
    public int ArtistGapMinutes { get; set; } = 30;

    /// <summary>Don't repeat a song more often than this.</summary>
    public int SongGapHours { get; set; } = 4;

    public Rotation(Library library)
    {
        _library = library;
        library.Changed += Invalidate;
    }

    /// <summary>Forget the expanded pools, so newly added songs are picked up.</summary>
    public void Invalidate()
    {
        lock (_gate) _pools.Clear();
    }

    /// <summary>
    /// Remember that a song has been played, whoever played it, so the rotation does not pick the
    /// song or its artist again too soon.
    /// </summary>
    public void MarkPlayed(Track t, DateTime? when = null)
    {
        DateTime at = when ?? DateTime.Now;
        lock (_gate)
        {
            _songPlayed[t.Path] = at;
            // An empty artist is never recorded, and artist() in Next always lets such tracks
            // through.
            if (t.Artist.Length > 0) _artistPlayed[t.Artist] = at;
        }
    }

    /// <summary>
    /// Bring the gaps forward from the play history, for a new session, so songs played shortly
    /// before the program last closed are not picked again straight away.
    /// </summary>
    public void LoadHistory()
    {
        // A failure stops the reading, but rows already marked stay marked.
        try
        {
            // At least one hour back, even when SongGapHours is zero or less. Older rows are
            // skipped for artists too.
            DateTime since = DateTime.Now.AddHours(-Math.Max(SongGapHours, 1));
            // Last month's file is read as well, so a window that crosses the month is covered. At
            // 01:00 on the 1st with a 4-hour gap, the rows from 21:00 on are in the previous file.
            foreach (string file in new[] { DateTime.Now.AddMonths(-1), DateTime.Now }
                .Select(d => Path.Combine(Settings.DataFolder, $"played-{d:yyyy-MM}.csv")).Where(File.Exists))
            {
                // The first line is skipped as a header.
                foreach (string line in File.ReadLines(file).Skip(1))
                {
                    var f = Csv.Split(line);
                    // Columns used are 0 date, 1 time, 2 artist, 3 title and 6 path. Short or
                    // unparsable rows are skipped.
                    if (f.Count < 7 || !DateTime.TryParse(f[0] + " " + f[1], out var played) || played < since)
                        continue;
                    // The last row read for a path or artist wins, whatever its time.
                    MarkPlayed(new Track { Artist = f[2], Title = f[3], Path = f[6] }, played);
                }
            }
        }
        catch (Exception ex) { Log.Write("Played-song history could not be read: " + ex.Message); }
    }

    /// <summary>The pool for a set of sources, expanding each source exactly once.</summary>
    public List<Track> Pool(SourceSet set)
    {
        string key = set.Signature;
        // Expansion runs outside the lock, so two callers may both expand the same set, and the
        // later store wins.
        lock (_gate) if (_pools.TryGetValue(key, out var cached)) return cached;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pool = new List<Track>();
        // The first source to add a path decides its place and its Track. Later duplicates are
        // dropped.
        void Add(Track t) { if (seen.Add(t.Path)) pool.Add(t); }

        List<Track>? all = null;
        // The library is listed at most once per expansion, and only if some source needs it.
        List<Track> Everything() => all ??= _library.All();

        foreach (var s in set.Sources)
        {
            // A source that throws is logged and left out. The rest are still pooled, and the pool
            // is cached without it until the next Invalidate.
            try
            {
                switch (s.Kind)
                {
                    case SourceKind.WholeLibrary:
                        foreach (var t in Everything()) Add(t);
                        break;
                    case SourceKind.Artist:
                        foreach (var t in Everything().Where(t => t.Artist.Equals(s.Artist, StringComparison.OrdinalIgnoreCase))) Add(t);
                        break;
                    case SourceKind.Album:
                        // An album source with no artist matches that album under any artist.
                        foreach (var t in Everything().Where(t => t.Album.Equals(s.Album, StringComparison.OrdinalIgnoreCase)
                                                               && (s.Artist.Length == 0 || t.Artist.Equals(s.Artist, StringComparison.OrdinalIgnoreCase)))) Add(t);
                        break;
                    case SourceKind.Song:
                        if (File.Exists(s.Path)) Add(_library.Find(s.Path) ?? Track.FromFileName(s.Path));
                        break;
                    case SourceKind.PlaylistFile:
                        if (File.Exists(s.Path))
                            foreach (var t in Playlist.ReadEntries(s.Path)) Add(_library.Find(t.Path) ?? t);
                        break;
                    case SourceKind.Folder:
                        if (Directory.Exists(s.Path))
                        {
                            // Exactly one trailing backslash, so C:\Music does not also match
                            // C:\Music2.
                            string root = s.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            var indexed = Everything().Where(t => t.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList();
                            // The disk is scanned only when the library holds nothing under the
                            // folder. With any indexed song there, unindexed files are left out.
                            if (indexed.Count > 0)
                                foreach (var t in indexed.OrderBy(t => t.Path, StringComparer.OrdinalIgnoreCase)) Add(t);
                            else
                                foreach (var file in Directory.EnumerateFiles(s.Path, "*", new EnumerationOptions
                                    { RecurseSubdirectories = true, IgnoreInaccessible = true })
                                    .Where(Track.IsAudio).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                                    Add(Track.FromFileName(file));
                        }
                        break;
                }
            }
            catch (Exception ex) { Log.Write($"Automation source {s} could not be read: {ex.Message}"); }
        }

        // An empty pool is cached too.
        lock (_gate) _pools[key] = pool;
        return pool;
    }

    public int Count(SourceSet set) => Pool(set).Count;

    /// <summary>
    /// Reports only a pool that is already expanded, and never expands one.
    /// </summary>
    public bool TryCount(SourceSet set, out int count)
    {
        lock (_gate)
        {
            if (_pools.TryGetValue(set.Signature, out var pool)) { count = pool.Count; return true; }
            count = 0; return false;
        }
    }

    /// <summary>True if the song has been played within the given number of hours, whoever played it.</summary>
    public bool PlayedWithin(string path, double hours)
    {
        lock (_gate)
            return _songPlayed.TryGetValue(path, out var played) && DateTime.Now - played < TimeSpan.FromHours(hours);
    }

    /// <summary>
    /// The next track to automate. <paramref name="avoid"/> is the tracks already lined up; they are
    /// passed over while another song can be chosen.
    /// </summary>
    public Track? Next(SourceSet set, IEnumerable<Track>? avoid = null)
    {
        var pool = Pool(set);
        if (pool.Count == 0) return null;
        var now = DateTime.Now;
        var waiting = new HashSet<string>(avoid?.Select(t => t.Path) ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Strictly greater, so a song exactly at the gap still waits.
        bool song(Track t) { lock (_gate) return !waiting.Contains(t.Path) && (!_songPlayed.TryGetValue(t.Path, out var p) || now - p > TimeSpan.FromHours(SongGapHours)); }
        bool artist(Track t) { lock (_gate) return t.Artist.Length == 0 || !_artistPlayed.TryGetValue(t.Artist, out var p) || now - p > TimeSpan.FromMinutes(ArtistGapMinutes); }

        Track? pick = null;
        // In order ignores both gaps and avoid, and only passes over files that are gone.
        if (!set.Shuffle)
        {
            // In order, carrying on where the last pick left off.
            int i;
            lock (_gate) i = _positions.GetValueOrDefault(set.Signature);
            for (int n = 0; n < pool.Count && pick is null; n++)
            {
                var t = pool[(i + n) % pool.Count];
                // A stored position may exceed a pool that has shrunk, and the modulo keeps it in
                // range. If no file exists, the position stays where it was.
                if (File.Exists(t.Path)) { pick = t; i = (i + n + 1) % pool.Count; }
            }
            lock (_gate) _positions[set.Signature] = i;
        }
        else
        {
            // Each condition is looser than the one before: both gaps, then the song gap only,
            // then just not lined up, then anything, even a lined-up song.
            Func<Track, bool>[] conditions = { t => song(t) && artist(t), t => song(t), t => !waiting.Contains(t.Path), _ => true };
            foreach (var condition in conditions)
            {
                // Prefer a blind try of the whole pool, sampling only the tracks that can be chosen.
                for (int n = 0; n < 60 && pick is null; n++)
                {
                    // 60 draws, with replacement.
                    var t = pool[Random.Shared.Next(pool.Count)];
                    if (condition(t) && File.Exists(t.Path)) pick = t;
                }
                if (pick is not null) break;
                // Fall back to filtering only for a pool dominated by unavailable rows.
                var preferred = pool.Where(condition).ToList();
                // Only 30 matching tracks are checked on disk. If none of them exists, the next
                // condition is tried.
                foreach (var t in preferred.OrderBy(_ => Random.Shared.Next())
                    .Take(30))
                    if (File.Exists(t.Path)) { pick = t; break; }
                if (pick is not null) break;
            }
        }
        if (pick is null) return null;

        // The library's Track is preferred. A track outside it with no duration and no album has
        // its tags read from the file.
        var own = _library.Find(pick.Path) ?? (pick.Duration == TimeSpan.Zero && pick.Album.Length == 0 ? Track.Read(pick.Path) : pick);
        // FromAutomation is set on the result of Copy(), not on the pooled track.
        var copy = own.Copy(); copy.FromAutomation = true;
        return copy;
    }
}
