/*
 * Builds the main window's menu bar, routes the keys that the menus only label, edits the playlist
 * (selection, clipboard copy, cut and paste), and picks the next song for the deck. The playlist
 * lives in three pieces of shared state: _list holds the tracks, the _playlist list box shows
 * them, and _current is the index of the song on air. Edits change _list first and shift _current
 * to match. They then call RefreshList and SelectOnly so the selection and keyboard caret land on
 * a sensible row. PrepareNext asks NextIndex for a row, drops rows whose file is gone, and can
 * append a library song from automation when the list runs out.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// TalkCaster's main window: internet radio playout and broadcasting for screen reader
/// users. Everything hangs off a menu bar.
/// </summary>
public sealed partial class MainForm : Form, IRemoteHost
{
    /// <summary>
    /// Each Item call pairs a label with a shortcut and an action. Where the shortcut is Keys.None
    /// and a key name follows as a string, that key is not a menu accelerator: ProcessCmdKey or
    /// PlaylistKeyDown dispatches it.
    /// </summary>
    private void BuildMenu()
    {
        var menu = new MenuStrip();

        // ---- File ----
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&New playlist", Keys.Control | Keys.N, () => ClearPlaylist(true)),
            Item("&Add songs...", Keys.Control | Keys.O, AddFiles),
            Item("Add a &folder...", Keys.Control | Keys.Shift | Keys.O, AddFolder),
            Item("&Open a playlist...", Keys.Control | Keys.Shift | Keys.L, OpenPlaylist),
            Item("Add a &Winamp playlist...", Keys.Control | Keys.Shift | Keys.I, ShowWinampPlaylists),
            Item("Add from Open&Drive...", Keys.Control | Keys.Shift | Keys.G, AddFromOpenDrive),
            Item("OpenDrive acco&unt...", Keys.None, OpenDriveAccount),
            Item("&Save the playlist", Keys.Control | Keys.S, SavePlaylist),
            Item("Sa&ve the playlist as...", Keys.Control | Keys.Shift | Keys.S, SavePlaylistAs),
            Item("&Clear the playlist", Keys.None, () => ClearPlaylist(false)),
            new ToolStripSeparator(),
            Item("E&xit", Keys.Alt | Keys.F4, Close),
        });

        // ---- Play ----
        var play = new ToolStripMenuItem("&Play");
        // Ctrl+C, Ctrl+X, Ctrl+V, Ctrl+A, Enter, Delete and Space are only labels here.
        // PlaylistKeyDown handles them, so they act on songs only while the playlist has focus and
        // keep their usual meaning in other controls.
        play.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Play", Keys.None, PlayKey, "F5"),
            Item("&Next song", Keys.None, NextKey, "F6"),
            Item("&Stop", Keys.None, StopKey, "F7"),
            Item("P&ause or resume", Keys.None, PauseKey, "F8"),
            new ToolStripSeparator(),
            Item("Play the selected song &now", Keys.None, PlaySelected, "Enter"),
            Item("Play the selected song ne&xt", Keys.Control | Keys.Enter, () => MoveSelectedToNext()),
            Item("Move &up", Keys.Alt | Keys.Up, () => MoveSelected(-1)),
            Item("Move &down", Keys.Alt | Keys.Down, () => MoveSelected(1)),
            Item("Check or unchec&k the selected songs (play or skip)", Keys.None, ToggleSkip, "Space"),
            Item("Check all the songs", Keys.None, CheckAll),
            Item("&Remove the selected songs", Keys.None, RemoveSelected, "Delete"),
            Item("&Copy the selected songs", Keys.None, () => CopySelected(false), "Ctrl+C"),
            Item("Cu&t the selected songs", Keys.None, () => CopySelected(true), "Ctrl+X"),
            Item("Pa&ste songs after the selected one", Keys.None, Paste, "Ctrl+V"),
            Item("Select a&ll", Keys.None, SelectAll, "Ctrl+A"),
            Item("Shu&ffle the songs after the current one", Keys.None, ShuffleRest),
            Item("Find a song's &place in the playlist...", Keys.None, ShowPosition),
            Item("Make the playlist a c&ountdown...", Keys.None, MakeCountdown),
            new ToolStripSeparator(),
            Item("Record a &voice track before the selected song...", Keys.Control | Keys.Shift | Keys.V, RecordVoiceTrack),
            Item("Pre&view the selected song in the headphones", Keys.Control | Keys.H, PreviewSelected),
            Item("Stop the &headphones", Keys.Control | Keys.Shift | Keys.H, StopPreview),
            new ToolStripSeparator(),
            Item("Say what's pla&ying", Keys.Control | Keys.I, SayNowPlaying),
            Item("Say the &time left", Keys.Control | Keys.T, SayTimeLeft),
        });

        // ---- Library ----
        var library = new ToolStripMenuItem("&Library");
        library.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Find songs...", Keys.Control | Keys.F, FindSongs),
            Item("Say the library &progress", Keys.Control | Keys.L, () => Say(_libraryBox.Text, interrupt: true)),
            Item("&Music folders...", Keys.None, MusicFolders),
            Item("&Analyze the whole library in the background (or stop)", Keys.None, AnalyzeWholeLibrary),
            Item("Say the a&nalysis", Keys.None, SayAnalysis),
            Item("&Scan the music folders again", Keys.None, () => { _library.Rescan(_settings.MusicFolders); Say("Scanning the music folders."); }),
            Item("&Unzip music zip files (choose which)...", Keys.None, ChooseZipsToUnzip),
            Item("&Clear the library and choose new music folders...", Keys.Control | Keys.Shift | Keys.Delete, ClearLibrary),
            new ToolStripSeparator(),
            Item("Auto-&tag songs (look them up online)...", Keys.None, ShowAutoTag),
            Item("&Charts and chart positions...", Keys.Control | Keys.Shift | Keys.F, ShowCharts),
            _autoTagNewItem,
        });

        // ---- Schedule ----
        var schedule = new ToolStripMenuItem("&Automation");
        // These three items are fields rather than Item calls. Their handlers are attached here,
        // and the items are then placed in the Automation menu below.
        _automationItem.ShortcutKeys = Keys.Control | Keys.M;
        // The new state is the negation of the saved setting, not of the item's Checked mark. The
        // settings stay the source of truth even if the mark has drifted.
        _automationItem.Click += (_, _) => UserSetAutomation(!_settings.Automation);
        _scheduleItem.Click += (_, _) => SetRunSchedule(!_settings.RunSchedule, speak: true);
        _liveItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.M;
        _liveItem.Click += (_, _) => SetLive(!_live);
        schedule.DropDownItems.AddRange(new ToolStripItem[]
        {
            _automationItem,
            Item("Automation s&ources...", Keys.Control | Keys.Shift | Keys.A, ShowAutomationSources),
            Item("&Hour plans...", Keys.Control | Keys.Shift | Keys.P, ShowHourPlans),
            Item("Say the hour plan on &now", Keys.Control | Keys.Shift | Keys.W, SayPlanNow),
            Item("&Clear the automation sources", Keys.None, ClearAutomationSources),
            Item("Use a sa&ved set of sources...", Keys.None, UseSavedSet),
            new ToolStripSeparator(),
            Item("&Schedule...", Keys.Control | Keys.E, ShowSchedule),
            _scheduleItem,
            Item("Say the next scheduled &event", Keys.Control | Keys.Shift | Keys.E, SayNextEvent),
            new ToolStripSeparator(),
            _liveItem,
        });

        // ---- Broadcast ----
        var broadcast = new ToolStripMenuItem("&Broadcast");
        broadcast.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Connect the highlighted encoder", Keys.None, ConnectKey, "F9"),
            Item("&Disconnect the highlighted encoder", Keys.None, DisconnectKey, "F10"),
            Item("Disconnect a&ll encoders", Keys.Control | Keys.F10, DisconnectAll),
            Item("&Microphone on or off", Keys.None, MicKey, "F4"),
            Item("Line &in (guests) on or off", Keys.None, LineInKey, "F11"),
            Item("&Noise gate on or off", Keys.Control | Keys.G, ToggleGate),
            Item("Noise &gate settings...", Keys.None, ShowNoiseGate),
            Item("&Say the broadcast status", Keys.Control | Keys.B, () => Say(_onAir.Text, true)),
            Item("Say the &listener count", Keys.Control | Keys.Shift | Keys.N,
                () => RefreshListeners(say: true)),
            this.ForFeature(Features.Meters, Item("Say the le&vels", Keys.Control | Keys.Shift | Keys.K, SayLevels)),
            this.ForFeature(Features.Meters, Item("Sound chec&k...", Keys.None, ShowSoundCheck)),
            this.ForFeature(Features.DeadAir, Item("Dead &air protection...", Keys.None, ShowDeadAir)),
            new ToolStripSeparator(),
            Item("&Record or stop recording", Keys.Control | Keys.R, RecordKey),
            Item("&Open the recordings folder", Keys.None, OpenRecordings),
            new ToolStripSeparator(),
            Item("&Encoders...", Keys.Control | Keys.Shift | Keys.B, ShowEncoders),
        });

        // ---- Jingles ----
        var jingles = new ToolStripMenuItem("&Jingles");
        // Cart index 0 is station IDs, 1 is commercials and 2 is talk beds, matching the F1 to F3
        // cases in ProcessCmdKey. The choose: true variants use the same indexes.
        jingles.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Jingle keys...", Keys.Control | Keys.Shift | Keys.J, ShowCarts),
            new ToolStripSeparator(),
            Item("Insert a station &ID", Keys.None, () => InsertCart(0), "F1"),
            Item("Insert a co&mmercial", Keys.None, () => InsertCart(1), "F2"),
            Item("Insert a &talk bed", Keys.None, () => InsertCart(2), "F3"),
            Item("Choose a station ID to insert...", Keys.None, () => InsertCart(0, choose: true), "Shift+F1"),
            Item("Choose a commercial to insert...", Keys.None, () => InsertCart(1, choose: true), "Shift+F2"),
            Item("Choose a talk bed to insert...", Keys.None, () => InsertCart(2, choose: true), "Shift+F3"),
            Item("Cart key &folders...", Keys.None, ShowCartFolders),
            Item("&Open the cart folders", Keys.None, OpenCartFolders),
            new ToolStripSeparator(),
            Item("&Countdown numbers...", Keys.None, ShowCountdownNumbers),
            Item("&Stop all jingles", Keys.None, StopCarts),
        });

        // ---- Tools ----
        var tools = new ToolStripMenuItem("&Tools");
        tools.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Options...", Keys.None, ShowOptions),
            Item("&Features...", Keys.None, ShowFeatures),
            this.ForFeature(Features.MicFx, Item("&Microphone processing...", Keys.None, ShowMicFx)),
            this.ForFeature(Features.Licensing, Item("&Licensing reports (SoundExchange, ASCAP, BMI)...", Keys.None, ShowLicensingReports)),
            Item("Open a station &profile...", Keys.None, () => StationFiles.OpenStation(this)),
            Item("Back up station settings...", Keys.None, () => StationFiles.Backup(this, _settings)),
            Item("Restore station settings...", Keys.None,
                () => StationFiles.Restore(this, () => _streamers.Values.Any(s => s.State != StreamState.Off) || _recorder.Recording)),
            Item("Export station reports...", Keys.None, () => HistoryReports.Export(this)),
            Item("&Remote control and requests...", Keys.None, ShowRemoteSettings),
            Item("Re&quests...", Keys.Control | Keys.Shift | Keys.Q, ShowRequests),
            Item("&DSP plugins (Octimax and others)...", Keys.None, ShowDsp),
            Item("&FM radio sound on or off", Keys.Control | Keys.Shift | Keys.D, () =>
            {
                // This tests the effective mode but writes the on-air setting. If FM is in effect
                // it turns processing off; any other mode, including the plugin mode, switches
                // straight to FM. The setting is saved, then StartDsp(true) applies it.
                _settings.OnAirProcessing = _settings.EffectiveProcessing == ProcessingMode.FmRadio
                    ? ProcessingMode.Off : ProcessingMode.FmRadio;
                _settings.Save();
                StartDsp(true);
            }),
            Item("FM radio sound s&ettings...", Keys.None, ShowFm),
            Item("DSP plugins o&n or off", Keys.Control | Keys.D, () =>
            {
                // This mirrors the FM toggle. Plugin mode in effect turns processing off, and any
                // other mode, FM included, switches to plugin mode.
                _settings.OnAirProcessing = _settings.EffectiveProcessing == ProcessingMode.Winamp
                    ? ProcessingMode.Off : ProcessingMode.Winamp;
                _settings.Save();
                StartDsp(true);
            }),
        });

        // ---- Help ----
        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Keys", Keys.Control | Keys.F1, ShowKeys),
            Item("&Manual (opens in your web browser)", Keys.None, OpenManual),
            Item("Check for &updates...", Keys.None, async () => await Updates.Check(this, true)),
            Item("&About TalkCaster", Keys.None, () => MessageBox.Show(this,
                "TalkCaster " + Application.ProductVersion.Split('+')[0] + "\n" +
                "Free beta: every feature is free while TalkCaster is in beta.\n" +
                "Internet radio broadcasting for screen reader users.\n" +
                "Copyright 2026 Pat Sample.", "About TalkCaster",
                MessageBoxButtons.OK, MessageBoxIcon.Information)),
        });

        // The bar's left-to-right order is set here, not by the order the menus were built.
        // Jingles therefore comes before Broadcast.
        menu.Items.AddRange(new ToolStripItem[]
        {
            file, play, library, schedule, jingles, broadcast, tools, help,
        });
        MainMenuStrip = menu;
        Controls.Add(menu);
    }

    /// <summary>
    /// The menus show these keys only as hints, so the window handles them itself.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey sees keys before the focused control does, so these keys work from any
        // control. Returning true consumes the key, and nothing else receives it.
        switch (keyData)
        {
            case Keys.F1:
                InsertCart(0);
                return true;
            case Keys.F2:
                InsertCart(1);
                return true;
            case Keys.F3:
                InsertCart(2);
                return true;
            case Keys.Shift | Keys.F1:
                InsertCart(0, choose: true);
                return true;
            case Keys.Shift | Keys.F2:
                InsertCart(1, choose: true);
                return true;
            case Keys.Shift | Keys.F3:
                InsertCart(2, choose: true);
                return true;
            case Keys.F11:
                LineInKey();
                return true;
            case Keys.F4:
                MicKey();
                return true;
            case Keys.F5:
                PlayKey();
                return true;
            case Keys.F6:
                NextKey();
                return true;
            case Keys.F7:
                StopKey();
                return true;
            case Keys.F8:
                PauseKey();
                return true;
            case Keys.F9:
                ConnectKey();
                return true;
            case Keys.F10:
                DisconnectKey();
                return true;
        }
        var code = keyData & Keys.KeyCode;
        var mods = keyData & Keys.Modifiers;
        // Only plain Ctrl or exactly Ctrl+Shift with a top-row digit count. Alt or other extra
        // modifiers fall through to the checks below.
        if (code >= Keys.D0 && code <= Keys.D9 && (mods == Keys.Control || mods == (Keys.Control | Keys.Shift)))
        {
            // The digits map to carts in keyboard order with 0 last. Ctrl+1 gives n = 0, Ctrl+3
            // gives 2 and Ctrl+0 gives 9. Shift adds 10, so Ctrl+Shift+3 plays cart 12 and
            // Ctrl+Shift+0 plays cart 19.
            var n = code == Keys.D0 ? 9 : (int)code - (int)Keys.D1;
            PlayCart(mods == Keys.Control ? n : n + 10);
            return true;
        }
        if (keyData == (Keys.Control | Keys.Shift | Keys.U))
        {
            _monitorMuted.Checked = !_monitorMuted.Checked;
            return true;
        }
        // Everything else goes to the base class, which is where the real menu shortcut keys set
        // above get matched.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ==================================================================
    // Playlist editing
    // ==================================================================

    private void PlaylistKeyDown(object sender, KeyEventArgs e)
    {
        // Each branch requires an exact modifier set. Ctrl+Shift+C or Shift+Delete, for example,
        // reach the list box unhandled.
        var handled = true;
        if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            PlaySelected();
        else if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None)
            RemoveSelected();
        else if (e.KeyCode == Keys.C && e.Modifiers == Keys.Control)
            CopySelected(false);
        else if (e.KeyCode == Keys.X && e.Modifiers == Keys.Control)
            CopySelected(true);
        else if (e.KeyCode == Keys.V && e.Modifiers == Keys.Control)
            Paste();
        else if (e.KeyCode == Keys.A && e.Modifiers == Keys.Control)
            SelectAll();
        else if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None)
            ToggleSkip();
        else if (e.KeyCode == Keys.Up && e.Modifiers == Keys.Alt)
            MoveSelected(-1);
        else if (e.KeyCode == Keys.Down && e.Modifiers == Keys.Alt)
            MoveSelected(1);
        else
            handled = false;
        // SuppressKeyPress also stops the KeyPress that would follow. The list box then never
        // applies its own meaning for keys such as Space or Ctrl+A on top of the playlist action.
        if (handled)
            e.Handled = e.SuppressKeyPress = true;
    }

    /// <summary>
    /// The row the user is acting on. WinForms keeps two different ideas of this: the
    /// keyboard caret (NVDA reads it with the up/down arrows) and SelectedIndex. Clicking
    /// or arrowing moves the caret. Ctrl or Shift clicks leave the caret outside a
    /// selection of several rows, so that case keeps SelectedIndex.
    /// </summary>
    private int FocusedRow
    {
        get
        {
            // An empty list gives -1. Every path below also returns -1 rather than an index at or
            // beyond _list.Count.
            if (_playlist.Items.Count == 0) return -1;
            var caret = _playlist.IsHandleCreated ? (int)SendMessage(_playlist.Handle, LB_GETCARETINDEX, 0, 0) : -1;
            // The caret wins only when its row is part of the selection. Example: rows 2 and 5 are
            // Ctrl-clicked and the caret is then moved to unselected row 7. Row 7 is ignored and
            // SelectedIndex, 2, is used.
            if (caret >= 0 && caret < _list.Count && _playlist.GetSelected(caret)) return caret;
            var sel = _playlist.SelectedIndex;
            // With no usable SelectedIndex, an in-range caret is returned even if its row is
            // unselected.
            if (sel < 0 || sel >= _list.Count) return caret >= 0 && caret < _list.Count ? caret : -1;
            return sel;
        }
    }

    private void SetCaret(int i)
    {
        // The call does nothing before the list box has a window handle or for an out-of-range
        // index. Callers may pass a clamped or stale index without checking.
        if (_playlist.IsHandleCreated && i >= 0 && i < _playlist.Items.Count)
            SendMessage(_playlist.Handle, LB_SETCARETINDEX, i, 0);
    }

    /// <summary>One row selected, and the caret (the focus) there after anything that
    /// rebuilt the list. Keyboard reading follows the selection, so this keeps the
    /// arrow keys on the row the user sees.</summary>
    private void SelectOnly(int i)
    {
        // An out-of-range index, including any index into an empty list, leaves the current
        // selection untouched.
        if (i < 0 || i >= _playlist.Items.Count) return;
        _playlist.ClearSelected();
        _playlist.SetSelected(i, true);
        SetCaret(i);
    }

    /// <summary>
    /// The result is in ascending order, and rows the list box has beyond _list are left out.
    /// CopySelected relies on rows[0] being the lowest selected row.
    /// </summary>
    private List<int> SelectedRows() =>
        _playlist.SelectedIndices.Cast<int>().Where(i => i < _list.Count).OrderBy(i => i).ToList();

    private void SelectAll()
    {
        // Rows are selected one at a time. BeginUpdate and EndUpdate hold back repainting until
        // all are set.
        _playlist.BeginUpdate();
        for (var i = 0; i < _playlist.Items.Count; i++) _playlist.SetSelected(i, true);
        _playlist.EndUpdate();
        Say($"All {_playlist.Items.Count} songs selected.");
    }

    /// <summary>
    /// Files are carried three ways at once: as .m3u text, so TalkCaster can re-read them,
    /// as a file list, so Explorer treats them as files, and as plain text naming the files.
    /// </summary>
    public static void CopyToClipboard(IReadOnlyList<Track> tracks)
    {
        // With nothing to copy, the clipboard is left as it was.
        if (tracks.Count == 0) return;
        var data = new DataObject();
        var m3u = new StringBuilder("#EXTM3U\n");
        foreach (var t in tracks)
            m3u.Append($"#EXTINF:{(int)t.Duration.TotalSeconds},{t.Display}\n{t.Path}\n");
        // ClipFormat is the private format that Paste looks for before anything else.
        data.SetData(ClipFormat, m3u.ToString());
        var paths = new StringCollection();
        // Only the file list drops duplicate paths, compared without regard to case. The m3u text
        // and plain text keep repeats, so pasting TalkCaster's own format restores a song listed
        // twice.
        paths.AddRange(tracks.Select(t => t.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        data.SetFileDropList(paths);
        data.SetText(string.Join(Environment.NewLine, tracks.Select(t => t.Path)));
        // copy: true asks Windows to keep the data on the clipboard after TalkCaster closes.
        Clipboard.SetDataObject(data, copy: true);
    }

    private void CopySelected(bool cut)
    {
        var rows = SelectedRows();
        if (rows.Count == 0) { Say("No songs are selected."); return; }
        CopyToClipboard(rows.Select(i => _list[i]).ToList());
        if (!cut)
        {
            Say(rows.Count == 1 ? "Copied " + _list[rows[0]].Display : $"{rows.Count} songs copied.");
            return;
        }
        // The current row is protected only while a deck exists. With no deck loaded, the row at
        // _current can be cut like any other.
        var current = _deck != null ? _current : -1;
        var removed = 0;
        // Rows are removed from the highest index down, so each removal leaves the indexes still
        // waiting in the loop unchanged. _current drops by one for every removed row at or above
        // it, so the song that plays next stays the same.
        foreach (var i in rows.OrderByDescending(i => i))
        {
            if (i == current) continue;     // never cut the song on air
            _list.RemoveAt(i);
            if (i <= _current) _current--;
            removed++;
        }
        // The old selection is cleared before the rebuild so stale indexes don't carry over onto
        // different songs.
        _playlist.ClearSelected();
        RefreshList();
        // Focus goes to where the lowest cut row was, clamped to the new last row.
        if (_playlist.Items.Count > 0) SelectOnly(Math.Min(rows[0], _playlist.Items.Count - 1));
        Say($"{removed} {(removed == 1 ? "song" : "songs")} cut."
            + (removed < rows.Count ? " The playing song stays." : ""));
    }

    /// <summary>
    /// Paste after the focused row, or at the end. Reads TalkCaster's own clipboard form
    /// first (which keeps song lengths), then whatever Explorer put there: files, folders
    /// with everything in them, playlists, and plain text that names files.
    /// </summary>
    private async void Paste()
    {
        // The insert point is taken before any await. It is clamped again at insert time because
        // the list can change while the clipboard contents are being expanded.
        var at = FocusedRow >= 0 ? FocusedRow + 1 : _list.Count;
        try
        {
            var data = Clipboard.GetDataObject();
            if (data == null) { Say("There's nothing to paste."); return; }
            List<Track> added;
            if (data.GetDataPresent(ClipFormat) && data.GetData(ClipFormat) is string m3u)
            {
                // The private format is written to a fixed temp file because Playlist.ReadEntries
                // reads from a path. Each paste reuses and then deletes that file.
                var tmp = Path.Combine(Path.GetTempPath(), "talkcaster-paste.m3u8");
                File.WriteAllText(tmp, m3u);
                added = Playlist.ReadEntries(tmp);
                File.Delete(tmp);
            }
            else
            {
                var paths = new List<string>();
                // A file list takes precedence over text. Text is split into lines, and each line
                // is trimmed of whitespace, including the carriage return of Windows line ends,
                // and of surrounding quotes. The line "\"D:\\a.mp3\"\r" becomes D:\a.mp3.
                if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] files)
                    paths.AddRange(files);
                else if (data.GetDataPresent(DataFormats.UnicodeText) && data.GetData(DataFormats.UnicodeText) is string text)
                    paths.AddRange(text.Split('\n').Select(l => l.Trim().Trim('"')).Where(l => l.Length > 0));
                if (paths.Count == 0) { Say("There are no songs on the clipboard."); return; }
                // If StartBusy refuses, the paste ends without speaking anything. Once it
                // succeeds, the finally block below clears _busy however the expansion ends.
                if (!StartBusy()) return;
                try
                {
                    // Folders and playlists can hold thousands of songs, so they are
                    // opened off the window's thread.
                    var expanded = await Task.Run(() =>
                    {
                        var outPaths = new List<string>();
                        foreach (var p in paths)
                        {
                            // Folders are searched through every subfolder and skip ones that
                            // can't be read. Only audio files are kept, sorted by path without
                            // regard to case.
                            if (Directory.Exists(p))
                                outPaths.AddRange(Directory.EnumerateFiles(p, "*", new EnumerationOptions
                                    { RecurseSubdirectories = true, IgnoreInaccessible = true })
                                    .Where(Track.IsAudio).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                            else if (p.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase)
                                     || p.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
                            {
                                // A playlist path that no longer exists is skipped. Any other
                                // non-audio path is dropped silently.
                                if (File.Exists(p)) outPaths.AddRange(Playlist.ReadM3u(p));
                            }
                            else if (Track.IsAudio(p)) outPaths.Add(p);
                        }
                        return outPaths;
                    });
                    added = await ReadTracksAsync(expanded, "Pasting songs");
                }
                finally { _busy = false; }
            }
            // This also covers clipboard paths that were all filtered out or could not be read as
            // tracks.
            if (added.Count == 0) { Say("There are no songs on the clipboard."); return; }
            Insert(Math.Min(at, _list.Count), added);
            // The first pasted song becomes the only selected row and gets the caret.
            SelectOnly(Math.Min(at, _playlist.Items.Count - 1));
            Say(added.Count == 1 ? "Pasted " + added[0].Display : $"{added.Count} songs pasted.");
        }
        catch (Exception ex)
        {
            // Any failure in the try block, such as the clipboard being held by another program or
            // a bad playlist file, is only announced. It is not rethrown.
            Say("Couldn't paste: " + ex.Message);
        }
    }

    // ==================================================================
    // Playout
    // ==================================================================

    private void Say(string text, bool interrupt = false) => ScreenReader.Speak(this, text, interrupt);

    /// <summary>
    /// The crossfade value is read from its control on every use and never cached.
    /// </summary>
    private double Fade => (double)_crossfade.Value;

    private int NextIndex()
    {
        // Stepping starts at _current + 1, so a _current of -1 starts at row 0. At most Count
        // steps are taken, which visits every row once.
        for (var step = 1; step <= _list.Count; step++)
        {
            var i = _current + step;
            if (i >= _list.Count)
            {
                // Past the end, the search stops unless the list-end action is StartAgain, which
                // wraps. Example: Count 5, _current 3, row 4 skipped. Step 1 checks 4; step 2
                // gives 5, which wraps to row 0. If every other row is skipped, the last step
                // lands on _current itself and the same song plays again.
                if (_settings.WhenListEnds != ListEndAction.StartAgain) return -1;
                i %= _list.Count;
            }
            if (!_list[i].Skip) return i;
        }
        // -1 means every row is marked to skip, or the end was reached without wrapping.
        return -1;
    }

    /// <summary>
    /// The first Skip is LINQ, dropping rows up to and including _current. The second is each
    /// track's play-or-skip flag. Only rows after the current one are checked, with no wrap to the
    /// top.
    /// </summary>
    private bool NothingLeftToPlay =>
        !_list.Skip(_current + 1).Any(t => !t.Skip);

    // Skips songs whose file has vanished while they were waiting in the list (deleted,
    // or their drive unplugged), so the deck is handed something it can actually open.
    private int PrepareNext()
    {
        // Each pass either returns or removes one row, so Count + 2 passes, counted from the
        // Count at the start, are enough to end the loop even if every file is gone.
        for (int guard = 0, passes = _list.Count + 2; guard < passes; guard++)
        {
            var i = NextIndex();
            // A library song is added only when the list is exhausted, the list-end action is
            // RandomFromLibrary and automation is on.
            if (i < 0 && _settings.WhenListEnds == ListEndAction.RandomFromLibrary && _settings.Automation)
            {
                // The list has run out, so automation takes a song out of the library.
                var filler = NextFromAutomation();
                // Automation having nothing to offer ends the search with no next song.
                if (filler == null) return -1;
                _list.Add(filler);
                i = _list.Count - 1;
            }
            if (i < 0) return -1;
            // A missing file is announced, logged and removed, and the loop asks again. A missing
            // library filler is dropped the same way.
            if (File.Exists(_list[i].Path)) return i;
            Say("Skipped " + _list[i].Display + ": the file was not found.");
            Log.Write("Skipped, file not found: " + _list[i].Path);
            _list.RemoveAt(i);
            // Removing a row at or above _current shifts the playing song up one, so _current
            // follows it. NextIndex then resumes from the same place.
            if (i <= _current) _current--;
        }
        return -1;
    }
}
