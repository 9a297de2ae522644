/*
 * Edits the shared Settings object in a single dialog. It covers playback and capture devices,
 * music levels under the microphone and line in, monitoring, transitions and loudness, spoken
 * announcements and recording. Each control is filled from s, with numbers clamped into the
 * control's range. The OK callback first creates the recordings folder and stops with an error if
 * that fails; only then does it copy every control back into s. Device boxes put a fixed first row
 * ahead of the device list, so list index i sits at row i+1, and row 0 saves as an empty string.
 */
namespace TalkCaster;

/// <summary>
/// Sound devices, where things are recorded and the talk flags.
/// </summary>
public sealed class OptionsForm : SimpleDialog
{
    public OptionsForm(Settings s)
        : base("Options", 640, 760)
    {
        // Output devices, shared by the main, headphone and extra-output boxes; the same list is
        // indexed again at OK, so rows map back to the devices listed here.
        var devices = AudioEngine.Devices(false);
        // Builds an output box whose first row is the Windows default. A stored Id found at list
        // index i is shown at row i+1, and an Id that isn't in the list falls back to row 0. For
        // example, an Id matching devices[2] selects row 3.
        ComboBox Devices(string label, string current)
        {
            var box = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 500,
            };
            box.Items.Add("Windows default sound device");
            foreach (var (_, name) in devices) box.Items.Add(name);
            var i = devices.FindIndex(d => d.Id == current);
            box.SelectedIndex = i < 0 ? 0 : i + 1;
            return Add(label, box);
        }

        // An absent Id lands on row 0, so pressing OK while a saved device is unplugged stores the
        // default in its place.
        var main = Devices("&Main (on the air) sound device", s.MainDevice);
        var cue = Devices("&Headphones (preview) sound device", s.CueDevice);

