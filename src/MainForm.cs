/*
 * Implements several MainForm features: auto-tagging, countdowns, a position search and a
 * background count of automation sources, followed by the form's remaining fields. Songs chosen in
 * a dialog go through AutoTagForm, while new arrivals go onto _autoTagQueue and are tagged one at
 * a time by RunAutoTagQueue. After tags are written, RefreshTags re-reads those files into the
 * playlist. Countdowns insert number jingles into _list just after _current and record chart
 * places in _chartPositions, which FindPositions then reports. The warm-up counts sources on a
 * worker thread and returns to the UI thread through BeginInvoke to refresh the status line.
 */
using System.Runtime.InteropServices;

namespace TalkCaster;

public sealed partial class MainForm : Form, IRemoteHost {

    // Auto-tagging new songs with missing details, one at a time.

    bool _autoTagging;

    /// <summary>
    /// Reset at the start of each queue run, raised once per saved song, and spoken when the queue
    /// runs dry.
    /// </summary>
    int _autoTaggedCount;

    /// <summary>
    /// The menu check always mirrors the setting: a click flips the setting, saves it and announces
    /// the new state.
    /// </summary>
    void SetUpAutoTagMenu() {

        _autoTagNewItem.Checked = _settings.AutoTagNew;

        _autoTagNewItem.Click += (_, _) => {

            _settings.AutoTagNew = !_settings.AutoTagNew;

            _autoTagNewItem.Checked = _settings.AutoTagNew;

            _settings.Save();

            Say(_settings.AutoTagNew
                    ? "New songs with missing details are looked up online and tagged as they arrive."
                    : "Auto-tagging new songs is off.", interrupt: true);

        };

    }

    // The auto-tag choices: the playlist (selected songs, or all of it), a folder,
    // or every song in the library missing details.

