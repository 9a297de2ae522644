/*
 * Handles what the station does when its output falls silent, and starts the chosen on-air
 * processing. Dead-air recovery tries a fallback chain: resume the paused song, then the next
 * song, then a backup track inserted after the current one. The announcer is told what happened,
 * the event is logged, and an alert is sent only once while the flag stays set. StartDsp tears
 * down the old processing and installs the new one. A plugin chain is built off the UI thread, and
 * a generation counter throws away chains whose request has been replaced. Small helpers build
 * form fields and menu items, and a dialog edits the three cart-key folders.
 */
namespace TalkCaster;

public sealed partial class MainForm : Form, IRemoteHost
{
    /// <summary>Dead air: the sound coming out has stopped. Put something on the air.
    /// A song that is only paused gets carried on; otherwise the next song in the
    /// playlist, or a track from the backup folder, the automation or the station's
    /// own library. The announcer is told, the log has the reason, and one alert
    /// goes out.</summary>
    void RecoverFromDeadAir(DeadAirSettings s)
    {
        string did;
        // Each branch sets did, and it goes into the spoken and logged message below. A paused
        // engine wins over skipping ahead.
        if (_engine.Paused) { _engine.Resume(); did = "carried on with the paused song"; }
        else if (_deck != null && StartNext(0.3)) did = "skipped to the next song";
        else
        {
            // Only reached when there is no deck or StartNext refuses.
            Track? backup = BackupTrack(s);
            if (backup != null)
            {
                // The clamp keeps the index in range. With 5 songs and _current 4 it gives 5,
                // which appends to the end; with _current -1 it gives 0.
                _list.Insert(Math.Clamp(_current + 1, 0, _list.Count), backup);
                RefreshList();
                did = StartNext(0.3) ? "started the backup music: " + backup.Display
                    : "couldn't start the backup music";
            }
            else did = "found no backup music to play. Choose a backup folder in Broadcast, Dead air protection";
        }
        UpdateStatus();
        string said = $"Dead air for {s.SilentSeconds} seconds. TalkCaster {did}.";
        Say(said);
        Log.Write(said);
        // Speech and the log happen on every recovery, but the alert goes out only while
        // _deadAirEmailed is false.
        if (!_deadAirEmailed)
        {
            _deadAirEmailed = true;
            Alerts.Send(s, "dead air", said);
        }
    }

    /// <summary>
    /// Tries three sources in order: a random audio file under the backup folder (recursively),
    /// then automation, then a random library track whose file still exists. Returns null only when
    /// all three come up empty.
    /// </summary>
    Track? BackupTrack(DeadAirSettings s)
    {
        try
        {
            if (s.BackupFolder.Length > 0 && Directory.Exists(s.BackupFolder))
            {
                var files = Directory.EnumerateFiles(s.BackupFolder, "*", SearchOption.AllDirectories)
                    .Where(Track.IsAudio).ToList();
                if (files.Count > 0)
                {
                    string f = files[Random.Shared.Next(files.Count)];
                    // If the library already knows the file, its entry is used; otherwise a track
                    // is built from the file name.
                    return _library.Find(f) ?? Track.FromFileName(f);
                }
            }
        }
        catch (Exception ex) { Log.Write("Backup folder: " + ex.Message); }
        Track? au = NextFromAutomation();
        if (au != null) return au;
        var all = _library.All().Where(t => File.Exists(t.Path)).ToList();
        return all.Count > 0 ? all[Random.Shared.Next(all.Count)] : null;
    }

    void ShowDeadAir()
    {
        using var f = new DeadAirForm(_settings.DeadAir!);
        // Cancel, or OK with no Result, leaves the saved settings untouched.
        if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
        _settings.DeadAir = f.Result;
        _settings.Save();
        Say("Dead air protection saved.");
    }

    void ShowLicensingReports()
    {
        // Uses the first encoder with a non-blank trimmed station name, or "" when none has one.
        string station = _settings.Encoders.Select(e => e.StationName.Trim()).FirstOrDefault(n => n.Length > 0) ?? "";
        LicensingReports.Export(this, station);
    }

    // Cart sounds: F1 to F3 put the next station ID, commercial or talk bed from its
    // folder into the playlist.
    static readonly string[] CartKinds = ["station ID", "commercial", "talk bed"];
    static readonly string[] CartFolderNames = ["Station IDs", "Commercials", "Talk beds"];

    /// <summary>Adds a label and its control to a table of fields.</summary>
    static void Field(TableLayoutPanel panel, string label, Control c, bool fill = false)
    {
        var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
        // Strips the mnemonic ampersand, so the accessible name reads "Name" rather than "&Name".
        c.AccessibleName = label.Replace("&", "");
        if (fill) c.Dock = DockStyle.Fill; else c.Anchor = AnchorStyles.Left;
        // The label goes in before the control, so in the table's fill order it sits in the cell
        // just before its control.
        panel.Controls.Add(l);
        panel.Controls.Add(c);
    }

    internal static ToolStripMenuItem Item(string text, Keys keys, Action click, string? keyText = null)
    {
        var i = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        // Only overrides the shortcut text shown in the menu; ShortcutKeys still sets the real
        // key.
        if (keyText != null) i.ShortcutKeyDisplayString = keyText;
        i.Click += (_, _) => click();
        return i;
    }

    internal static string ListenerCountText(BroadcastSettings e, Listeners.Result r)
        => r.Count is int n ? $"{n} {(n == 1 ? "listener" : "listeners")}" : r.Problem;

