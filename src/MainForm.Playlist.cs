using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalkCaster;

// The playlist: songs, adding them, removing, moving, skipping, shuffling.
public sealed partial class MainForm
{
    /// <summary>
    /// Turns Live mode on or off. On means no automation and no schedule running at all, so nothing
    /// plays by itself: when the music ends it just ends, and nothing but F5 starts the next
    /// song. The automation and schedule settings are remembered and put back when live mode goes
    /// off.
    /// </summary>
    private void SetLive(bool on, bool automatic = false)
    {
        // Turning live mode on twice would save the already switched-off automation and schedule
        // over the remembered ones, so a repeat call does nothing.
        if (on == _live) return;
        // With neither automation nor the schedule on, live mode would change nothing. An
        // automatic call is turned away without a word.
        if (on && !_settings.Automation && !_settings.RunSchedule)
        {
            if (!automatic) Say("Live mode is only needed while automation or the schedule is running. Neither is on, so nothing plays by itself.", true);
            return;
        }
        if (on)
        {
            // These are read before the two calls below switch them off. Otherwise live mode off
            // would put back "off".
            _liveSavedAutomation = _settings.Automation;
            _liveSavedSchedule = _settings.RunSchedule;
            _live = true;
            _liveAutomatic = automatic;
            SetAutomation(false);
            SetRunSchedule(false);
            Say("Live mode on. Automation and the schedule are off. The current song plays to its end, then nothing plays until you press F5.", true);
        }
        else
        {
            _live = false;
            SetAutomation(_liveSavedAutomation);
            SetRunSchedule(_liveSavedSchedule);
            Say("Live mode off. Automation " + (_liveSavedAutomation ? "on" : "off") + ", schedule " + (_liveSavedSchedule ? "on." : "off."), true);
        }
        // This comes after either branch, because ShowLiveItem reads _live. With live off and
        // nothing put back on, the item hides again.
        _liveItem.Checked = _live;
        ShowLiveItem();
        UpdateOnAir();
    }

    /// <summary>
    /// The Live item is only useful while something else is about to run by itself, so the menu
    /// hides it otherwise.
    /// </summary>
    private void ShowLiveItem()
    {
        // For example, live off, automation off and the schedule on still shows the item, so live
        // mode can be turned on.
        _liveItem.Visible = _live || _settings.Automation || _settings.RunSchedule;
    }

    /// <summary> Shows the broadcast encoders dialog. The settings are saved when it closes,
    /// with OK or with Cancel both.</summary>
    private void ShowEncoders()
    {
        using var form = new EncodersForm(_settings, EncoderStatus, ToggleEncoder, EncoderRemoved);
        form.ShowDialog(this);
        // This saves whether the dialog closed with OK or with Cancel.
        _settings.Save();
        FillEncoderPicks();
        UpdateOnAir();
    }

    /// <summary> What one encoder is doing right now, for the line the list shows about
    /// it. Reconnecting reads as trying again, since that is what the encoder is doing.</summary>
    private static string EncoderWord(StreamState st) => st switch
    {
        StreamState.OnAir => "on the air",
        StreamState.Connecting => "connecting",
        StreamState.Reconnecting => "trying again",
        _ => "not connected",
    };

    /// <summary> The list of encoders, with how each is doing. The list is only written when a
    /// line changes, so the focus never jumps to it by itself.</summary>
    private void FillEncoderPicks()
    {
        // With no encoders, the list holds one hint line instead, so it is never empty.
        string[] lines = _settings.Encoders.Count == 0
            ? ["No encoders yet. Add them in Broadcast, Encoders (Ctrl+Shift+B)."]
            : [.. _settings.Encoders.Select(e => $"{e.Name}, {e.Where}, {EncoderWord(StateOf(e))}")];
        int focus = _encoderList.SelectedIndex;
        // A rebuild happens only when the number of lines changed. Otherwise only the lines whose
        // text differs are rewritten, and the focus stays put. For example, going from three
        // encoders to two with the third focused rebuilds the list and clamps the focus to the
        // second.
        if (_encoderList.Items.Count != lines.Length)
        {
            _encoderList.BeginUpdate();
            _encoderList.Items.Clear();
            _encoderList.Items.AddRange(lines);
            _encoderList.EndUpdate();
            if (lines.Length > 0) _encoderList.SelectedIndex = Math.Clamp(focus, 0, lines.Length - 1);
            return;
        }
        for (int i = 0; i < lines.Length; i++)
            if ((string)_encoderList.Items[i] != lines[i]) _encoderList.Items[i] = lines[i];
        // A list with no selection gets its first line selected.
        if (focus < 0 && lines.Length > 0) _encoderList.SelectedIndex = 0;
    }

