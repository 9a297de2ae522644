/*
 * Handles the main window's commands for the schedule, the library, options, cart sounds, line in,
 * the noise gate, the saved playlist and music zip files. Most handlers open a modal dialog on the
 * shared _settings, save the settings when it is confirmed, and then push the change out to the
 * engine's bus, the library, the rotation or the list view. Cart keys pick a file from one of
 * three folders and insert it into _list after the highlighted row or the playing row, which is
 * _current. The saved playlist holds only the rows after _current, and those rows are matched back
 * to library tracks when they are read in. The two unzip commands share the _unzipping flag and
 * run their file work on the thread pool, then ask the library to check the music folders for new
 * songs.
 */
namespace TalkCaster;

public sealed partial class MainForm : Form, IRemoteHost
{
    private void SayNextEvent()
    {
        DateTime now = DateTime.Now;
        // Each enabled event is tried on today and the next seven days (eight dates), and only the
        // days its RunsOn accepts are kept. The event's time is added to each day, past times are
        // dropped and the earliest one wins. For example, at 10:00 on a Monday a daily 09:00 event
        // gives Tuesday 09:00, because Monday 09:00 has already passed.
        var next = _settings.Schedule.Where(e => e.Enabled)
            .SelectMany(e => Enumerable.Range(0, 8).Select(d => now.Date.AddDays(d))
                .Where(e.RunsOn).Select(d => (ev: e, when: d + e.Time)))
            .Where(x => x.when > now).OrderBy(x => x.when).FirstOrDefault();
        // When no event qualifies, FirstOrDefault returns a default tuple whose ev is null. When
        // RunSchedule is false the event is still announced, with a note added that the schedule
        // is off.
        Say(next.ev == null
            ? "Nothing is scheduled in the next week."
            : $"Next: {next.when:dddd} at {ScheduledEvent.TimeText(next.ev.Time)}, " +
              $"{next.ev.WhatText()}." +
              (_settings.RunSchedule ? "" : " The schedule is off."), true);
    }

    /// <summary>
    /// The settings are saved whatever the dialog returns, so any changes the form made to the
    /// settings it was given are kept.
    /// </summary>
    private void ShowSchedule()
    {
        using var f = new ScheduleForm(_settings, this);
        f.ShowDialog(this);
        _settings.Save();
    }

    private void FindSongs()
    {
        using var f = new FindSongsForm(_library, this);
        f.ShowDialog(this);
    }

    private void MusicFolders()
    {
        using var f = new MusicFoldersForm(_settings.MusicFolders);
        // Cancelling leaves the folders, the saved settings and the library as they were.
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _settings.MusicFolders = f.Folders;
        _settings.Save();
        // The rescan runs only after the new folder list has been stored and saved.
        _library.Rescan(_settings.MusicFolders);
        Say("Scanning the music folders. Songs show up in Find songs as they're found.", false);
    }

    /// <summary>
    /// Random.Shared.Next(n) returns 0 to n-1, so each choice is equally likely. Every caller in
    /// this file passes at least one string.
    /// </summary>
    private static string Pick(params string[] choices) => choices[Random.Shared.Next(choices.Length)];

