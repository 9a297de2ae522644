/*
 * Shows the encoders in Settings.Encoders as a list that stays refreshed, where list row i is
 * always encoder i. Every change (add, edit, move, remove, import) updates Encoders, saves the
 * settings and rebuilds the list with Fill. A one-second timer only rewrites rows whose text
 * changed. The caller supplies the status text, the connect or disconnect action, and a callback
 * that runs before an encoder is removed. SplImportForm lets the user check which found Studio
 * encoders are brought in.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Manages the several encoders TalkCaster feeds at once:
///
///   List         - a screen-reader list, one line per encoder: the name, whether it's connected, what it
///                  connects to, and the audio format.
///   Connect      - connects the highlighted encoder, or disconnects it if it's running.
///   Change       - the settings panel for the highlighted one; applies the next time it connects.
///   Add          - a new one with the default settings.
///   Move         - moves the highlighted one up or down the list.
///   Remove       - asks first, and saves.
///   Import       - reads the encoder settings StationPlaylist Studio saved, with their passwords.
/// </summary>
public sealed class EncodersForm : SimpleDialog
{
    readonly ListBox _list = new() { Width = 600, Height = 200, HorizontalScrollbar = true };
    readonly Settings _s;
    /// <summary>
    /// The status text comes from the caller. Change relies on it starting with "Not connected"
    /// when the encoder is idle.
    /// </summary>
    readonly Func<BroadcastSettings, string> _status;
    readonly Action<BroadcastSettings> _toggle, _removed;
    /// <summary>
    /// The timer runs from construction and is disposed when the form closes.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    public EncodersForm(Settings s, Func<BroadcastSettings, string> status, Action<BroadcastSettings> toggle, Action<BroadcastSettings> removed)
        : base("Encoders", 680, 440)
    {
        _s = s;
        _status = status;
        _toggle = toggle;
        _removed = removed;

        Add("&Encoders (to go on the air with F9, check them in the main window's Encoders to connect with F9 list)", _list);
        var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(640, 0) };
        Button(row, "&Connect or disconnect", () =>
        {
            var e = Selected();
            if (e != null) { _toggle(e); UpdateRows(); }
        });
        Button(row, "C&hange...", Change);
        Button(row, "&Add an encoder...", AddEncoder);
        Button(row, "&Import from StationPlaylist Studio...", Import);
        Button(row, "Move &up", () => MoveEncoder(-1));
        Button(row, "Move &down", () => MoveEncoder(1));
        Button(row, "&Remove", Remove);
        Body.Controls.Add(row);
        var close = AddButton("Close", DialogResult.Cancel);
        CancelButton = close;

        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None) { Change(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None) { Remove(); e.Handled = e.SuppressKeyPress = true; }
        };
        _list.DoubleClick += (_, _) => Change();
        _timer.Tick += (_, _) => UpdateRows();
        _timer.Start();
        // Stops the timer and releases it, since it has no other owner in this form.
        FormClosed += (_, _) => _timer.Dispose();
        Fill(0);
    }

    BroadcastSettings Selected()
    {
        int i = _list.SelectedIndex;
        // With no encoders the list holds a single placeholder row at index 0. The bounds check
        // maps that row to null.
        return i < 0 || i >= _s.Encoders.Count ? null : _s.Encoders[i];
    }

    string Row(BroadcastSettings e) =>
        $"{e.Name}: {_status(e)}. {e.Where}, {e.Codec} {e.Bitrate} kbps{(e.Mono ? " mono" : "")}";

    void Fill(int select)
    {
        _list.Items.Clear();
        if (_s.Encoders.Count == 0) _list.Items.Add("No encoders yet. Press Alt+A to add one, or Alt+I to import Studio's encoders.");
        foreach (var e in _s.Encoders) _list.Items.Add(Row(e));
        // With no encoders, Items still has the placeholder row, so the clamp lands on 0. For
        // example, after removing the only encoder Fill gets -1 and clamps it to 0.
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
        _list.Focus();
    }

    void UpdateRows()
    {
        // Both counts bound the loop, so the placeholder row is never overwritten. A row is
        // replaced only when its text differs, so unchanged rows aren't rewritten every second.
        for (int i = 0; i < _s.Encoders.Count && i < _list.Items.Count; i++)
        {
            string row = Row(_s.Encoders[i]);
            if ((string)_list.Items[i] != row) _list.Items[i] = row;
        }
    }

    void Change()
    {
        var e = Selected();
        // When there is nothing to edit, Enter or the button opens Add instead.
        if (e == null) { if (_s.Encoders.Count == 0) AddEncoder(); return; }
        using var f = new BroadcastForm(e, "Change the encoder " + e.Name);
        // BroadcastForm writes straight into e on OK, so only saving and redrawing are left to do
        // here.
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _s.Save();
        if (!_status(e).StartsWith("Not connected")) ScreenReader.Speak(this, "The new settings are used the next time this encoder connects.");
        Fill(_list.SelectedIndex);
    }

    void AddEncoder()
    {
        var e = new BroadcastSettings();
        using var f = new BroadcastForm(e, "Add an encoder");
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // The new encoder joins the list only after OK, so cancelling adds nothing.
        _s.Encoders.Add(e);
        _s.Save();
        Fill(_s.Encoders.Count - 1);
        ScreenReader.Speak(this, e.Name + " added.");
    }

    void Remove()
    {
        var e = Selected();
        if (e == null) return;
        if (MessageBox.Show(this, "Remove the encoder " + e.Name + "?", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        int i = _list.SelectedIndex;
        // The callback runs while e is still in Encoders, before it is removed and saved.
        _removed(e);
        _s.Encoders.Remove(e);
        _s.Save();
        // Keeps the highlight at the same position, or on the new last row. For example, removing
        // row 3 of 4 leaves 3 encoders and selects row 2.
        Fill(Math.Min(i, _s.Encoders.Count - 1));
    }

    void MoveEncoder(int by)
    {
        int i = _list.SelectedIndex, j = i + by;
        // Moving past either end does nothing. For example, Move up on row 0 gives j = -1 and
        // returns.
        if (i < 0 || j < 0 || i >= _s.Encoders.Count || j >= _s.Encoders.Count) return;
        (_s.Encoders[i], _s.Encoders[j]) = (_s.Encoders[j], _s.Encoders[i]);
        _s.Save();
        Fill(j);
    }

    void Import()
    {
        // A null folder means the folder wasn't found on its own, so the user is asked to pick
        // one. A picked folder is checked for encoder files before anything is read.
        string folder = SplImport.FindFolder();
        if (folder == null)
        {
            using var picker = new FolderBrowserDialog
            {
                Description = "StationPlaylist Studio wasn't found. Choose its Engine\\Plugins folder (where the dsp_splencoder files are)",
                UseDescriptionForTitle = true,
            };
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            folder = picker.SelectedPath;
            if (!SplImport.HasEncoders(folder)) { Error("There are no Studio encoder settings (dsp_splencoder files) in that folder."); return; }
        }

        List<SplImport.Found> found;
        try { found = SplImport.Read(folder); }
        catch (Exception e) { Error("Studio's encoder settings could not be read: " + e.Message); return; }
        // SplImportForm selects its first row, so it is opened only when at least one encoder was
        // found.
        if (found.Count == 0) { Error("Studio has no encoders set up."); return; }

        using var f = new SplImportForm(found, _s.Encoders);
        if (f.ShowDialog(this) != DialogResult.OK || f.Chosen.Count == 0) return;
        // Apply reports how many entries were appended and how many existing ones were updated,
        // and the message built below uses both counts.
        var (added, updated) = SplImport.Apply(_s.Encoders, f.Chosen);
        _s.Save();
        Fill(0);
        // Each chosen encoder may carry notes from the import, and they are listed after the
        // summary.
        var notes = f.Chosen.SelectMany(c => c.Notes).ToList();
        string text = $"{added} {(added == 1 ? "encoder" : "encoders")} added and {updated} updated, with their passwords. "
            + "Press Enter on an encoder to change its name or settings.";
        if (notes.Count > 0) text += "\n\n" + string.Join("\n", notes);
        MessageBox.Show(this, text, "Import from StationPlaylist Studio", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _list.Focus();
    }

    /// <summary>
    /// Each button simply runs its action on click, and the buttons are laid out in the order they
    /// are added.
    /// </summary>
    static void Button(FlowLayoutPanel row, string text, Action a)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => a();
        row.Controls.Add(b);
    }
}

/// <summary>
/// Lists the encoders StationPlaylist Studio has set up, with check boxes, and brings the chosen ones in.
/// </summary>
public sealed class SplImportForm : SimpleDialog
{
    readonly CheckedListBox _list = new() { Width = 640, Height = 200, HorizontalScrollbar = true, CheckOnClick = true };
    readonly List<SplImport.Found> _found;

    /// <summary>The encoders to bring in.</summary>
    public List<SplImport.Found> Chosen { get; } = new();

    public SplImportForm(List<SplImport.Found> found, List<BroadcastSettings> existing) : base("Import from StationPlaylist Studio", 700, 380)
    {
        _found = found;
        Add("Studio's &encoders (Space checks or unchecks one; checked ones are imported)", _list);
        // Every entry starts checked, and item i matches _found[i], which is the link the OK
        // callback relies on.
        foreach (var c in found) _list.Items.Add(c.Describe(existing), true);
        _list.SelectedIndex = 0;
        Body.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            Text = "Passwords are imported too and kept encrypted for your Windows account. An encoder TalkCaster already has (same server and mount point) gets Studio's connection details; its name and wording stay as you set them.",
        });
        OkCancel(() =>
        {
            // Chosen stays empty when OK is rejected, so pressing OK again never adds an entry
            // twice.
            Chosen.AddRange(_list.CheckedIndices.Cast<int>().Select(i => _found[i]));
            if (Chosen.Count == 0) { Error("Check at least one encoder, or press Cancel."); _list.Focus(); return false; }
            return true;
        });
    }
}