    /// <summary>
    /// Keeps the time left under the progress bar up to date. This does not speak it.
    /// </summary>
    private void UpdateTimes()
    {
        var deck = _deck;
        string text = deck == null ? "" : Track.FormatTime(deck.Left) + " left of " + Track.FormatTime(deck.Length);
        // The label is written only when the text differs.
        if (_timeLeft.Text != text) _timeLeft.Text = text;
    }

    /// <summary> What is playing now, and what plays next.</summary>
    private void SayNowPlaying()
    {
        var deck = _deck;
        Say(deck == null
            ? "Nothing is playing."
            : $"Now playing {deck.Track.Display}. {Track.FormatTime(deck.Left)} left. Next: {_next.Text}", true);
    }

    /// <summary> Time left on the song.</summary>
    private void SayTimeLeft()
    {
        var deck = _deck;
        Say(deck == null ? "Nothing is playing." : Track.FormatTime(deck.Left) + " left.", true);
    }

    /// <summary>One playlist line, with what is happening to it at the left.</summary>
    private string RowText(int i)
    {
        var track = _list[i];
        int next = NextIndex();
        // Order matters: "Playing" wins, then "Next", then "Played". A row at _current while
        // nothing plays falls through to the checks after "Playing".
        string prefix = i == _current && _deck != null ? "Playing: "
            : i == next ? "Next: "
            : i <= _current ? "Played: "
            : track.Skip ? "Unchecked, skip: "
            : "";
        return prefix + CartLabel(track) + track;
    }

