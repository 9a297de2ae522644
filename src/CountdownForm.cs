using System.Drawing;
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Recording the countdown numbers. Choose a number, record it, and when you
/// stop, TalkCaster moves on to the next one down, so the whole countdown can
/// be recorded in one go. Headphones while recording, so the screen reader
/// doesn't end up in the file.
/// </summary>
public sealed class CountdownForm : SimpleDialog
{
    private readonly Settings _s;
    private readonly Action<string> _onAir;
    private readonly Action<string> _preview;
    private readonly Action _stopPreview;
    private readonly NumericUpDown _top;
    private readonly ListBox _list;
    private readonly TextBox _status;
    private readonly Button _record;
    private MicRecorder? _recorder;
    private int _recordingNumber;

    public CountdownForm(Settings s, Action<string> onAir, Action<string> preview, Action stopPreview)
        : base("Countdown numbers", 640, 560)
    {
        _s = s;
        _onAir = onAir;
        _preview = preview;
        _stopPreview = stopPreview;
        _top = new NumericUpDown { Minimum = 1, Maximum = 100, Width = 80 };
        // Setting Value outside Minimum to Maximum throws, so a stored 0 becomes 1 and 150 becomes
        // 100.
        _top.Value = Math.Clamp(s.CountdownTop, 1, 100);
        _list = new ListBox { Width = 520, Height = 220 };
        _status = new TextBox { Width = 560, ReadOnly = true, BackColor = SystemColors.Window };

        Add("&Count down from (the highest number, 1 to 100)", _top);
        Add("&Numbers (highest first)", _list);
        Add("&What to do", _status);
        var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(600, 0) };
        // Kept so its text can switch between Record and Stop.
        _record = Row("&Record this number", () => RecordOrStop(), row);
        Row("Play in the &headphones", () =>
        {
            string? file = FileFor(Selected);
            if (file != null) _preview(file); else Say("That number isn't recorded yet.");
        }, row);
        Row("Play on the &air now", () =>
        {
            string? file = FileFor(Selected);
            if (file != null) _onAir(file); else Say("That number isn't recorded yet.");
        }, row);
        Row("&Import a folder of number files...", Import, row);
        Row("&Open the countdown folder", () =>
        {
            // Created first so Explorer can open it even before anything is recorded.
            Directory.CreateDirectory(Countdown.Folder);
            System.Diagnostics.Process.Start("explorer.exe", Countdown.Folder);
        }, row);
        Body.Controls.Add(row);
        Body.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(580, 0),
            Text = "Use headphones while you record, so your screen reader isn't recorded. " +
                   "Choose a number, press Record (Alt+R), say it the way you want it on the air, " +
                   "for example \"Number 12!\", then press Alt+R again to stop. TalkCaster moves to " +
                   "the next number down, so you can record the whole countdown in one go. " +
                   "You can also import ready-made files: each file's name just needs its number " +
                   "in it, like 12.mp3 or Number 12.wav.",
        });
        CancelButton = AddButton("Close", DialogResult.Cancel);

        _top.ValueChanged += (_, _) =>
        {
            _s.CountdownTop = (int)_top.Value;
            _s.Save();
            // The same list position now names a different number. Top 10 at position 2 is number
            // 8, and after raising the top to 12 it is number 10.
            Fill(_list.SelectedIndex);
        };
        // Prompt leaves the status alone while a recording runs.
        _list.SelectedIndexChanged += (_, _) => Prompt();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                string? file = FileFor(Selected);
                if (file != null) _preview(file);
                e.Handled = e.SuppressKeyPress = true;
            }
        };
        FormClosing += (_, _) =>
        {
            // Closing saves any recording in progress without moving on, and silences the
            // headphones.
            StopRecording(false);
            _stopPreview();
        };
        Fill(0);
    }

    private void Say(string text) => ScreenReader.Speak(this, text, true);

    /// <summary>The number the focused entry is for. The list runs in reverse.</summary>
    private int Selected => _list.SelectedIndex < 0 ? 0 : (int)_top.Value - _list.SelectedIndex;

    /// <summary>Where a number is recorded until it is stopped; not an audio name, so never listed.</summary>
    private static string Recording => Path.Combine(Countdown.Folder, "Recording.tmp");

    /// <summary>
    /// Numbers of 0 or less, meaning no selection, never have a file.
    /// </summary>
    private static string? FileFor(int n) =>
        n > 0 && Countdown.Files().TryGetValue(n, out string? path) ? path : null;

    /// <summary>
    /// The list runs from the top number down to 1, because that's the order
    /// the countdown is recorded in.
    /// </summary>
    private void Fill(int select)
    {
        var files = Countdown.Files();
        _list.BeginUpdate();
        _list.Items.Clear();
        // Position i holds number top minus i, which is what Selected relies on. With top 10,
        // position 0 is 10 and position 9 is 1.
        for (int n = (int)_top.Value; n >= 1; n--)
            _list.Items.Add($"Number {n}: {(files.ContainsKey(n) ? "recorded" : "not recorded yet")}");
        _list.EndUpdate();
        // Clamping keeps the selection valid after the top is lowered. The list is never empty
        // because the top is at least 1.
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
        Prompt();
    }

    /// <summary>What to record next, worked out as the list changes.</summary>
    private void Prompt()
    {
        if (_recorder != null) return;     // Don't argue with a recording in progress.
        // Counts only numbers from 1 to the current top.
        int left = Enumerable.Range(1, (int)_top.Value).Count(n => FileFor(n) == null);
        _status.Text = $"Say: Number {Selected}. " +
                       (left == 0 ? "Every number is recorded." : $"{left} numbers still to record.");
    }

    private void RecordOrStop()
    {
        // The same button both starts and stops.
        if (_recorder != null) { StopRecording(true); return; }
        int n = Selected;
        if (n <= 0) return;
        try
        {
            // Stops any preview before the microphone opens.
            _stopPreview();
            // Recorded to a file of its own, so an earlier recording of the number is replaced
            // only when the new one is done.
            Directory.CreateDirectory(Countdown.Folder);
            _recorder = new MicRecorder(_s.MicDevice, Recording);
            // Remembered because the selection can move while recording.
            _recordingNumber = n;
            _record.Text = "Stop &recording";
            _status.Text = $"Recording number {n}. Say it now, then press Alt+R to stop.";
            Say($"Recording number {n}.");
        }
        catch (Exception ex)
        {
            _recorder = null;
            Error("The microphone couldn't be opened: " + ex.Message);
        }
    }

    /// <summary>Stopping a recording means that number is done: move on to the next down.</summary>
    private void StopRecording(bool moveOn)
    {
        if (_recorder == null) return;
        // Disposing the recorder is what ends the recording.
        _recorder.Dispose();
        _recorder = null;
        _record.Text = "&Record this number";
        int saved = _recordingNumber;
        try { File.Move(Recording, Countdown.NewPath(saved), true); }
        catch (Exception ex) { Error($"Number {saved} couldn't be saved: " + ex.Message); return; }
        // When the form is closing there is nothing to refill or announce.
        if (!moveOn) return;
        // One position down from the recorded number is the next lower number, and number 1 stays
        // put at the end. With top 10, number 7 at position 3 moves to number 6 at position 4.
        int next = Math.Min(_list.Items.Count - 1, (int)_top.Value - saved + 1);
        Fill(next);
        // Both use the remembered number, not the selection, which may have moved.
        Say(saved > 1 ? $"Number {saved} saved. Next: number {saved - 1}." : "Number 1 saved. That's the whole countdown!");
        _list.Focus();
    }

    private void Import()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder with the countdown number files",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        int count = 0;
        Directory.CreateDirectory(Countdown.Folder);
        // Only audio files directly in the chosen folder are read, not subfolders.
        foreach (string file in Directory.EnumerateFiles(dialog.SelectedPath).Where(Track.IsAudio))
        {
            int n = Countdown.NumberOf(file);
            // Files whose name gives no number are skipped. Numbers above the top are still copied
            // but appear only once the top is raised.
            if (n == 0) continue;
            string target;
            try { target = Countdown.NewPath(n); }
            catch (Exception ex) { Log.Write("Countdown import: " + ex.Message); continue; }
            // Keeps the file's own format.
            target = Path.ChangeExtension(target, Path.GetExtension(file));
            // Existing recordings are overwritten. A failed copy is logged and not counted, and
            // the import carries on.
            try { File.Copy(file, target, true); count++; }
            catch (Exception ex) { Log.Write("Countdown import: " + ex.Message); }
        }
        // Refilled at the same position so the recorded marks update.
        Fill(_list.SelectedIndex);
        Say(count == 0 ? "No number files were found. Each file's name needs its number in it, like 12.mp3."
            : $"Imported {count} numbers.");
    }

    /// <summary>A button in the row, and where its keyboard work begins.</summary>
    private static Button Row(string text, Action a, FlowLayoutPanel row)
    {
        // Like AddButton, but into the given row instead of the dialog's button bar.
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => a();
        row.Controls.Add(b);
        return b;
    }
}