    private void ClearLibrary()
    {
        // The library only holds what was scanned, and nothing else attaches to
        // it, so clearing it is safe at any time.
        bool adult = _settings.TalkStyle == TalkStyle.Adult;
        // The adult talk style picks one of several lines at random. The N0 format adds group
        // separators, so in English 12345 songs reads as "12,345".
        string text =
            adult ? Pick(
                $"Whoa. You really want to nuke all {_library.Count:N0} songs from the library? Hell of a move.",
                $"Holy shit, all {_library.Count:N0} songs? Clear the whole damn library?",
                $"Well fucking hell. Wipe all {_library.Count:N0} songs out of the library?")
            : $"Clear the library? TalkCaster forgets all {_library.Count:N0} scanned songs and the music folders, " +
              "so you can choose new ones, for example a new drive.";
        // The second button (No) is the default, so pressing Enter does not clear the library. Any
        // answer other than Yes cancels, including closing the box.
        if (MessageBox.Show(this,
                text + "\n\nNo song files are deleted. The playlist stays as it is." +
                (adult ? " Relax." : ""),
                "Clear the library", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            if (adult)
                Say(Pick("Phew. Library lives to rock another day.",
                         "Chickened out, huh? Smart.",
                         "Nope? Good call, the music stays."), false);
            return;
        }
        // The library and the saved folder list are emptied and saved together. The rotation is
        // invalidated so automation stops drawing on the songs that were cleared, and then the
        // status text is refreshed.
        _library.Clear();
        _settings.MusicFolders.Clear();
        _settings.Save();
        _rotation.Invalidate();
        UpdateLibraryStatus();
        UpdateStatus();
        Say(adult ? Pick(
                "Well fucking hell, it's gone. The library is cleared. Pick your new music folders.",
                "Oh shit, there goes the whole damn library. Clean slate. Choose the new music folders.",
                "Boom. Library obliterated. Hope you meant it. Now pick some new music folders, hotshot.",
                "And it's gone, like my last paycheck. Choose the new music folders.")
            : Pick(
                "The library has been cleared. Please choose your new music folders to rebuild it.",
                "Library cleared and ready for a fresh start. Choose the new music folders and we'll be back on the air shortly.",
                "The music library is now clear. Select the new music folders to continue."), true);
        // The folder dialog opens straight away. If it is cancelled, the library and the folder
        // list both stay empty.
        MusicFolders();
    }

    private void ShowOptions()
    {
        // The device is remembered before the dialog opens, so the engine is restarted only when
        // the main output device actually changed.
        string main = _settings.MainDevice;
        using var f = new OptionsForm(_settings);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        if (_settings.MainDevice != main)
            _engine.Start(_settings.MainDevice);
        // The microphone settings are applied first, and the two checks below look at the state
        // that leaves behind.
        ApplyMicSettings();
        if (_mic != null && !_engine.Bus.MicOn)
        {
            // The chain never got going, so as far as the studio cares there is
            // no microphone on the air: take the machine off it.
            _engine.Bus.SetMic(null, false);
            // Then give the microphone up, or its level meter goes on reading
            // the frozen level of an input nothing is taking.
            _mic.Dispose(); _mic = null;
        }
        if (_mic != null && _engine.Bus.MicOn)
        {
            // The monitor device may have changed: rebuild it.
            _mic.StopMonitor();
            // The monitor is started again only for headphone monitoring. If that fails, the error
            // is spoken and the rest of the options still apply.
            if (_settings.MicMonitor == MicMonitor.Headphones)
                try { _mic.StartMonitor(_settings.CueDevice); }
                catch (Exception ex) { Say(ex.Message, false); }
        }
        StartExtraOutput();
    }

    // The manual is an HTML page next to the program, opened in the default
    // web browser; when it is missing, the manual on the web site is opened.
    private void OpenManual()
    {
        // AppContext.BaseDirectory is the folder the program runs from.
        string path = Path.Combine(AppContext.BaseDirectory, "TalkCaster-Manual.html");
        string url = File.Exists(path) ? path : "https://docs.example/talkcaster/manual/";
        // With UseShellExecute set, the shell opens a file path or a web address in whatever
        // program is registered for it. Any failure is spoken, not thrown.
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }.ForMono()); }
        catch (Exception ex) { Say("The manual couldn't be opened: " + ex.Message, true); }
    }

    private void ShowKeys()
    {
        // The key list is fixed text that is written here by hand, so changing a key's action or
        // binding also means changing this text.
        using var f = new TextViewForm("TalkCaster keys",
            "TalkCaster keys\n\n" +
            "Playing\n" +
            "F5: Play the next song (or resume after pause)\n" +
            "F6: Next song (crossfades)\n" +
            "F7: Stop (fades out)\n" +
            "F8: Pause or resume\n" +
            "Enter on a song: play it now\n" +
            "Control+Enter: play the selected song next\n" +
            "Control+I: say what's playing and what's next\n" +
            "Control+T: say the time left\n\n" +
            "Playlist\n" +
            "Alt+Up and Alt+Down: move the selected song up or down (it says where it is now)\n" +
            "Space: check or uncheck the selected songs; unchecked songs are skipped, checked ones play\n" +
            "F1: insert the next station ID after the highlighted song; Shift+F1 to choose one\n" +
            "F2: insert the next commercial; Shift+F2 to choose one\n" +
            "F3: insert the next talk bed; Shift+F3 to choose one\n" +
            "  (the sounds come from the cart folders: Jingles, Cart key folders)\n" +
            "Control+Shift+I: add a Winamp playlist (to the playlist, or run automation from it)\n" +
            "Shift+arrows and Control+Space: select several songs; Control+A: select all\n" +
            "Delete: remove the selected songs\n" +
            "Control+C copy, Control+X cut, Control+V paste after the selected song\n" +
            "  (paste also takes songs, folders or playlists copied in File Explorer, " +
            "or copied in Find songs)\n" +
            "Control+O: add songs\n" +
            "Control+Shift+O: add a folder\n" +
            "Control+N: new, empty playlist\n" +
            "Control+Shift+L: open a playlist file (m3u or m3u8); it can replace the songs or go at the end\n" +
            "Control+S: save the playlist back to its file; Control+Shift+S: save it as a new file\n" +
            "F5 with an empty playlist tells you to add songs first\n\n" +
            "Speakers\n" +
            "Alt+V: focus speaker volume (0 to 100 percent); use Up and Down to adjust it\n" +
            "Control+Shift+U: mute or unmute the speakers\n\n" +
            "Headphones\n" +
            "Control+H: preview the selected song in the headphones\n" +
            "Control+Shift+H: stop the headphones\n\n" +
            "Library\n" +
            "Control+F: find songs in the library\n" +
            "Control+L: say how far the library scan has got\n" +
            "Control+Shift+Delete: clear the library and choose new music folders " +
            "(for a new drive; no files are deleted)\n" +
            "Library, Unzip music zip files: choose the zip files you need; " +
            "they're unzipped into a TalkCaster Music folder and added to the library " +
            "(and to the playlist if you like)\n\n" +
            "Automation\n" +
            "Control+M: automation on or off (turning it on while nothing plays starts playing: " +
            "the playlist, or random songs from the library)\n" +
            "Control+Shift+M: live mode (only while automation or the schedule is running: " +
            "turns them off; again to put them back)\n" +
            "Control+E: the schedule\n" +
            "Control+Shift+E: say the next scheduled event\n\n" +
            "Charts and countdowns\n" +
            "Control+Shift+F: charts: load a chart, find a song's chart position, " +
            "make a countdown down to number 1\n" +
            "Jingles, Countdown numbers: record or import \"Number 40\" down to \"Number 1\"\n" +
            "Play, Make the playlist a countdown; Play, Find a song's place in the playlist\n\n" +
            "Broadcasting\n" +
            "F9: connect the encoder highlighted in the Encoders list (Alt+E)\n" +
            "F10: disconnect the highlighted encoder; Control+F10: disconnect them all\n" +
            "F11: line in on or off (guests on a phone, Skype or a second mixer input; " +
            "choose the device in Tools, Options)\n" +
            "Control+G: noise gate on or off (Broadcast, Noise gate settings)\n" +
            "Control+Shift+B: encoders (add, change, name, connect one, " +
            "import from StationPlaylist Studio)\n" +
            "F4: microphone on or off (the music is turned down while it's on)\n" +
            "Control+B: say the broadcast status\n" +
            "Control+Shift+D: FM radio sound on or off (compressed music, bright highs, clear voice)\n" +
            "Control+Shift+K: say the music, microphone and on-air levels (Spoken level meters feature)\n" +
            "Control+Shift+N: say the listener count (it's also in the On the air box, updated every 30 seconds)\n" +
            "Control+R: record or stop recording\n" +
            "Control+D: DSP plugins (Octimax and others) on or off; " +
            "set them up in Tools, DSP plugins\n" +
            "Shows are saved in Documents, TalkCaster, Shows, in a folder per show, " +
            "named with the show name and the date.\n" +
            "\nOn the main window, Tab moves to: Now playing, Time left, Next, " +
            "On the air, Crossfade seconds, Speaker volume, Mute speakers,\n" +
            "When the playlist ends, Automation, Run the schedule,\n" +
            "FM radio station sound, FM station to sound like, Octimax, and the Play, Next, Stop, Pause, Microphone, " +
            "Connect and Record buttons." +
            "\nAlt+Y goes back to the playlist, Alt+C to the crossfade, " +
            "Alt+O to On the air, Alt+U to Automation, Alt+S to Run the schedule." +
            "\nAlt+R checks or unchecks FM radio station sound, Alt+D does Octimax, " +
            "and Alt+K goes to the FM station list. Only one of the two sounds is on at a time.");
        f.ShowDialog(this);
    }

    // The playlist kept from the last session, so closing the program does not
    // throw the playlist away.
    private static string SavedPlaylistPath =>
        Path.Combine(Settings.DataFolder, "current.m3u8");

    private static void ForgetSavedPlaylist()
    {
        // A file that cannot be deleted is only logged, so a failure here never stops the caller.
        try { if (File.Exists(SavedPlaylistPath)) File.Delete(SavedPlaylistPath); }
        catch (Exception ex) { Log.Write("Old playlist could not be removed: " + ex.Message); }
    }

    private void SavePlaylistForNextTime()
    {
        try
        {
            // The data folder is created first so that the first save on a new machine works. The
            // write then skips everything up to and including _current. With 10 rows and _current
            // at 4, rows 5 to 9 are saved, and with _current at -1 every row is saved.
            Directory.CreateDirectory(Settings.DataFolder);
            // What is still to come, not where the listener has arrow-keyed to,
            // and not the songs already played.
            Playlist.WriteM3u(SavedPlaylistPath, _list.Skip(_current + 1));
        }
        catch (Exception ex) { Log.Write("Playlist could not be saved: " + ex.Message); }
    }

    private void LoadSavedPlaylist()
    {
        try
        {
            // Without a saved file nothing is added and the list keeps what it already holds.
            if (!File.Exists(SavedPlaylistPath)) return;
            foreach (var t in Playlist.ReadEntries(SavedPlaylistPath))
            {
                // When the library has the path, its track is used through Copy. Otherwise the
                // entry read from the file is used.
                var track = _library.Find(t.Path)?.Copy() ?? t;
                track.Skip = t.Skip;            // what was ticked is how it comes back
                _list.Add(track);
            }
        }
        catch (Exception ex) { Log.Write("Saved playlist could not be read: " + ex.Message); }
    }

    // -- Jingles, station IDs, commercials and talk beds -----------------------
    // F1 to F3 insert one of the cart sounds into the playlist, after the
    // highlighted song or the playing one.

    private string CartFolder(int k)
    {
        // The folder set for slot k is used when there is one and it is not blank. Otherwise
        // Documents\TalkCaster\<CartFolderNames[k]> is used. For example, with only one folder
        // configured, k = 2 falls back to the default.
        string given = k < _settings.CartKeyFolders.Count ? _settings.CartKeyFolders[k] : "";
        return string.IsNullOrWhiteSpace(given)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "TalkCaster", CartFolderNames[k])
            : given;
    }

    private List<string> CartFiles(int k)
    {
        string folder = CartFolder(k);
        try
        {
            // A missing folder gives an empty list, not an error.
            if (!Directory.Exists(folder)) return [];
            // Subfolders are searched too, and folders that cannot be read are skipped. Only audio
            // files are kept, and they are sorted by full path ignoring case, so the order the F
            // keys step through stays the same between presses.
            return Directory.EnumerateFiles(folder, "*", new EnumerationOptions
                { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Where(Track.IsAudio).OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (Exception ex) { Log.Write("Cart folder: " + ex.Message); return []; }
    }

    // A short label for how a track started, shown in the list and announced, so
    // it is clear why a song nobody picked is there.
    private string CartLabel(Track t)
    {
        // Each of the three folders is tested in order and the first match wins. A separator is
        // put on the end so that a folder ending in IDs does not match a file under a folder
        // ending in IDs2. The result is the cart kind with a capital first letter, followed by ":
        // ".
        for (int k = 0; k < 3; k++)
        {
            string dir = CartFolder(k).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (t.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                return char.ToUpper(CartKinds[k][0]) + CartKinds[k][1..] + ": ";
        }
        // A track from outside every cart folder gets no label.
        return "";
    }

    private void InsertCart(int kind, bool choose = false)
    {
        var files = CartFiles(kind);
        // With no files, the folder is created so it is easy to fill. The empty catch means a
        // folder that cannot be created still gets the spoken hint.
        if (files.Count == 0)
        {
            try { Directory.CreateDirectory(CartFolder(kind)); } catch { }
            Say($"There are no {CartKinds[kind]}s yet. Put the sound files in {CartFolder(kind)}. " +
                "Jingles, Cart key folders changes the folder.", true);
            return;
        }
        string file;
        if (choose)
        {
            using var f = new PickForm("Choose a " + CartKinds[kind] + " to insert",
                files.Select(Path.GetFileNameWithoutExtension));
            if (f.ShowDialog(this) != DialogResult.OK || f.Index < 0) return;
            file = files[f.Index];
            // After picking entry i, the next plain F key press plays entry i + 1.
            _cartTurn[kind] = f.Index + 1;          // the F key carries on round from here
        }
        else file = files[_cartTurn[kind]++ % files.Count];

        // The library's copy is used when the file has been scanned. Otherwise the file is read
        // directly.
        var track = _library.Find(file)?.Copy() ?? Track.Read(file);
        int atRow = FocusedRow;
        // The focused row is used only when it is a real row at or after the playing one. With
        // _current at 3 and row 1 focused, the sound goes in at 4, right after the playing song.
        int at = (atRow >= 0 && atRow >= _current && atRow < _list.Count)
            ? atRow + 1                             // after the song the listener has selected
            : _current + 1;                         // otherwise after the playing song
        Insert(at, [track], select: true);
        // The announcement says "plays next" when the insert position is the next index to play.
        // Otherwise it names the song now just before the sound.
        Say($"{char.ToUpper(CartKinds[kind][0]) + CartKinds[kind][1..]} {track.Display} inserted" +
            $"{(at == NextIndex() ? ", plays next" : " after " + _list[at - 1].Display)}.", false);
    }

    private void ShowCartFolders()
    {
        // The dialog starts from the folders in effect, defaults included, not only the ones that
        // were set by hand.
        using var f = new CartFoldersForm(
            [CartFolder(0), CartFolder(1), CartFolder(2)], CartFolderNames);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _settings.CartKeyFolders = [.. f.Folders];
        _settings.Save();
        RefreshList();                      // labels of songs brought back with an F key changed
        Say("Cart key folders saved.", false);
    }

    private void OpenCartFolders()
    {
        // The folders that are open now, and the place they live in when they
        // have not been pointed anywhere special.
        string parent = Path.GetDirectoryName(CartFolder(0)) ?? "";
        try
        {
            for (int k = 0; k < 3; k++) Directory.CreateDirectory(CartFolder(k));
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(parent) { UseShellExecute = true }.ForMono());
        }
        catch (Exception ex) { Say("The cart folders could not be opened: " + ex.Message, true); }
    }

    private void LineInKey()
    {
        MicInput? old;
        try
        {
            // When the line in is on, it is taken off the air at once, but the device itself is
            // released later.
            if (_engine.Bus.LineOn)
            {
                _engine.Bus.SetLineIn(_lineIn, false);
                Say("Line in off. Your guests are off the air.", true);
                // And let the device go, or its level meter keeps reading the
                // frozen level of an input nothing is taking. It is given up a
                // little later, and only if the line in was not turned back on.
                old = _lineIn;
                // After 600 ms the release runs on the UI thread through BeginInvoke. It does
                // nothing if the line is back on or _lineIn is no longer the same object. So
                // turning it off at 0 ms and on again at 300 ms keeps the device open.
                System.Threading.Tasks.Task.Delay(600).ContinueWith(_ =>
                    BeginInvoke(() =>
                    {
                        if (_engine.Bus.LineOn || !ReferenceEquals(_lineIn, old)) return;
                        _engine.Bus.SetLineIn(null, false);
                        _lineIn = null;
                        old?.Dispose();
                    }));
            }
            else
            {
                // An empty device name means none has been chosen, so nothing is opened.
                if (_settings.LineInDevice.Length == 0)
                {
                    Say("Choose the line in device first: Tools, Options, Line in for guests.", true);
                    return;
                }
                // An existing device object is reused, including one that is still waiting for its
                // delayed release.
                if (_lineIn == null) _lineIn = new MicInput(_settings.LineInDevice);
                // The music is turned down to this level while the guests are on.
                _engine.Bus.LineDuckLevel =
                    Math.Clamp(_settings.MusicLevelWithLineIn, 0, 100) / 100f;
                _engine.Bus.SetLineIn(_lineIn, true);
                Say("Line in on. Your guests are on the air.", true);
            }
        }
        catch (Exception ex)
        {
            // On any failure the line is taken off the bus, the device is disposed and the field
            // is cleared, so the next F11 press starts fresh.
            Log.Write("Line in: " + ex);
            Say("The line in could not start: " + ex.Message, true);
            _engine.Bus.SetLineIn(null, false);
            _lineIn?.Dispose();
            _lineIn = null;
        }
        // The on-air display is refreshed on every path, including a failure and turning the line
        // off.
        UpdateOnAir();
    }

    // -- Noise gate --------------------------------------------------------

    // The noise gate FM radio sound puts on the microphone and the line in: the
    // chosen station's, or a default one when no station is chosen.
    private NoiseGate FmStationGate()
    {
        // A new gate is made on each call. The station's gate values are passed in the same order
        // as the three defaults.
        var station = _settings.Fm.StationSound;
        return station == null
            ? new NoiseGate(-45, 25, 90)
            : new NoiseGate(station.GateDb, station.GateRangeDb, station.GateReleaseMs);
    }

    private void ApplyGate()
    {
        var g = _settings.Gate;
        // While FmRadioGate is set, the microphone and line-in gates come from the FM station and
        // the gate settings do not affect them. The on-air gate always comes from the settings.
        _engine.Bus.MicGate = FmRadioGate
            ? FmStationGate()
            : NoiseGate.For(g, g.OnMic);
        _engine.Bus.LineGate = FmRadioGate
            ? FmStationGate()
            : NoiseGate.For(g, g.OnLineIn);
        _engine.Bus.AirGate = NoiseGate.For(g, g.OnAir);
    }

    private void ToggleGate()
    {
        // The flag is flipped and saved before ApplyGate, so the bus picks up the new state.
        _settings.Gate.On = !_settings.Gate.On;
        _settings.Save();
        ApplyGate();
        UpdateOnAir();
        Say(_settings.Gate.On ? "Noise gate on." : "Noise gate off.", true);
    }

    private void ShowNoiseGate()
    {
        using var f = new NoiseGateForm(_settings.Gate);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        ApplyGate();
        UpdateOnAir();
    }

    // A short description of the noise gate's state, with the parts the gate is
    // actually working on, for the broadcast status line.
    private string GateText()
    {
        // The FM station gate is checked first, then the dry voice, then the user's gate settings.
        // Each result starts with a space so it can be appended to the status line. For example,
        // with the gate on for the microphone and on-air, it reads " Noise gate on the microphone,
        // everything on the air."
        string station = _settings.Fm.StationSound != null ? " Station voice." : " Dry radio voice.";
        if (FmRadioGate) return " FM station noise gate on the microphone and line in." +
                                (FmDryVoice ? station : "");
        if (FmDryVoice) return station;
        var g = _settings.Gate;
        if (!g.On) return "";
        var on = new List<string>();
        if (g.OnMic) on.Add("microphone");
        if (g.OnLineIn) on.Add("line in");
        if (g.OnAir) on.Add("everything on the air");
        return on.Count == 0 ? "" : " Noise gate on the " + string.Join(", ", on) + ".";
    }

    private void ShowWinampPlaylists()
    {
        // When the lookup finds no playlists, the spoken help explains where to make one, and no
        // list is opened.
        var found = Winamp.Playlists(null);
        if (found.Count == 0)
        {
            Say("No Winamp playlists were found. Make one in Winamp's Media Library, " +
                "under Playlists, then try again. A playlist saved from Winamp as a " +
                "file opens with File, Open a playlist.", true);
            return;
        }
        using var f = new WinampForm(found, this);
        f.ShowDialog(this);
    }

    internal async Task AddPlaylistFileAsync(string path, string name)
    {
        // StartBusy refuses a second job while one is running, and the finally block clears _busy
        // even if reading fails.
        if (!StartBusy()) return;
        try
        {
            var files = Playlist.ReadM3u(path);
            var tracks = await ReadTracksAsync(files, "Adding the playlist");
            AppendSongsAndSelectLast(tracks);
            // Entries that did not become tracks count as missing. A file of 12 entries with 10
            // read reports "2 could not be found."
            int missing = files.Count - tracks.Count;
            // The F5 hint is given only when nothing is loaded to play and at least one song was
            // added.
            Say($"{name}: {tracks.Count} {(tracks.Count == 1 ? "song" : "songs")} added." +
                (missing > 0 ? $" {missing} could not be found." : "") +
                (_deck == null && tracks.Count > 0 ? " Press F5 to play." : ""), false);
        }
        catch (Exception ex) { Say("The playlist could not be read: " + ex.Message, true); }
        finally { _busy = false; }
    }

    internal void UsePlaylistForAutomation(string path, string name, bool only)
    {
        // With only set, this playlist replaces every source, names the set and turns hour plans
        // off. Either way, a source that is the Same as one already listed is not added twice.
        var src = new AutoSource { Kind = SourceKind.PlaylistFile, Path = path };
        if (only)
        {
            _settings.AutomationSources.Sources.Clear();
            _settings.AutomationSources.Name = name;
            _settings.UseHourPlans = false;
        }
        if (!_settings.AutomationSources.Sources.Any(x => x.Same(src)))
            _settings.AutomationSources.Sources.Add(src);
        // The combo box is moved to its third entry along with the setting, so the control matches
        // the setting.
        if (only && _settings.WhenListEnds != ListEndAction.RandomFromLibrary)
        {
            _settings.WhenListEnds = ListEndAction.RandomFromLibrary;
            _whenEnds.SelectedIndex = 2;
        }
        // Queued automation entries are removed and the rotation is invalidated before the count
        // is taken, so the count reflects the new sources.
        RemoveQueuedAutomation();
        _settings.Save();
        _rotation.Invalidate();
        RefreshList();
        UpdateStatus();
        int count = _rotation.Count(_settings.AutomationSources);
        if (only)
        {
            Say($"Automation now plays from the Winamp playlist {name}: {count:N0} songs.", true);
            // Automation is switched on only in the replacing case, and only when it is off.
            if (!_settings.Automation) UserSetAutomation(true);
        }
        else
            Say($"{name} added to the automation sources. {count:N0} songs in the automation sources." +
                (_settings.Automation ? "" : " Control+M turns automation on."), true);
    }

    // Unzips every music zip file in the music folders that has not been
    // unzipped before, then lets the library pick up the new songs.
    private async void UnzipMusicFolders(bool say)
    {
        // _unzipping is shared with ChooseZipsToUnzip, so only one unzip pass runs at a time. When
        // say is false, the run is silent unless songs are found.
        if (_unzipping)
        {
            if (say) Say("Already unzipping.", false);
            return;
        }
        _unzipping = true;
        try
        {
            // The folder list is copied before the background work, so edits made during the run
            // do not affect it.
            var folders = _settings.MusicFolders.ToList();
            if (say) Say("Looking for music zip files in the music folders.", false);
            var (zips, songs) = await Task.Run(() =>
            {
                int zipCount = 0, songCount = 0;
                foreach (string folder in folders.Where(Directory.Exists))
                    foreach (string zip in ZipMusic.FindZips(folder))
                    {
                        // Zips already marked done are skipped. A zip that throws is logged and
                        // never marked, so it is tried again on the next pass.
                        if (ZipMusic.Done(zip)) continue;
                        try
                        {
                            int n = ZipMusic.Unzip(zip, folder).Count;
                            ZipMusic.MarkDone(zip);
                            // A zip counts only when it yields at least one song.
                            if (n > 0) { zipCount++; songCount += n; }
                        }
                        catch (Exception ex) { Log.Write("Unzip " + zip + ": " + ex.Message); }
                    }
                return (zipCount, songCount);
            });
            // The library is asked to look for new songs only when something was unzipped. The
            // finally block resets the flag on this early return as well.
            if (songs > 0)
            {
                Say($"Unzipped {songs:N0} {(songs == 1 ? "song" : "songs")} from {zips} zip " +
                    $"{(zips == 1 ? "file" : "files")} into TalkCaster Music. Adding them to the library.", true);
                _library.CheckForNew(_settings.MusicFolders);
                return;
            }
            if (say) Say("No new music zip files were found.", false);
        }
        finally { _unzipping = false; }
    }

    // Lists the zip files in the music folders and unzips the ones chosen,
    // adding them to the playlist too if asked.
    private async void ChooseZipsToUnzip()
    {
        // The flag is checked here but not set until after the search and the choice.
        if (_unzipping)
        {
            Say("Already unzipping. Wait for it to finish.", false);
            return;
        }
        var folders = _settings.MusicFolders.ToList();
        if (folders.Count == 0)
        {
            Say("There are no music folders yet.", true);
            return;
        }
        Say("Looking for zip files in the music folders.", false);
        // Each zip is paired with its music folder, which is where it is unzipped into.
        var found = await Task.Run(() => folders.Where(Directory.Exists)
            .SelectMany(root => ZipMusic.FindZips(root).Select(zip => (root, zip))).ToList());
        if (found.Count == 0)
        {
            Say("There are no zip files in the music folders.", true);
            return;
        }
        // Zips that were already unzipped are still listed, with a note. The chosen indexes map
        // straight back onto found.
        var names = found.Select(f => Path.GetFileNameWithoutExtension(f.zip) +
                (ZipMusic.Done(f.zip) ? ", already unzipped" : "") + ", in " + Path.GetDirectoryName(f.zip))
            .ToList();
        using var pick = new ZipPickForm($"Unzip music zip files ({found.Count})", names);
        // Cancelling, or choosing nothing, ends the command without unzipping.
        if (pick.ShowDialog(this) != DialogResult.OK || pick.Chosen.Count == 0) return;
        var chosen = pick.Chosen.Select(i => found[i]).ToList();
        // The automatic pass may have begun during the search or the choice.
        if (_unzipping) { Say("Already unzipping. Wait for it to finish.", false); return; }
        _unzipping = true;
        try
        {
            Say($"Unzipping {chosen.Count} zip {(chosen.Count == 1 ? "file" : "files")}. This can take a while.", true);
            // Chosen zips are unzipped even when they are marked done. Each success is marked and
            // its folder collected, while a failure is logged and left out of the folders and the
            // song total.
            var (unzipped, songs) = await Task.Run(() =>
            {
                var into = new List<string>();
                int total = 0;
                foreach (var (root, zip) in chosen)
                {
                    try
                    {
                        var (folder, count) = ZipMusic.Unzip(zip, root);
                        ZipMusic.MarkDone(zip);
                        into.Add(folder);
                        total += count;
                    }
                    catch (Exception ex) { Log.Write("Unzip " + zip + ": " + ex.Message); }
                }
                return (into, total);
            });
            // The total is announced even when it is zero.
            Say($"Unzipped {songs:N0} {(songs == 1 ? "song" : "songs")} into TalkCaster Music.", true);
            _library.CheckForNew(_settings.MusicFolders);
            // This runs inside the try, so _unzipping stays set until the songs have been added to
            // the playlist.
            if (pick.AddToPlaylist)
                await AddUnzippedToPlaylist(unzipped);
        }
        finally { _unzipping = false; }
    }
}