    /// <summary>
    /// Brings the list box in line with _list, keeping the focus, the selection and the scroll
    /// position on the same songs even when rows moved.
    /// </summary>
    private void RefreshList()
    {
        var rows = Enumerable.Range(0, _list.Count).Select(RowText).ToArray();
        /* nothing to do when every line and every song is already where the box has them */
        if (rows.SequenceEqual(_shown) && _shownTracks.SequenceEqual(_list)) { UpdateStatus(); return; }

        // The focus, the selection and the scroll position are taken now, as songs, because the
        // edits below shift row numbers.
        int focused = FocusedRow;
        var selTrack = focused >= 0 && focused < _shownTracks.Count ? _shownTracks[focused] : null;
        var selectedTracks = _playlist.SelectedIndices.Cast<int>()
            .Where(i => i < _shownTracks.Count)
            .Select(i => _shownTracks[i]).ToHashSet(ReferenceEqualityComparer.Instance);
        int top = _playlist.TopIndex;

        /* Lines of songs no longer in the list go; the rest stay where they are, and new songs are
         * put in between them, so the box is only rebuilt whole when the order has changed. */
        _playlist.BeginUpdate();
        // Songs are compared by reference. Insert makes copies, so two lines holding the same song
        // are still told apart.
        var live = _list.ToHashSet(ReferenceEqualityComparer.Instance);
        // This walks backwards so that RemoveAt never shifts a row not yet looked at.
        for (int i = _shownTracks.Count - 1; i >= 0; i--)
            if (!live.Contains(_shownTracks[i])) { _playlist.Items.RemoveAt(i); _shownTracks.RemoveAt(i); }
        bool spliced = true;
        // This checks that the kept lines appear in _list in the same order. For example, shown
        // [A, B] against list [B, A, C] matches A at 1, then runs out looking for B, so the box is
        // rebuilt.
        for (int t = 0, l = 0; t < _shownTracks.Count; l++)
        {
            if (l >= _list.Count) { spliced = false; break; }
            if (_shownTracks[t] == _list[l]) t++;
        }
        /* when the songs kept are not in the list's order, or very many were added, starting over
         * is simpler than putting them in one at a time */
        if (!spliced || _list.Count - _shownTracks.Count > 200)
        {
            _playlist.Items.Clear();
            _shownTracks.Clear();
            _playlist.Items.AddRange(rows);
            _shownTracks.AddRange(_list);
        }
        // After either path, each kept line lines up with its song. Inserting a missing song at i
        // keeps the later kept lines in step.
        for (int i = 0; i < _list.Count; i++)
        {
            if (i < _shownTracks.Count && _shownTracks[i] == _list[i])
            {
                if ((string)_playlist.Items[i] != rows[i]) _playlist.Items[i] = rows[i];
            }
            else
            {
                _playlist.Items.Insert(i, rows[i]);
                _shownTracks.Insert(i, _list[i]);
            }
        }
        _playlist.EndUpdate();
        /* what the next call compares the lines against */
        _shown = rows;
        if (_playlist.Items.Count > 0)
        {
            int at = selTrack != null ? _shownTracks.FindIndex(t => t == selTrack) : -1;
            // If the focused song is gone, this falls back to the old focused row, or to the
            // current song when nothing had the focus. For example, no focus and _current -1 gives
            // row 0.
            if (at < 0) at = Math.Clamp(focused < 0 ? Math.Max(_current, 0) : focused, 0, _playlist.Items.Count - 1);
            var picked = Enumerable.Range(0, _shownTracks.Count).Where(i => selectedTracks.Contains(_shownTracks[i])).ToList();
            if (picked.Count == 0) picked.Add(at);
            /* The selection is only touched when it changed, so the list box does not report a
             * change of selection that did not happen. */
            if (!SelectedRows().SequenceEqual(picked))
            {
                _playlist.ClearSelected();
                foreach (int i in picked) _playlist.SetSelected(i, true);
            }
            if (FocusedRow != at) SetCaret(at);
            // This keeps the old scroll position, but never below the caret, so the caret stays in
            // view.
            if (top < _playlist.Items.Count) _playlist.TopIndex = Math.Min(top, at);
        }
        UpdateStatus();
    }

    /// <summary>
    /// Puts copies of the songs at a position, clamped to 0 through Count.
    /// </summary>
    private void Insert(int at, IEnumerable<Track> tracks, bool select = false)
    {
        /* copies, so a change to one line never touches another line holding the same song */
        var fresh = tracks.Select(t => t.Copy()).ToList();
        at = Math.Clamp(at, 0, _list.Count);
        _list.InsertRange(at, fresh);
        // Inserting at or before the current song pushes it down, so _current follows it. For
        // example, with _current at 2, three songs put in at 2 move it to 5. AddAsNext inserts at
        // _current + 1 and leaves it alone.
        if (at <= _current) _current += fresh.Count;
        RefreshList();
        if (select && fresh.Count > 0) SelectOnly(at);
    }

    public void AddToEnd(IEnumerable<Track> tracks) => Insert(_list.Count, tracks);

    /// <summary>
    /// Puts more songs at the end of the list and selects the last of them.
    /// </summary>
    internal void AppendSongsAndSelectLast(IReadOnlyList<Track> tracks)
    {
        // With nothing added, this returns before selecting, which with an empty list would ask
        // for row -1.
        if (tracks.Count == 0) return;
        AddToEnd(tracks);
        SelectOnly(_list.Count - 1);
    }


    /// <summary>
    /// With nothing played yet, _current is -1 and the songs go to the top.
    /// </summary>
    public void AddAsNext(IEnumerable<Track> tracks) => Insert(_current + 1, tracks);