    void ShowAutoTag() {

        // The choice index picks a case below; anything past 2 falls to the default, which is the
        // library-wide search.
        using var pick = new SimpleDialogChoice("Auto-tag songs", "&Which songs?",
            ["The songs selected in the playlist",
             "Every song in the playlist",
             "Every song in a folder (and the folders inside it)...",
             "Every song in the library that's missing an artist, title or album"]);
        if (pick.ShowDialog(this) != DialogResult.OK) return;

        List<Track> chosen;
        string what;

        switch (pick.Choice) {

            // Selected indices at or beyond _list.Count are dropped, so a stale selection can't
            // index past the list.
            case 0: chosen = [.. _playlist.SelectedIndices.Cast<int>().Where(i => i < _list.Count).Select(i => _list[i])]; what = "the selected songs"; break;

            case 1: chosen = [.. _list]; what = "the playlist"; break;

            // A folder picked from disk: every audio file there, deeper and all,
            // looked up and tagged.

            case 2: {
                    using var pickFolder = new FolderBrowserDialog { Description = "Choose the folder of songs to auto-tag" };
                    if (pickFolder.ShowDialog(this) != DialogResult.OK) return;
                    // A file the library already knows reuses the library's Track; any other file
                    // is read from disk.
                    chosen = [.. Directory.EnumerateFiles(pickFolder.SelectedPath, "*", SearchOption.AllDirectories)
                        .Where(Track.IsAudio)
                        .Select(f => _library.Find(f) ?? Track.Read(f))];
                    what = Path.GetFileName(pickFolder.SelectedPath);
                    break;
                }

            default: chosen = [.. _library.All().Where(AutoTag.NeedsTags)]; what = "songs missing details"; break;

        }

        // Voice tracks and files no longer on disk are removed, and paths are de-duplicated
        // case-insensitively. For example, one song queued twice in the playlist is looked up
        // once.
        chosen = [.. chosen.Where(t => !VoiceTracks.Is(t) && File.Exists(t.Path)).GroupBy(t => t.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First())];

        if (chosen.Count == 0) { Say("There are no songs to auto-tag.", interrupt: true); return; }

        // A lot of songs means a lot of seconds; say so before starting.

        if (chosen.Count > 3000 && MessageBox.Show(this, $"That's {chosen.Count:N0} songs. Looking them up takes about {chosen.Count / 3600.0:F1} hours (one a second). Start anyway? You can close the window to stop.", "Auto-tag songs", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The form is modal, so the refresh below runs only after it closes, whether or not every
        // song was done.
        using (var form = new AutoTagForm(chosen, what)) {

            form.ShowDialog(this);

        }

        // Every chosen path is passed, but RefreshTags replaces only playlist entries whose
        // details actually changed.
        RefreshTags(chosen.Select(t => t.Path));

    }

    // Puts fresh details from the library into the playlist's copies of those songs.

    void RefreshTags(IEnumerable<string> paths) {

        // Case-insensitive so that a playlist path matches however its letters are cased.
        HashSet<string> wanted = new(paths, StringComparer.OrdinalIgnoreCase);

        bool changed = false;

        for (int i = 0; i < _list.Count; i++) {

            Track old = _list[i];

            // Request entries have " (request" added to their title, so re-reading the file would
            // lose that marker; they are left alone, as are voice tracks.
            if (!wanted.Contains(old.Path) || old.Title.Contains(" (request", StringComparison.Ordinal) || VoiceTracks.Is(old)) continue;

            Track fresh = Track.Read(old.Path);

            // If neither the displayed name nor the album changed, the old entry stays in place
            // and nothing is redrawn for it.
            if (fresh.Display == old.Display && fresh.Album == old.Album) continue;

            // A Track freshly read from disk doesn't carry the automation flag, so it is copied
            // over to keep the entry's origin.
            fresh.FromAutomation = old.FromAutomation;

            _list[i] = fresh;

            changed = true;

        }

        if (changed) { RefreshList(); UpdateStatus(); }

    }

    // Songs just heard on a refresh or a drop: queue the ones with missing details
    // and fill them in quietly.

    void NewSongsArrived(List<Track> songs) {

        // With the setting off, nothing is queued, so turning it on later does not catch up on
        // earlier arrivals.
        if (!_settings.AutoTagNew) return;

        var needy = songs.Where(AutoTag.NeedsTags).ToList();

        if (needy.Count == 0) return;

        // More than 200 songs is too many for quiet background tagging: the user is pointed to the
        // dialog and nothing is queued.
        if (needy.Count > 200) { Say($"{needy.Count:N0} new songs are missing details. To look them all up, choose Library, Auto-tag songs.", interrupt: false); return; }

        foreach (Track t in needy) _autoTagQueue.Enqueue(t);

        // Only one loop runs at a time; songs queued while it runs are picked up because the loop
        // rechecks the queue count on each pass.
        if (!_autoTagging) RunAutoTagQueue();

    }

    /// <summary>
    /// Runs on the UI thread between awaits. For each song it looks up a match, requires a
    /// confidence of 85 or more, skips songs the engine is currently playing, writes only the
    /// missing fields, then refreshes the playlist copy. The finally block clears _autoTagging so a
    /// later arrival can start a new run.
    /// </summary>
    async void RunAutoTagQueue() {

        _autoTagging = true;

        _autoTaggedCount = 0;

        try {

            // Stops once the window is disposed, and anything still queued is left there.
            while (_autoTagQueue.Count > 0 && !IsDisposed) {

                Track t = _autoTagQueue.Dequeue();

                if (!File.Exists(t.Path)) continue;

                TagMatch? match = await AutoTag.LookUp(t);

                if (match is null || match.Confidence < 85) { Log.Write($"Auto-tag: no sure match for {t.Path}"); continue; }

                // The check comes after the awaited lookup, so a song that started playing during
                // the lookup is still not written.
                if (_engine.Songs.Any(d => d.Track.Path.Equals(t.Path, StringComparison.OrdinalIgnoreCase))) { Log.Write($"Auto-tag: skipped (playing) {t.Path}"); continue; }

                string? error = AutoTag.Write(match, onlyMissing: true);

                if (error != null) { Log.Write($"Auto-tag: couldn't save {t.Path}: {error}"); continue; }

                Log.Write($"Auto-tagged: {match}");

                _autoTaggedCount++;

                RefreshTags([t.Path]);

            }

            if (_autoTaggedCount > 0) Say($"Auto-tagged {_autoTaggedCount} new {(_autoTaggedCount == 1 ? "song" : "songs")}.", interrupt: false);

        } finally { _autoTagging = false; }

    }

    // Music charts: pick a chart, and put its songs on the playlist from the number
    // down to 1 as a countdown.

    void ShowCharts() {

        // The form gets the library as a lambda, so it reads the library when it needs it, and
        // MakeChartCountdown as the callback that builds the playlist.
        using var form = new ChartsForm(_settings, () => _library.All(), MakeChartCountdown);

        form.ShowDialog(this);

    }

    // A chart countdown: each song preceded by its number, from the highest down to
    // number 1. Songs not in the library, and numbers not recorded, are skipped
    // with a note. replace clears the rest of the playlist first.

    void MakeChartCountdown(List<ChartEntry> chart, string chartName, int top, bool replace) {

        // Maps each countdown number to the file recorded for it.
        var files = Countdown.Files();

        var songs = new List<Track>();

        var missing = new List<int>();

        var unrecorded = new List<int>();

        // Cleared each time, so FindPositions reports places from the latest chart only.
        _chartPositions.Clear();

        // Runs from the lower of top and the chart length down to 1, with chart[number - 1] taken
        // as that position. For example, top 40 with a 25-entry chart gives 25 down to 1.
        for (int number = Math.Min(top, chart.Count); number >= 1; number--) {

            ChartEntry entry = chart[number - 1];

            if (entry.Song is null) { missing.Add(number); continue; }

            // A recorded number goes just before its song; an unrecorded one leaves the song
            // without a number and is noted.
            if (files.TryGetValue(number, out string? file)) songs.Add(Countdown.TrackFor(number, file));

            else unrecorded.Add(number);

            songs.Add(entry.Song.Copy());

            // Keyed by path, so a song appearing twice on the chart keeps the lower number, which
            // is written last.
            _chartPositions[entry.Song.Path] = (chartName, number);

        }

        // This happens only when every entry within range has no library song.
        if (songs.Count == 0) {

            Say("None of those chart songs are in your library, so there's no countdown to make.", interrupt: true);

            return;

        }

        // Replacing keeps the current song and removes everything after it; the countdown then
        // goes straight after the current song.
        if (replace) while (_list.Count > _current + 1) _list.RemoveAt(_list.Count - 1);

        Insert(_current + 1, songs);

        RefreshList();

        UpdateStatus();

        // Number jingles are excluded, so this counts songs only.
        int songCount = songs.Count(t => !Countdown.Is(t));

        string note = $"Countdown from {chartName} ready: {songCount} songs, from number {Math.Min(top, chart.Count)} down to number 1.";

        if (missing.Count > 0)

            note += " Not in your library, so skipped: number " + string.Join(", ", missing.Take(12)) + (missing.Count > 12 ? " and more" : "") + ".";

        if (unrecorded.Count > 0)

            note += " Countdown numbers not recorded yet: " + unrecorded.Count + ". Record them in Jingles, Countdown numbers.";

        Say(note, interrupt: true);

    }

    // The countdown numbers: play one on the air, or listen in the headphones.

    void ShowCountdownNumbers() {

        // The form gets three actions: playing on air, previewing in the headphones and stopping
        // the preview.
        using var form = new CountdownForm(_settings, PlayCountdownOnAir, file => {

            // A preview failure is spoken rather than thrown, so the dialog stays open.
            try { _cue.Play(file, _settings.CueDevice); } catch (Exception ex) { Say("The headphones couldn't play it: " + ex.Message, interrupt: false); }

        }, StopPreview);

        form.ShowDialog(this);

    }

    /// <summary>
    /// The number is parsed from the file itself, and any failure, in parsing or in playing, is
    /// spoken.
    /// </summary>
    void PlayCountdownOnAir(string file) {

        try {

            int number = Countdown.NumberOf(file);

            _engine.PlayExtra(Countdown.TrackFor(number, file), 1f);

            Say($"Number {number} on the air.", interrupt: false);

        } catch (Exception ex) { Say("It can't be played: " + ex.Message, interrupt: false); }

    }

    void MakeCountdown() {

        // Number jingles already after the current song are removed first, so running this again
        // doesn't stack a second set.
        for (int i = _list.Count - 1; i > _current; i--)

            if (Countdown.Is(_list[i])) _list.RemoveAt(i);

        // Math.Max keeps the count at zero or more when nothing follows the current song. The
        // indices cover upcoming entries other than voice tracks.
        var idle = Enumerable.Range(_current + 1, Math.Max(0, _list.Count - _current - 1))

            .Where(i => !VoiceTracks.Is(_list[i])).ToList();

        if (idle.Count == 0) {

            Say("Add the countdown songs to the playlist first, in order, from the highest number down to number 1.", interrupt: true);

            return;

        }

        // Which numbers the presenter has recorded for these songs (record them
        // before building, in Jingles, Countdown numbers).

        var files = Countdown.Files();

        // Offered as the default: one number per upcoming song, capped at 100.
        int high = Math.Min(idle.Count, 100);

        using (var ask = new InputForm("Make the playlist a countdown",

            $"Count down from (the next song gets this number, and the last gets number 1). There are {idle.Count} songs coming up.",

            high.ToString())) {

            if (ask.ShowDialog(this) != DialogResult.OK) return;

            if (!int.TryParse(ask.Value.Trim(), out high) || high < 1 || high > 100) {

                Say("Type a number from 1 to 100.", interrupt: true);

                return;

            }

        }

        int start = high;

        var unrecorded = new List<int>();

        // Only the first tagged songs get a number. For example, start 10 with 15 songs numbers
        // the first 10 as 10 down to 1. Start 20 with 15 songs numbers them 20 down to 6.
        int tagged = Math.Min(start, idle.Count);

        // Insert shifts every later index, so working from the last song back keeps each earlier
        // idle index valid. number = start - i gives the first song (i = 0) the number start.
        for (int i = tagged - 1; i >= 0; i--) {

            int number = start - i;

            if (files.TryGetValue(number, out string? file))

                Insert(idle[i], [Countdown.TrackFor(number, file)]);

            else

                unrecorded.Add(number);

        }

        RefreshList();

        UpdateStatus();

        // start - tagged + 1 is the last number placed, which is 6 in the 20-from-15 example.
        string note = $"Countdown ready: number {start} down to number {start - tagged + 1}, a number before each song.";

        if (unrecorded.Count > 0)

            note += " Not recorded yet: " + string.Join(", ", unrecorded.OrderByDescending(n => n).Take(10)) + (unrecorded.Count > 10 ? " and more" : "") + ". Record them in Jingles, Countdown numbers.";

        Say(note, interrupt: true);

    }

    // Title, artist, or album search, with how far away each match is. The song
    // playing counts too. Answers are the playlist index of each match, nearest first.

    List<(int, string)> FindPositions(string text) {

        // Every word must appear, case-insensitively, in the displayed name or the album; an empty
        // search returns nothing.
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var found = new List<(int, string)>();

        if (words.Length == 0) return found;

        // Time ahead starts with what is left on the playing deck, or zero when nothing plays.
        TimeSpan ahead = _deck != null ? _deck.Left : TimeSpan.Zero;

        int songsFromNow = 0;

        // Starts at the playing song, or at the one F5 plays when no deck plays.
        for (int i = _deck != null ? Math.Max(0, _current) : _current + 1; i < _list.Count; i++) {

            Track stop = _list[i];

            bool playingNow = i == _current && _deck != null;

            // Only real songs after the current one count, so 1 means next. Number jingles and
            // voice tracks add time but not positions.
            if (!playingNow && i > _current && !Countdown.Is(stop) && !VoiceTracks.Is(stop)) songsFromNow++;

            if (!Countdown.Is(stop) && words.All(w => stop.Display.Contains(w, StringComparison.CurrentCultureIgnoreCase) || stop.Album.Contains(w, StringComparison.CurrentCultureIgnoreCase))) {

                string name = stop.Title.Contains(" (request") ? stop.Title.Replace(" (request", ", a request").TrimEnd(')') : stop.Title;

                string heard = stop.Artist.Length > 0 ? $"{name} by {stop.Artist}" : name;

                string answer;

                if (playingNow) answer = $"{heard} is playing now, {Track.FormatTime(_deck!.Left)} left.";

                else {

                    // For example, songsFromNow 3 reads "2 songs from now".
                    string when = songsFromNow == 1 ? "it's next" : $"{songsFromNow - 1} songs from now";

                    // Rounded to whole minutes and never negative.
                    int minutes = (int)Math.Max(0, Math.Round(ahead.TotalMinutes));

                    answer = $"{heard} is number {songsFromNow} in the playlist, {when}, about {minutes} {(minutes == 1 ? "minute" : "minutes")} away.";

                }

                // A chart place takes priority; otherwise a number jingle just before the song
                // gives its countdown number.
                if (_chartPositions.TryGetValue(stop.Path, out var onChart)) answer += $" Number {onChart.Number} on {onChart.Chart}.";

                else if (i > 0 && Countdown.Is(_list[i - 1])) answer += $" Countdown number {Countdown.NumberOf(_list[i - 1].Path)}.";

                // ahead is increased only after this entry is checked, so a match's time covers
                // what plays before it. Each passed track adds its length less a fade capped at
                // half its length: with a Fade of 5, a 4:00 track adds 3:55.
                found.Add((i, answer));

            }

            // Allow for the fade into the next track on air.

            if (i > _current) ahead += stop.Duration - TimeSpan.FromSeconds(Math.Min(Fade, stop.Duration.TotalSeconds / 2.0));

        }

        return found;

    }

    void ShowPosition() {

        using var form = new PositionForm(FindPositions);

        // The chosen index is checked against the list box, which may have changed while the
        // dialog was open.
        if (form.ShowDialog(this) != DialogResult.OK || form.ChosenIndex < 0 || form.ChosenIndex >= _playlist.Items.Count) return;

        _playlist.ClearSelected();

        _playlist.SelectedIndex = form.ChosenIndex;

        _playlist.Focus();

    }

    // Count the combined library sources off the UI thread so the status line doesn't
    // hang while scanning.

    bool _warmingPool;

    void WarmAutomationPool() {

        // The flag stops overlapping scans; with no sources there is nothing to count.
        if (_warmingPool || _settings.AutomationSources.Sources.Count == 0) return;

        _warmingPool = true;

        // The worker counts a copy, not the settings object, which the UI thread may still change.
        var sources = _settings.AutomationSources.Copy();

        Task.Run(() => {

            try { _rotation.Count(sources); } catch (Exception ex) { Log.Write("Automation sources: " + ex.Message); }

        }).ContinueWith(_ => {

            // Back on the UI thread, the flag is cleared and the status is redrawn, which calls
            // AutomationCountText again to pick up the count. BeginInvoke failures are ignored,
            // for example once the window has no handle.
            try { BeginInvoke(() => { _warmingPool = false; UpdateStatus(); }); } catch { }

        });

    }

    string AutomationCountText() {

        // Until a count is available, no count is shown and a background count is started; the
        // text appears on the next status update.
        if (_rotation.TryCount(_settings.AutomationSources, out int n)) return $" ({n:N0} songs)";

        WarmAutomationPool();

        return "";

    }

    static TextBox ReadOnlyBox() {

        return new TextBox { ReadOnly = true, Width = 600, TabStop = true, BackColor = SystemColors.Window };

    }

    /// <summary>
    /// Used with the list box caret messages below.
    /// </summary>
    [DllImport("user32.dll")]

    static extern IntPtr SendMessage(IntPtr hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// Win32 list box messages that set and read the item holding the keyboard caret, independent
    /// of the selection.
    /// </summary>
    const int LB_SETCARETINDEX = 0x19e;

    const int LB_GETCARETINDEX = 0x19f;

    const string ClipFormat = "TalkCaster.Songs";

    readonly Rotation _rotation;

    readonly PlanRunner _plans;

    readonly AudioEngine _engine;

    bool _onAirSession;

    MicInput? _mic;

    ExtraOutput? _extra;

    DspChain? _dsp;

    int _dspGeneration;

    bool _live;

    bool _liveSavedAutomation;

    bool _liveSavedSchedule;

    bool _liveAutomatic;

    Deck? _deck;

    bool _warned;

    int _timerTick;

    /// <summary>
    /// volatile, so a write from another thread is seen by the thread that reads it.
    /// </summary>
    volatile bool _libraryChanged;

    DateTime _libraryShown = DateTime.UtcNow.AddMinutes(-2);

    bool _busy;

    bool _showingSound;

    // Voice-over: the intro heard briefly over the start of the next track, the
    // track folding down when it ends, and the music under the voice until it does.

    Deck? _voiceOverIntro;

    Deck? _introUnderVoice;

    // The analysis of the deck about to play.

    Deck? _analysisDeck;

    Analysis? _analysisOfDeck;

    DateTime _analysisChecked = DateTime.MinValue;

    RemoteServer? _remote;

    int _requestId;

    const string AddSomething = "Add songs to the playlist (Control+F finds songs, Control+Shift+L opens a playlist file), or add automation sources with Control+Shift+A.";

    int _listenerTick;

    bool _countingListeners;

    MicInput? _lineIn;

    bool _unzipping;

    bool _polling;

    bool _sendingSongs;

    int _pollCount;

    OpenDriveClient? _openDrive;

    bool _downloading;

    const int DownloadAhead = 6;

    DateTime _lastAlbumSweep = DateTime.MinValue;

    LevelMeter.Reading _musicLevel, _micLevel, _airLevel;

    int _quietMicSeconds, _silentSeconds;

    bool _quietMicWarned, _deadAirEmailed;

    DateTime? _allDownSince;

    bool _downAlerted;

}
