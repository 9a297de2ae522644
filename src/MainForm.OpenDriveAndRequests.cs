// TalkCaster's main window and controller.
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace TalkCaster;

public sealed partial class MainForm : Form, IRemoteHost
{
    private async Task AddUnzippedToPlaylist(List<string> folders)
    {
        // Enumerated off the UI thread. Songs are sorted within each folder, and the folders keep
        // the order given.
        var songs = await Task.Run(() => folders.Where(Directory.Exists)
            .SelectMany(f => Directory.EnumerateFiles(f, "*",
                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Where(Track.IsAudio).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            .ToList());
        if (songs.Count == 0) return;
        // When busy, the songs found are dropped.
        if (!StartBusy()) return;
        try
        {
            var tracks = await ReadTracksAsync(songs, "Adding the unzipped songs");
            AppendSongsAndSelectLast(tracks);
            Say($"{tracks.Count} {(tracks.Count == 1 ? "song" : "songs")} added to the playlist." +
                (_deck == null ? " Press F5 to play." : ""), false);
        }
        finally { _busy = false; }
    }

    // Unzipping the OpenDrive album files.
    internal async Task<string> UnzipFromOpenDriveAsync(OpenDriveClient client,
        IReadOnlyList<OpenDriveClient.FileItem> zips, bool addToPlaylist)
    {
        // Always into the albums folder.
        string target = OpenDriveAlbumsFolder();
        int done = 0, songs = 0;
        var problems = new List<string>();
        var outFolders = new List<string>();
        foreach (var z in zips)
        {
            // The size is part of the key, so a file with the same id but a new size is unzipped
            // again.
            string zipKey = "opendrive:" + z.Id + ":" + z.Size;
            string already = Path.Combine(target, ZipMusic.FolderFor(z.Name));
            // The marker alone isn't enough, because the old-album sweep deletes folders. If the
            // folder is gone, the album is downloaded and unzipped again.
            if (ZipMusic.Done(zipKey) && Directory.Exists(already))
            {
                outFolders.Add(already);
                continue;   // already unzipped, and still here - don't redo it
            }
            string zipPath;
            (string folder, int files) r;
            try
            {
                zipPath = await client.DownloadAsync(z);
                // A new album folder gets a marker: the folder's own date is when the
                // copy ran, not when the album was made.
                bool isNew = !Directory.Exists(already);
                r = await Task.Run(() => ZipMusic.UnzipTo(zipPath, target));
                if (isNew) NoteOpenDriveAlbum(r.folder);
                // Marked only after a successful unzip, so a failed album is tried again next
                // time.
                ZipMusic.MarkDone(zipKey);
                // Don't leave the .zip behind.
                try { File.Delete(zipPath); } catch (Exception) { }
                outFolders.Add(r.folder);
                done++;
                songs += r.files;
            }
            catch (Exception e)
            {
                Log.Write("OpenDrive unzip " + z.Name + ": " + e.Message);
                problems.Add(z.Name);
            }
        }
        if (songs > 0)
        {
            // Compared with a trailing backslash, so D:\Music2 doesn't count as inside D:\Music.
            // The target is added only when no music folder already holds it.
            if (!_settings.MusicFolders.Any(f =>
                (target + Path.DirectorySeparatorChar).StartsWith(f.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                _settings.MusicFolders.Add(target);
                _settings.Save();
            }
            _library.CheckForNew(_settings.MusicFolders);
        }
        if (addToPlaylist) await AddUnzippedToPlaylist(outFolders);
        // Empty when nothing was unzipped and nothing failed, as when every album was already
        // there.
        return (songs > 0 ? $"Unzipped {songs:N0} {(songs == 1 ? "song" : "songs")} from {done} zip {(done == 1 ? "file" : "files")} into {target}. They're being added to the library." : "")
               + (problems.Count > 0 ? " Couldn't unzip " + string.Join(", ", problems) + "." : "");
    }

    // The listeners' request page.
    // Requests follow the station's automation sources (or its whole library).
    private List<Track> RequestableSongs() => _settings.RequestsFromSourcesOnly
        ? _rotation.Pool(_settings.AutomationSources)
        : _library.All();

    private void MapSongIds(List<Track> songs)
    {
        _songIds.Clear();
        foreach (var t in songs) _songIds[OnlineRequests.SongId(t.Path)] = t.Path;
    }

    // Sent when it changes and once in a while, so the page's list is there even with
    // no local change to discover.
    private async void SendSongList(bool force, bool speak)
    {
        if (!_settings.OnlineRequests || _settings.OnlineStation.Length == 0 || _sendingSongs) return;
        _sendingSongs = true;
        List<Track> songs;
        try
        {
            var built = await Task.Run(() =>
            {
                var list = RequestableSongs();
                var map = new Dictionary<string, string>();
                // Two paths with the same id leave the last one in the map.
                foreach (var t in list) map[OnlineRequests.SongId(t.Path)] = t.Path;
                return (list, map);
            });
            songs = built.list;
            // A whole new map replaces the old one, so lookups never see a half-built map.
            _songIds = built.map;
        }
        catch (Exception e) { Log.Write("Online requests, song list: " + e.Message); _sendingSongs = false; return; }
        _sendingSongs = false;
        if (songs.Count == 0)
        {
            if (speak) Say("There are no songs to send yet. Add music folders, or automation sources.", true);
            return;
        }
        // Only the count, the setting and the first and last paths are compared. A change in the
        // middle with the same ends goes unnoticed until the 24-hour resend.
        string signature = $"{songs.Count}|{_settings.RequestsFromSourcesOnly}|{songs[0].Path}|{songs[^1].Path}";
        if (!force && signature == _songsSignature && DateTime.Now - _songsSent < TimeSpan.FromHours(24)) return;
        _sendingSongs = true;
        if (speak) Say($"Sending {songs.Count:N0} songs to your request page.", true);
        int count = await OnlineRequests.SendSongs(_settings, songs);
        _sendingSongs = false;
        // A negative count means the send failed. The signature isn't recorded, so the next call
        // tries again.
        if (count >= 0) { _songsSignature = signature; _songsSent = DateTime.Now; }
        if (speak) Say(count >= 0 ? $"Your request page has {count:N0} songs." : "The song list couldn't be sent. The details are in log.txt.", true);
    }

    // Asks the server for new requests.
    private async void PollOnlineRequests()
    {
        if (!_settings.OnlineRequests || _settings.OnlineStation.Length == 0 || _polling) return;
        _polling = true;
        try
        {
            // Runs on the first poll (0 % 40 is 0) and then on every 40th. The signature check
            // keeps it from resending an unchanged list.
            if (_pollCount++ % 40 == 0) SendSongList(false, false); // in case the list is missing
            // A snapshot of the blocks being sent. Only these are cleared after a successful poll.
            // Ids added during the await, or all of them after a failed poll (null), go with the
            // next poll.
            var blocking = _blockOnServer.ToList();
            var incoming = await OnlineRequests.Poll(_settings, _deck?.Track.Display ?? "", true,
                PendingRequests(), blocking);
            if (incoming == null) return;
            _blockOnServer.RemoveAll(blocking.Contains);
            // Unblock everyone, once.
            if (_settings.RequestsClearBlocks)
            {
                // Cleared and saved first, so the unblock happens once.
                _settings.RequestsClearBlocks = false;
                _settings.Save();
                _blockedIps.Clear();
                Say("Every blocked listener can request songs again.", false);
            }
            foreach (var r in incoming)
            {
                // The map may be stale after library changes, so an unknown id rebuilds it once
                // before giving up.
                if (!_songIds.TryGetValue(r.Sid, out var p)) { MapSongIds(RequestableSongs()); _songIds.TryGetValue(r.Sid, out p); }
                if (p == null || !File.Exists(p)) { Log.Write("Online request for a song no longer here: " + r.Artist + " - " + r.Title); continue; }
                TakeRequest(p, r.Name, r.Message, true, r.Location ?? "", r.Id);
            }
        }
        finally { _polling = false; }
    }

    // A request as it comes in, whatever the place it came from.
    private void TakeRequest(string path, string from, string message, bool online,
        string location = "", long serverId = 0)
    {
        var song = _library.Find(path) ?? Track.Read(path);
        // Control characters are stripped, since the name is spoken, logged and put into playlist
        // titles.
        from = new string(from.Where(c => !char.IsControl(c)).ToArray());
        var req = new SongRequest { Id = ++_requestId, Path = path, Display = song.Display,
            From = from, Message = message, Online = online, Location = location,
            ServerId = serverId };
        Log.Write($"Request{(online ? " (online)" : "")}: {req}");
        string who = (from.Length > 0 ? " from " + from : "") + (location.Length > 0 ? " in " + location : "");
        string said = message.Length > 0 ? " Message: " + message + "." : "";
        if (_settings.RequestsAutoAdd)
        {
            InsertRequest(req, _settings.RequestPlaceAt);
            Say($"Request{who}: {song.Display}. It plays {PlaceName(_settings.RequestPlaceAt)}.{said}", false);
            return;
        }
        _requests.Add(req);
        Say($"New request{who}: {song.Display}.{said} Control+Shift+Q shows the requests.", false);
    }

    // Block a listener, wherever their request has come from: queued or online.
    private string BlockListener(SongRequest r)
    {
        _requests.Remove(r);
        if (r.Online && r.ServerId > 0)
        {
            _blockOnServer.Add(r.ServerId);   // sent to the server with the next poll
            // If a poll is already running, this returns at once, and the block goes with the
            // following poll.
            PollOnlineRequests();             // which runs now
        }
        else _blockedIps.Add(r.Ip);
        Log.Write($"Blocked the listener behind: {r}");
        return "Blocked " + (r.From.Length > 0 ? r.From : "that listener") +
               ". They can't request any more songs. Their request was turned down.";
    }

    // The songs the requests ask for, at most 25, for the request page: those in the
    // playlist after the one on now, then those not added yet.
    private List<string> PendingRequests()
    {
        var queue = new List<string>();
        // Starts at index 0 when nothing is current. Playlist requests and queued ones share the
        // cap of 25.
        for (int i = Math.Max(0, _current + 1); i < _list.Count && queue.Count < 25; i++)
        {
            string title = _list[i].Title;
            // InsertRequest marks a request with this suffix in the title, and it's parsed back
            // here. "Blue (request from X)" gives "Blue, for X"; "Blue (request)" gives just
            // "Blue".
            int at = title.IndexOf(" (request", StringComparison.Ordinal);
            if (at < 0) continue;
            string who = title[at..].Trim(' ', '(', ')').Replace("request from ", "", StringComparison.Ordinal).Replace("request", "", StringComparison.Ordinal).Trim();
            string song = (_list[i].Artist.Length > 0 ? _list[i].Artist + " - " : "") + title[..at];
            queue.Add(who.Length > 0 ? song + ", for " + who : song);
        }
        foreach (var r in _requests.Take(25 - queue.Count))
            queue.Add(r.From.Length > 0 ? r.Display + ", for " + r.From : r.Display);
        return queue;
    }

    // Where a request goes: next, second to fifth, or at the end of the playlist.
    private static string PlaceName(int place) => place switch
    {
        1 => "next",
        2 => "second",
        3 => "third",
        4 => "fourth",
        5 => "fifth",
        _ => "at the end of the playlist"
    };

    private void InsertRequest(SongRequest r, int place)
    {
        // A copy, so the request suffix doesn't change the library's own track.
        var song = (_library.Find(r.Path) ?? Track.Read(r.Path)).Copy();
        song.Title += " (request" + (r.From.Length > 0 ? " from " + r.From : "") + ")";
        int at;
        if (place <= 0) at = _list.Count;
        else if (place == 1)
        {
            at = _current + 1;
            while (at < _list.Count && _list[at].Title.Contains(" (request", StringComparison.Ordinal)) at++;
        }
        else at = Math.Min(_list.Count, _current + place);
        // With no current song (-1), "next" would be index 0.
        Insert(Math.Max(0, at), [song], false);
    }

    // The folder unzipped OpenDrive albums go into: the folder named in Settings, or
    // else a folder inside the music folder.
    internal string OpenDriveAlbumsFolder()
    {
        string custom = _settings.OpenDriveFolder.Trim();
        if (custom.Length > 0) return custom;
        // With no folder chosen, use the first music folder that's really there.
        return Path.Combine(_settings.MusicFolders.FirstOrDefault(Directory.Exists) ?? NewMusicFolder(), ZipMusic.FolderName);
    }

    // No folder to unzip into - make one: the first music folder whose drive is there,
    // D:\Music, or the user's Music folder.
    private string NewMusicFolder()
    {
        string[] candidates = ["D:\\Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)];
        foreach (var f in _settings.MusicFolders.Select(x => x.Trim()).Where(x => x.Length > 0).Concat(candidates))
        {
            try
            {
                // A candidate whose drive isn't there, or whose path is invalid and throws, is
                // skipped.
                string root = Path.GetPathRoot(Path.GetFullPath(f))!;
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
                Directory.CreateDirectory(f);
                Log.Write("Made a new music folder for OpenDrive music: " + f);
                return f;
            }
            catch (Exception) { }
        }
        // This last fallback isn't created here.
        return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    }

    // The one OpenDrive connection - the account lives in Settings.
    private OpenDriveClient? OpenDrive()
    {
        // Set on every call, even with no account, so cache paths follow the current settings.
        OpenDriveClient.CacheFolder = OpenDriveClient.CacheFolderFor(_settings);
        if (_settings.OpenDriveUser.Length == 0 || _settings.OpenDrivePassword.Length == 0) return null;
        return _openDrive ??= new OpenDriveClient(_settings.OpenDriveUser, _settings.OpenDrivePassword);
    }

    private void OpenDriveAccount()
    {
        using var dlg = new OpenDriveAccountDialog(_settings);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        // Dropping the client makes the next OpenDrive() call connect with the saved account.
        _openDrive?.Dispose();
        _openDrive = null;
        Say("OpenDrive account saved.", false);
    }

    // Browse the OpenDrive folder and add songs or albums to the playlist.
    private void AddFromOpenDrive()
    {
        // Asked a second time after the account dialog, in case one was entered.
        if (OpenDrive() == null) { OpenDriveAccount(); if (OpenDrive() == null) return; }
        using var browser = new OpenDriveBrowser(OpenDrive()!, _settings.OpenDriveUser,
            AddOpenDriveSongs, (zips, add) => UnzipFromOpenDriveAsync(OpenDrive()!, zips, add));
        browser.ShowDialog(this);
    }

    // Files picked in the browser - the next few download ahead of play.
    private void AddOpenDriveSongs(List<OpenDriveClient.FileItem> files, bool shuffle)
    {
        if (shuffle) files = files.OrderBy(_ => Random.Shared.Next()).ToList();
        var tracks = files.Select(f =>
        {
            var t = Track.FromFileName(f.Name);
            t.Path = OpenDriveClient.CachePath(f.Id, f.Name, f.Sharing);
            return t;
        }).ToList();
        AppendSongsAndSelectLast(tracks);
        StartOpenDriveTimer();
        DownloadAheadAsync();
    }

    // Keeps fetching the next few songs ahead of the one that's playing, and clears
    // out old albums.
    private void StartOpenDriveTimer()
    {
        // The tick handler is added only while the timer is stopped, so repeated calls don't stack
        // handlers.
        if (_openDriveTimer.Enabled) return;
        _openDriveTimer.Tick += async (_, _) =>
        {
            await DownloadAheadAsync();
            RemoveOldOpenDriveAlbums(false);
        };
        _openDriveTimer.Start();
    }

    // Downloads the songs among the next seven that aren't here yet, one at a time.
    private async Task DownloadAheadAsync()
    {
        if (_downloading) return;
        var client = OpenDrive();
        if (client == null) return;
        _downloading = true;
        try
        {
            while (true)
            {
                int from = Math.Max(0, _current);
                // The window of seven includes the current song. It is chosen again after every
                // download, since the playlist and the current song may have moved during the
                // await.
                var next = _list.Skip(from).Take(DownloadAhead + 1).FirstOrDefault(t =>
                    OpenDriveClient.FromCachePath(t.Path) != null && !File.Exists(t.Path));
                if (next == null) break;
                var item = OpenDriveClient.FromCachePath(next.Path)!;
                string path;
                try { path = await client.DownloadAsync(item); }
                catch (Exception e)
                {
                    Log.Write("OpenDrive download of " + item.Name + " failed: " + e.Message);
                    // Stops at the first failure rather than retrying the same file in a loop. The
                    // next timer tick tries again.
                    return;
                }
                var read = Track.Read(path);
                // The same file may be in the playlist more than once; every entry is updated.
                // Tags replace the names taken from the file name only when the file has a title,
                // and the duration only when it is positive.
                foreach (var song in _list.Where(t => t.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    if (read.Title != Path.GetFileNameWithoutExtension(path))
                    {
                        song.Artist = read.Artist;
                        song.Title = read.Title;
                        song.Album = read.Album;
                    }
                    if (read.Duration > TimeSpan.Zero) song.Duration = read.Duration;
                }
                RefreshList();
                TrimOpenDriveCache();
            }
        }
        finally { _downloading = false; }
    }

    // Keeps the download cache under its size, oldest files first, sparing the songs
    // still to play.
    private void TrimOpenDriveCache()
    {
        if (_settings.OpenDriveKeep) return;
        try
        {
            var dir = new DirectoryInfo(OpenDriveClient.CacheFolder);
            if (!dir.Exists) return;
            var needed = new HashSet<string>(_list.Skip(Math.Max(0, _current)).Select(t => t.Path),
                StringComparer.OrdinalIgnoreCase);
            var files = dir.GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
            long total = files.Sum(f => f.Length);
            // At least 1 GB even when the setting is 0 or negative. A setting of 3 gives 3 × 1024³
            // = 3,221,225,472 bytes.
            long limit = Math.Max(1, _settings.OpenDriveCacheGB) * 1024L * 1024L * 1024L;
            foreach (var f in files)
            {
                // Can end above the limit when the remaining files are all still to play.
                if (total <= limit) break;
                if (needed.Contains(f.FullName)) continue;
                try
                {
                    long size = f.Length;
                    f.Delete();
                    total -= size;
                }
                catch (Exception) { }
            }
        }
        catch (Exception e) { Log.Write("OpenDrive cache: " + e.Message); }
    }

    // The unzipped OpenDrive albums, each with when it arrived.
    private static string OpenDriveAlbumsPath => Path.Combine(Settings.DataFolder, "opendrive-albums.txt");

    internal static void NoteOpenDriveAlbum(string folder)
    {
        try
        {
            Directory.CreateDirectory(Settings.DataFolder);
            File.AppendAllLines(OpenDriveAlbumsPath, [$"{folder}|{DateTime.UtcNow.Ticks}"]);
        }
        catch (Exception e) { Log.Write("OpenDrive albums list: " + e.Message); }
    }

    // Removes the unzipped albums older than the days kept, at most once an hour,
    // unless one is still to play or it's outside the albums folder.
    private void RemoveOldOpenDriveAlbums(bool now = false)
    {
        if (_settings.OpenDriveKeep || _settings.OpenDriveAlbumDays <= 0 || !File.Exists(OpenDriveAlbumsPath)) return;
        // Stamped before the work, so a sweep that fails also waits an hour. Passing now skips the
        // hourly limit.
        if (!now && DateTime.UtcNow - _lastAlbumSweep < TimeSpan.FromHours(1)) return;
        _lastAlbumSweep = DateTime.UtcNow;
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-_settings.OpenDriveAlbumDays);
            var queued = _list.Skip(Math.Max(0, _current)).Select(t => t.Path).ToList();
            var kept = new List<string>();
            int removed = 0;
            foreach (var line in File.ReadAllLines(OpenDriveAlbumsPath))
            {
                int bar = line.LastIndexOf('|');
                // Unreadable lines, and lines for folders already gone, are left out of the
                // rewritten list.
                if (bar <= 0 || !long.TryParse(line[(bar + 1)..], out long ticks)) continue;
                string folder = line[..bar];
                if (!Directory.Exists(folder)) continue;
                bool playing = queued.Any(p => p.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
                // Folders outside the current albums folder are never deleted and stay listed.
                bool ours = folder.StartsWith(OpenDriveAlbumsFolder().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                if (new DateTime(ticks, DateTimeKind.Utc) > cutoff || playing || !ours)
                {
                    kept.Add(line);
                    continue;
                }
                try
                {
                    Directory.Delete(folder, true);
                    removed++;
                    Log.Write("Removed the OpenDrive album " + folder);
                }
                catch (Exception e)
                {
                    Log.Write("Couldn't remove " + folder + ": " + e.Message);
                    kept.Add(line);
                }
            }
            File.WriteAllLines(OpenDriveAlbumsPath, kept);
            // Rescans so the deleted songs leave the library.
            if (removed > 0) _library.CheckForNew(_settings.MusicFolders);
        }
        catch (Exception e) { Log.Write("OpenDrive albums: " + e.Message); }
    }

    // Every optional feature's menu items, so turning the feature off hides them.
    private T ForFeature<T>(string id, T item) where T : ToolStripItem
    {
        if (!_featureItems.TryGetValue(id, out var items)) _featureItems[id] = items = [];
        items.Add(item);
        return item;
    }
    private bool FeatureOn(string id) => Features.On(_settings, id);

    private void ApplyFeatures()
    {
        foreach (var (id, items) in _featureItems)
            foreach (var item in items) item.Visible = FeatureOn(id);
        // Microphone processing is one of the features, so it follows the switches too.
        ApplyMicFx();
    }

    private void ShowFeatures()
    {
        using var dlg = new FeaturesForm(_settings);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        ApplyFeatures();
        int on = Features.All.Count(f => FeatureOn(f.Id));
        Say($"Features saved. {on} of {Features.All.Length} optional features are on.", true);
    }

    // Microphone processing: the FM dry voice when that's chosen, otherwise the settings
    // from Tools, Microphone processing, when the feature and they are on.
    private void ApplyMicFx() => _engine.Bus.MicFx = FmDryVoice
        ? new MicProcessor(_settings.Fm.StationSound?.Mic ?? MicFxSettings.For("FM dry radio voice"))
        : FeatureOn(Features.MicFx) && _settings.MicFx.Enabled ? new MicProcessor(_settings.MicFx) : null;

    // FM radio processing, as the settings have it in effect.
    private bool FmOn => _settings.EffectiveProcessing == ProcessingMode.FmRadio;
    private bool FmDryVoice => FmOn && _settings.Fm.DryVoice;
    private bool FmRadioGate => FmOn && _settings.Fm.RadioGate;

    // Tools, Microphone processing: choose the effect and how much; saving applies it at once and remembers it
    private void ShowMicFx()
    {
        using var dlg = new MicFxForm(_settings.MicFx);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.MicFx = dlg.Result;
        _settings.Save();
        ApplyMicFx();
        Say(dlg.Result.Enabled ? $"Microphone processing on, {dlg.Result.Preset}." : "Microphone processing off.", true);
    }

    // The levels just now: music, microphone and the air signal.
    private void SayLevels()
    {
        static string Part(string name, LevelMeter.Reading r)
            => r.HadSound && r.RmsDb > -89 ? $"{name} {LevelMeter.Say(r.RmsDb)}, peaks {LevelMeter.Say(r.PeakDb)}" : name + " silent";
        var mic = _engine.Bus.MicOn ? Part("Microphone", _micLevel) : "Microphone off";
        Say($"{Part("Music", _musicLevel)}. {mic}. {Part("On the air", _airLevel)}.", true);
    }

    // The microphone sound check window.
    private void ShowSoundCheck()
    {
        using (var dlg = new SoundCheckForm(_settings.MicDevice, FeatureOn(Features.MicFx) ? _settings.MicFx : null)) dlg.ShowDialog(this);
    }

    // The bus meters are read on the audio thread; here, take them and act.
    private void StudioTick()
    {
        _musicLevel = _engine.Bus.MusicMeter.Take();
        _micLevel = _engine.Bus.MicMeter.Take();
        _airLevel = _engine.Bus.AirMeter.Take();

        if (FeatureOn(Features.Meters))
        {
            // Clipping on the air is the one that matters - it's audible.
            if (_airLevel.Clips > 40 && DateTime.Now - _lastClipWarning > TimeSpan.FromSeconds(30))
            {
                _lastClipWarning = DateTime.Now;
                Say("Clipping on the air: the sound is hitting full scale. Turn the microphone or music down.", false);
            }
            // A mic that's open but saying nothing - muted, or the wrong one chosen.
            if (_engine.Bus.MicOn) { _quietMicSeconds = _micLevel.RmsDb < -60 ? _quietMicSeconds + 1 : 0;
                // Counts ticks. It warns once at the sixth quiet tick in a row, then not again
                // until the mic is turned off.
                if (_quietMicSeconds == 6 && !_quietMicWarned)
                { _quietMicWarned = true; Say("Your microphone is on but almost silent. Is it muted, or is the wrong one chosen?", true); } }
            else { _quietMicSeconds = 0; _quietMicWarned = false; }
        }

        if (FeatureOn(Features.DeadAir)) WatchDeadAir();
    }

    // Silence while on the air, and every stream stuck reconnecting, get their alerts.
    private void WatchDeadAir()
    {
        var alerts = _settings.DeadAir;

        bool anyOn = _settings.Encoders.Any(e => StateOf(e) == StreamState.OnAir);
        if (!anyOn || !_airLevel.Silent(alerts.SilentBelowDb))
        {
            _silentSeconds = 0;
            // The alert flag is reset only when a stream is on the air and there is sound.
            if (anyOn) _deadAirEmailed = false;   // recovered, so the next lapse is reported too
        }
        else if (++_silentSeconds >= Math.Max(5, alerts.SilentSeconds))
        {
            _silentSeconds = 0;
            RecoverFromDeadAir(alerts);
        }

        bool anyDown = _settings.Encoders.Any(e => StateOf(e) == StreamState.Reconnecting);
        // An outage is when nothing is on the air and at least one stream is reconnecting. One
        // alert per outage, after at least 10 seconds.
        if (anyOn || !anyDown)
        {
            _allDownSince = null;
            _downAlerted = false;
            return;
        }
        _allDownSince ??= DateTime.Now;
        if (!_downAlerted && DateTime.Now - _allDownSince.Value >= TimeSpan.FromSeconds(Math.Max(10, alerts.StreamDownSeconds)))
        {
            _downAlerted = true;
            string msg = $"The stream has been off the air for {(int)(DateTime.Now - _allDownSince.Value).TotalSeconds} seconds. " +
                         $"TalkCaster keeps trying to reconnect. {EncoderSummary()}";
            Say(msg, true);
            Log.Write("Stream down alert: " + msg);
            Alerts.Send(alerts, "the stream is down", msg);
        }
    }
}