    /// <summary>
    /// Reads tags for songs on a background thread, and says how far it has got from time to time so that a
    /// screen reader user knows something is still happening.
    /// </summary>
    private async Task<List<Track>> ReadTracksAsync(IReadOnlyList<string> files, string what)
    {
        var lastSpoken = DateTime.Now;
        int done = 0;
        // Only the worker counts up done, with Interlocked. This thread only reads it for the
        // progress.
        var task = Task.Run(() =>
        {
            var tracks = new List<Track>(files.Count);
            foreach (var path in files)
            {
                // A library entry is used first. A file that no longer exists is left out, so the
                // result can be shorter than files, which OpenPlaylist reports as songs not found.
                var track = _library.Find(path) ?? (File.Exists(path) ? Track.Read(path) : null);
                if (track != null) tracks.Add(track);
                Interlocked.Increment(ref done);
            }

            return tracks;
        });
        /* Wait without blocking this thread, so the window keeps working; the progress is said
         * from this thread, never from the worker. */
        while (!task.IsCompleted)
        {
            // This wakes at least once a second. Progress is said at most once every ten seconds,
            // the first time after ten.
            await Task.WhenAny(task, Task.Delay(1000));
            // The files.Count check keeps the percent from dividing by zero.
            if (!task.IsCompleted && DateTime.Now - lastSpoken > TimeSpan.FromSeconds(10) && files.Count > 0)
            {
                lastSpoken = DateTime.Now;
                // For example, 250 of 1000 read says 25 percent.
                Say($"{what}: {done * 100 / files.Count} percent.");
            }
        }
        // Any exception from the worker is thrown here, into the caller's try.
        return await task;
    }

    /// <summary> True when the adding of songs in the background may go ahead, false while the last
    /// batch is still being read.</summary>
    private bool StartBusy()
    {
        if (_busy) { Say("Still adding the last songs. Please wait.", true); return false; }
        // _busy is cleared only by the finally blocks of the callers that got true here.
        _busy = true;
        return true;
    }