    /// <summary>Sets up the on-air processing chosen in the settings: FM radio sound,
    /// the built-in processor, DSP plugins or none.</summary>
    async void StartDsp(bool speak)
    {
        // Each call takes a new generation number. After the await, a chain is installed only if
        // no later call has bumped the number in the meantime.
        int generation = ++_dspGeneration;
        DspChain? old = _dsp;
        // The old chain is unhooked from the bus before it is disposed, so the bus never holds a
        // disposed chain.
        _engine.Bus.Dsp = null;
        _dsp = null;
        old?.Dispose();
        var plugins = _settings.DspPlugins.Where(p => p.Enabled).ToList();
        ProcessingMode mode = _settings.EffectiveProcessing;
        ShowSoundBoxes();
        _engine.Bus.BuiltInProcessor = mode == ProcessingMode.BuiltIn
            ? _engine.Bus.BuiltInProcessor ?? new Processor(ProcessorSettings.For("Radio"))
            : null;
        _engine.Bus.Fm = mode == ProcessingMode.FmRadio ? new FmProcessor(_settings.Fm) : null;
        ApplyMicFx();
        ApplyGate();
        if (mode == ProcessingMode.FmRadio)
        {
            if (speak) Say("FM radio sound on, " + _settings.Fm.DisplayName + ".");
            UpdateOnAir();
            return;
        }
        if (mode == ProcessingMode.BuiltIn)
        {
            if (speak) Say("Built-in processing on. Radio preset.");
            return;
        }
        // This covers Off, and also Winamp mode with no enabled plugins. Both end here without
        // building a chain.
        if (mode != ProcessingMode.Winamp || plugins.Count == 0)
        {
            if (speak) Say(mode == ProcessingMode.Off ? "On-air processing off." : "No DSP plugins are set up. Choose DSP plugins in the Tools menu.");
            UpdateOnAir();
            return;
        }
        try
        {
            // The chain is built on the thread pool, so the UI thread isn't blocked while plugins
            // load.
            DspChain chain = await Task.Run(() => new DspChain(plugins));
            if (generation != _dspGeneration)
            {
                chain.Dispose();
                return;
            }
            // Died may fire off the UI thread, so the handling is marshalled with BeginInvoke.
            chain.Died += why => BeginInvoke(new Action(() =>
            {
                // Ignores the death of a chain that has already been replaced or removed.
                if (!ReferenceEquals(_dsp, chain)) return;
                _engine.Bus.Dsp = null;
                Say(why + ". The sound carries on without them. Press Control+D twice to try again.");
                UpdateOnAir();
            }));
            _dsp = chain;
            _engine.Bus.Dsp = chain;
            var failed = chain.Status.Where(s => !s.Item1).Select(s => s.Item2).ToList();
            // Failures are spoken even when speak is false. With speak false and one failed
            // plugin, only the " Not working: ..." part is said.
            if (speak || failed.Count > 0)
                Say((chain.Names.Length > 0 ? "DSP plugins on: " + chain.Names + "." : "")
                    + (failed.Count > 0 ? " Not working: " + string.Join("; ", failed) : ""));
        }
        catch (Exception ex)
        {
            Log.Write("DSP: " + ex);
            Say("The DSP plugins could not start: " + ex.Message);
        }
        UpdateOnAir();
    }
}

public sealed class CartFoldersForm : SimpleDialog
{
    readonly TextBox[] _boxes = new TextBox[3];
    /// <summary>
    /// Trims spaces and surrounding quotes, so ` "C:\Ads" ` becomes C:\Ads.
    /// </summary>
    public string[] Folders => _boxes.Select(b => b.Text.Trim().Trim('"')).ToArray();

    public CartFoldersForm(string[] folders, string[] names) : base("Cart key folders", 640, 460)
    {
        string[] keys = ["F1", "F2", "F3"];
        for (int i = 0; i < 3; i++)
        {
            TextBox box = _boxes[i] = Add(keys[i] + ": " + names[i] + " folder", new TextBox { Width = 540, Text = folders[i] });
            var b = new Button { Text = "Browse for the " + names[i].ToLowerInvariant() + " folder...", AutoSize = true };
            // Copied into a per-iteration local because the click lambda runs after the loop, when
            // i would be 3.
            string name = names[i];
            b.Click += (_, _) =>
            {
                using var d = new FolderBrowserDialog { Description = "Choose the " + name.ToLowerInvariant() + " folder", UseDescriptionForTitle = true };
                if (Directory.Exists(box.Text)) d.InitialDirectory = box.Text;
                if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.SelectedPath;
                box.Focus();
            };
            Body.Controls.Add(b);
        }
        Add("", new Label { AutoSize = true, MaximumSize = new Size(580, 0),
            Text = "F1, F2 or F3 puts the next sound from that folder into the playlist after the highlighted song, taking turns. Shift with the key lets you choose which one." });
        OkCancel(() =>
        {
            foreach (var b in _boxes)
            {
                // Cleaned the same way as Folders. Blank boxes are allowed and skipped.
                string p = b.Text.Trim().Trim('"');
                if (p.Length == 0) continue;
                // Creates each folder now. The first one that fails shows an error, focuses its
                // box, and returns false.
                try { Directory.CreateDirectory(p); }
                catch (Exception ex) { Error("That folder can't be used: " + ex.Message); b.Focus(); return false; }
            }
            return true;
        });
    }
}