        // Capture devices, which feed both the microphone box and the line-in box.
        var inputs = AudioEngine.Devices(true);
        var mic = Add("M&icrophone or mixer input",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 500 });
        mic.Items.Add("Windows default microphone");
        foreach (var (_, name) in inputs) mic.Items.Add(name);
        var at = inputs.FindIndex(d => d.Id == s.MicDevice);
        mic.SelectedIndex = at < 0 ? 0 : at + 1;

        // a third source, much the same as the microphone except F11 starts it
        var line = Add("Line in for &guests (phone, Skype or a second mixer input; F11 puts it on the air)",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 500 });
        // Row 0 here means no line in at all, not a Windows default.
        line.Items.Add("None");
        foreach (var (_, name) in inputs) line.Items.Add(name);
        var lineat = inputs.FindIndex(d => d.Id == s.LineInDevice);
        line.SelectedIndex = lineat < 0 ? 0 : lineat + 1;

        // The value is clamped first because NumericUpDown throws when Value is set outside
        // Minimum and Maximum, so an out-of-range saved number would otherwise throw here.
        var lineLevel = Add("Music level while line in is on (percent)",
            new NumericUpDown
            {
                Minimum = 0,
                Maximum = 100,
                Increment = 5,
                Value = Math.Clamp(s.MusicLevelWithLineIn, 0, 100),
                Width = 80,
            });

        var level = Add("Music &level while the microphone is on (percent)",
            new NumericUpDown
            {
                Minimum = 0,
                Maximum = 100,
                Increment = 5,
                Value = Math.Clamp(s.MusicLevelWithMic, 0, 100),
                Width = 80,
            });

        var hear = Add("&Hear yourself while the microphone is on",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 500 });
        hear.Items.AddRange(new object[] {
            "No",
            "Yes, in the headphones (preview) sound device, with the least delay",
            "Yes, in the main sound device, mixed with the music" });
        // The three rows follow MicMonitor's order, since the index is cast to and from that enum.
        hear.SelectedIndex = (int)s.MicMonitor;

        var extra = Add("Also send the on-air sound to (for TeamTalk, with a virtual audio cable)",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 500 });
        // Row 0 means no extra output; the other rows follow the same device list as the main box.
        extra.Items.Add("Nothing");
        foreach (var (_, name) in devices) extra.Items.Add(name);
        var e = devices.FindIndex(d => d.Id == s.ExtraOutputDevice);
        extra.SelectedIndex = e < 0 ? 0 : e + 1;

        // song ends
        var smart = Add("", new CheckBox
        {
            Text = "Smart &transitions: skip silence, start the next song where an ending fades, keep cold endings tight",
            Checked = s.SmartTransitions,
            AutoSize = true,
        });
        var even = Add("", new CheckBox
        {
            Text = "Even out the lou&dness between songs",
            Checked = s.EvenLoudness,
            AutoSize = true,
        });
        // No DecimalPlaces is set, so the target moves in whole dB; a stored -35 shows as -30, and
        // a stored -3 shows as -6.
        var target = Add("Loudness to aim for (dB, -23 quiet to -10 loud; -16 is usual for internet radio)",
            new NumericUpDown
            {
                Minimum = -30,
                Maximum = -6,
                Value = (decimal)Math.Clamp(s.TargetLoudness, -30, -6),
                Width = 80,
            });
        // Half-second steps with one decimal place; the value is cast back to double at OK.
        var vt = Add("Voice tracks start this many seconds before the end of the song before",
            new NumericUpDown
            {
                Minimum = 0,
                Maximum = 20,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Value = (decimal)Math.Clamp(s.VoiceTrackOverlap, 0, 20),
                Width = 80,
            });
        var voiceIntro = Add("Start the next song under the end of a voice track (seconds, 0 to disable)",
            new NumericUpDown
            {
                Minimum = 0,
                Maximum = 20,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Value = (decimal)Math.Clamp(s.VoiceTrackIntroOverlap, 0, 20),
                Width = 80,
            });

        var style = Add("How TalkCaster &talks back (for example when you clear the library)",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 500 });
        style.Items.AddRange(new object[]
        {
            "Professional mode: radio-style messages",
            "Adult mode: funny messages, with swearing",
        });
        // The two rows follow TalkStyle's order, since the index is cast to and from that enum.
        style.SelectedIndex = (int)s.TalkStyle;

        var autoUnzip = Add("", new CheckBox
        {
            Text = "Unzip music zip files in my music folders by themselves (otherwise only the ones I choose in Library, Unzip music zip files)",
            Checked = s.AutoUnzip,
            AutoSize = true,
        });
        var fresh = Add("", new CheckBox
        {
            Text = "Start &fresh: an empty playlist and automation off when TalkCaster starts (the library is still remembered)",
            Checked = s.StartFresh,
            AutoSize = true,
        });

        var sayNew = Add("", new CheckBox
        {
            Text = "&Say each new song",
            Checked = s.SayNewSong,
            AutoSize = true,
        });
        var warn = Add("", new CheckBox
        {
            Text = "Say when a song is about to &end",
            Checked = s.SayEndWarning,
            AutoSize = true,
        });
        // The range is 3 to 60 seconds, so a stored 2 shows as 3 and is saved as 3 on OK.
        var secs = Add("&Seconds before the end", new NumericUpDown
        {
            Minimum = 3,
            Maximum = 60,
            Value = Math.Clamp(s.EndWarningSeconds, 3, 60),
            Width = 80,
        });

        // where things are recorded
        var folder = Add("&Recordings folder (each show gets its own folder inside it)",
            new TextBox { Width = 500, Text = s.RecordingRoot });
        var browse = new Button { Text = "&Browse...", AutoSize = true };
        // Opens at the typed folder only if it exists, and puts focus back on the text box
        // afterwards.
        browse.Click += delegate
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where shows are recorded",
                UseDescriptionForTitle = true,
            };
            if (Directory.Exists(folder.Text)) dialog.InitialDirectory = folder.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            folder.Focus();
        };
        Body.Controls.Add(browse);

        var auto = Add("", new CheckBox
        {
            Text = "Record every show when I go on the &air",
            Checked = s.RecordWhenOnAir,
            AutoSize = true,
        });

        // The MP3 bitrates on offer. A stored rate not in this list selects index 3, which is 192
        // kbps, and OK then saves 192.
        var rates = new[] { 96, 128, 160, 192, 256, 320 };
        var quality = Add("Recording &quality (MP3)",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 });
        foreach (var r in rates) quality.Items.Add($"{r} kbps");
        var q = Array.IndexOf(rates, s.RecordBitrate);
        quality.SelectedIndex = q < 0 ? 3 : q;

        OkCancel(() =>
        {
            // Quotes and spaces are trimmed off, and an empty box skips the folder check entirely.
            var dir = folder.Text.Trim().Trim('"');
            if (dir.Length > 0)
            {
                try
                {
                    // CreateDirectory also succeeds when the folder already exists, so this checks
                    // that the path can be made or used. Any failure, such as an invalid path or
                    // denied access, is shown with its message and returns before anything in s is
                    // changed.
                    Directory.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    Error("That recordings folder can't be used: " + ex.Message);
                    folder.Focus();
                    return false;
                }
            }

            // Empty text or the default folder, compared without regard to case, both store an
            // empty RecordingFolder; any other folder is stored as typed.
            s.RecordingFolder = dir.Length == 0 ||
                string.Equals(dir, Recorder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                ? "" : dir;
            s.RecordWhenOnAir = auto.Checked;
            // Math.Max turns a -1 index into 0 before rates is indexed.
            s.RecordBitrate = rates[Math.Max(0, quality.SelectedIndex)];
            // Row 0 saves an empty Id, and any other row r saves devices[r - 1].Id, undoing the +1
            // shift used when filling.
            s.MainDevice = main.SelectedIndex <= 0 ? "" : devices[main.SelectedIndex - 1].Id;
            s.CueDevice = cue.SelectedIndex <= 0 ? "" : devices[cue.SelectedIndex - 1].Id;
            s.MicDevice = mic.SelectedIndex <= 0 ? "" : inputs[mic.SelectedIndex - 1].Id;
            // Casting the decimal to int is exact, since these boxes have no decimal places.
            s.MusicLevelWithMic = (int)level.Value;
            s.LineInDevice = line.SelectedIndex <= 0 ? "" : inputs[line.SelectedIndex - 1].Id;
            s.MusicLevelWithLineIn = (int)lineLevel.Value;
            s.MicMonitor = (MicMonitor)Math.Max(0, hear.SelectedIndex);
            s.ExtraOutputDevice = extra.SelectedIndex <= 0 ? "" : devices[extra.SelectedIndex - 1].Id;
            s.StartFresh = fresh.Checked;
            s.AutoUnzip = autoUnzip.Checked;
            s.TalkStyle = (TalkStyle)Math.Max(0, style.SelectedIndex);
            s.SmartTransitions = smart.Checked;
            s.EvenLoudness = even.Checked;
            s.TargetLoudness = (double)target.Value;
            s.VoiceTrackOverlap = (double)vt.Value;
            s.VoiceTrackIntroOverlap = (double)voiceIntro.Value;
            s.SayNewSong = sayNew.Checked;
            s.SayEndWarning = warn.Checked;
            s.EndWarningSeconds = (int)secs.Value;
            return true;
        });
    }
}