    private async void AddFiles()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Add songs",
            Multiselect = true,
            Filter = "Songs|" + string.Join(";", Track.Extensions.Select(e => "*" + e)) + "|All files|*.*",
        };
        // StartBusy runs after the dialog, so a cancelled dialog never leaves _busy set.
        if (dlg.ShowDialog(this) != DialogResult.OK || !StartBusy()) return;
        try
        {
            var tracks = await ReadTracksAsync(dlg.FileNames, "Adding songs");
            AppendSongsAndSelectLast(tracks);
            Say($"{tracks.Count} added.");
        }
        finally { _busy = false; }
    }

    private async void AddFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "Add all songs in a folder", UseDescriptionForTitle = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        bool shuffle = MessageBox.Show(this,
            "Shuffle the songs? Choose No to keep them in folder order.",
            "Add a folder", MessageBoxButtons.YesNo) == DialogResult.Yes;
        if (!StartBusy()) return;
        try
        {
            Say("Finding the songs in the folder. You can keep using TalkCaster while it works.");
            string path = dlg.SelectedPath;
            // Files are found on a worker and sorted by name with case ignored, so "folder order"
            // is the same each time.
            var files = await Task.Run(() => Directory.EnumerateFiles(path, "*",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Where(Track.IsAudio)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList());

            // Returning inside the try still runs the finally, which clears _busy.
            if (files.Count == 0) { Say("No songs were found in that folder."); return; }

            if (shuffle)
                files = files.OrderBy(_ => Random.Shared.Next()).ToList();

            if (files.Count > 100) Say($"{files.Count} songs found. Adding them.");
            var tracks = await ReadTracksAsync(files, "Adding songs");
            AppendSongsAndSelectLast(tracks);
            Say($"{tracks.Count} songs added.");
        }
        catch (Exception ex)
        {
            Say("The folder could not be added: " + ex.Message);
        }
        finally { _busy = false; }
    }

    /// <summary>Makes path the playlist that ctrl+S saves back to, and puts its name in the title.</summary>
    private void SetPlaylistFile(string path)
    {
        _playlistFile = path;
        /* When a playlist is named, its name comes before the program's name. Windows only shows the
         * first part of a long title in a taskbar button and in Alt+Tab, so the playlist's name goes
         * first. With no playlist open the title is the program's name. */
        Text = path.Length == 0 ? "TalkCaster" : Path.GetFileName(path) + " - TalkCaster";
    }

    private async void OpenPlaylist()
    {
        using var dlg = new OpenFileDialog { Title = "Open a playlist", Filter = "Playlists|*.m3u;*.m3u8|All files|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        bool replace = true;
        /* having nothing else lined up is the same as wanting to replace it, so this only asks when
         * something is about to play and might lose its place */
        if (_list.Skip(_current + 1).Any())
        {
            var answer = MessageBox.Show(this,
                "Replace the songs in the playlist with " + Path.GetFileName(dlg.FileName) + "?\n\n" +
                "Yes: replace them (what's playing now keeps playing).\nNo: add it to the end.",
                "Open a playlist", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            replace = answer == DialogResult.Yes;
        }
        if (!StartBusy()) return;
        try
        {
            // Reading the file comes before anything in the list is touched, so a playlist that
            // fails to open leaves the list as it was.
            var files = Playlist.ReadM3u(dlg.FileName);
            var tracks = (await ReadTracksAsync(files, "Opening the playlist")).Select(t => t.Copy()).ToList();
            var skipped = Playlist.SkippedIn(dlg.FileName);
            // The skip marks are matched by path and set before the songs are added.
            foreach (var t in tracks) if (skipped.Contains(t.Path)) t.Skip = true;
            // The old songs go only after the new ones were read. Then the title takes the new
            // playlist's name.
            if (replace) { KeepOnlyPlaying(); SetPlaylistFile(dlg.FileName); }
            AppendSongsAndSelectLast(tracks);
            int missing = files.Count - tracks.Count;
            Say(Path.GetFileNameWithoutExtension(dlg.FileName) + ": " + tracks.Count + " " + (tracks.Count == 1 ? "song" : "songs") +
                (replace ? " in the playlist" : " added") + "." +
                (missing > 0 ? " " + missing + " could not be found." : "") +
                (_deck == null && tracks.Count > 0 ? " Press F5 to play." : ""));
        }
        catch (Exception ex)
        {
            Say("The playlist could not be opened: " + ex.Message);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Keeps the library status box up to date, from the library's scan progress. While a scan
    /// runs, the progress is said once at each quarter, and again when the library is ready.
    /// </summary>
    private void UpdateLibraryStatus()
    {
        string t;
        if (!_library.Loaded)
        {
            t = "Loading the saved library.";
        }
        else if (_library.Checking)
        {
            t = $"{_library.Count:N0} songs. Looking for new music.";
        }
        else if (_library.Scanning && _library.ScanTotal < 0)
        {
            t = $"Looking for songs in the music folders. {_library.Count} songs ready so far.";
        }
        else if (_library.Scanning)
        {
            // A scan with a total of 0 counts as done, which avoids dividing by zero. For example,
            // 30 of 120 is 25 percent, quarter 1.
            int pct = _library.ScanTotal == 0 ? 100 : _library.ScanDone * 100 / _library.ScanTotal;
            t = $"Scanning the music folders: {pct} percent, {_library.ScanDone:N0} of {_library.ScanTotal:N0} songs.";
            int quarter = pct / 25;
            // Quarter 0 and quarter 4 are never said. The ready message below stands in for the
            // end.
            if (quarter != _spokenQuarter && quarter > 0 && quarter < 4)
            {
                _spokenQuarter = quarter;
                Say($"Library {pct} percent.");
            }
        }
        else
        {
            t = $"{_library.Count:N0} songs.";
            // _spokenQuarter is -1 while no scan is known. Anything from 0 up means a scan was
            // seen, so its end is announced once.
            if (_spokenQuarter >= 0)
            {
                _spokenQuarter = -1;
                Say($"The library is ready: {_library.Count:N0} songs.");
            }
        }
        // This marks a scan as seen even before its first quarter, so a short scan still ends with
        // the ready message.
        if (_library.Scanning && _spokenQuarter < 0) _spokenQuarter = 0;
        if (_libraryBox.Text != t) _libraryBox.Text = t;
    }
}
