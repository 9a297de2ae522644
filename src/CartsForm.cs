/*
 * Edits the twenty jingle slots in Settings.Carts through a list box with one row per slot. Each
 * edit changes the Cart in the selected slot, saves the settings, redraws only that row and speaks
 * it through the screen reader. The test callback gets the selected slot index, so the caller does
 * the playing and the dialog plays nothing itself.
 */
using System.Linq;

namespace TalkCaster;

/// <summary>The twenty jingle keys: which file each one plays.</summary>
public sealed class CartsForm : SimpleDialog
{
    private readonly Settings _s;
    private readonly Action<int> _test;
    private readonly ListBox _list = new() { Width = 600, Height = 300, HorizontalScrollbar = true };

    public CartsForm(Settings s, Action<int> test) : base("Jingle keys", 680, 520)
    {
        _s = s;
        _test = test;
        while (s.Carts.Count < 20) s.Carts.Add(null);
        Add("&Jingle keys (in the main window, press the key to play; press it again to stop)", _list);
        var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(640, 0) };
        void B(string text, Action a) { var x = new Button { Text = text, AutoSize = true }; x.Click += (_, _) => a(); row.Controls.Add(x); }
        B("&Choose a file...", Choose);
        B("&Name...", Rename);
        B("Turn the &music down while it plays, on or off", () => { if (Cart() is { } c) { c.DuckMusic = !c.DuckMusic; Done(); } });
        B("&Play it", () => { if (Cart() != null) test(_list.SelectedIndex); });
        // Removing sets the slot to null rather than deleting it, so later slots keep their index
        // and their key.
        B("&Remove", () => { var i = _list.SelectedIndex; if (i >= 0) { s.Carts[i] = null; Done(); } });
        Body.Controls.Add(row);
        var close = AddButton("Close", DialogResult.OK);
        AcceptButton = close;
        CancelButton = close;
        _list.KeyDown += (_, e) =>
        {
            // Enter chooses a file and Space plays the slot, like the Choose and Play buttons;
            // both keys are suppressed so the list box does not act on them as well.
            if (e.KeyCode == Keys.Enter) { Choose(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Space) { if (Cart() != null) test(_list.SelectedIndex); e.Handled = e.SuppressKeyPress = true; }
        };
        Fill(0);
    }

    private Cart? Cart() => _list.SelectedIndex < 0 ? null : _s.Carts[_list.SelectedIndex];

    private static string Row(int i, Cart? c) => c == null
        ? TalkCaster.Cart.KeyName(i) + ": empty"
        : $"{TalkCaster.Cart.KeyName(i)}: {c.Title}{(c.DuckMusic ? ", music turned down" : ", over the music")}, {Path.GetFileName(c.Path)}";

    private void Fill(int select)
    {
        _list.Items.Clear();
        for (var i = 0; i < 20; i++) _list.Items.Add(Row(i, _s.Carts[i]));
        _list.SelectedIndex = Math.Clamp(select, 0, 19);
        _list.Focus();
    }

    private void Done()
    {
        // Every caller checks that a row is selected before coming here. Saving comes first, then
        // only that one row is rewritten in place, so the selection stays where it is.
        _s.Save();
        var select = _list.SelectedIndex;
        _list.Items[select] = Row(select, _s.Carts[select]);
        ScreenReader.Speak(this, (string)_list.Items[select]);
    }

    private void Choose()
    {
        var i = _list.SelectedIndex;
        if (i < 0) return;
        using var d = new OpenFileDialog { Title = "Choose the file for " + TalkCaster.Cart.KeyName(i), Filter = "Sound files|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.ogg|All files|*.*" };
        if (_s.Carts[i] is { } c && File.Exists(c.Path)) d.InitialDirectory = Path.GetDirectoryName(c.Path);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // A new file keeps the slot's old name and music setting; a slot that was empty starts
        // with the music turned down.
        _s.Carts[i] = new Cart { Path = d.FileName, Name = _s.Carts[i]?.Name ?? "", DuckMusic = _s.Carts[i]?.DuckMusic ?? true };
        Done();
    }

    private void Rename()
    {
        // An empty slot has nothing to name, so Rename goes on to choosing a file instead.
        if (Cart() is not { } c) { Choose(); return; }
        using var q = new InputForm("Name the jingle", "Jingle &name", c.Title);
        if (q.ShowDialog(this) != DialogResult.OK) return;
        c.Name = q.Value.Trim();
        Done();
    }
}
