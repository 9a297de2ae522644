namespace TalkCaster;

/// <summary>
/// The Winamp DSP plug-ins: a list with check boxes (checked ones go on the air), and buttons to
/// add one, remove one and open the highlighted one's own settings. Changes to the list are kept as
/// they are made; OK puts the plug-ins on the air.
/// </summary>
public sealed class DspForm : SimpleDialog
{
    readonly CheckedListBox _list = new() { Width = 520, Height = 180, HorizontalScrollbar = true };
    readonly Settings _s;

    public DspForm(Settings s, Action<DspPlugin> configure, Action apply) : base("DSP plugins", 600, 400)
    {
        _s = s;
        Add("DSP &plugins (Space turns one on or off; checked ones go on the air)", _list);
        _list.ItemCheck += (_, e) => _s.DspPlugins[e.Index].Enabled = e.NewValue == CheckState.Checked;
        var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(560, 0) };
        foreach (var (text, click) in new (string, Action)[]
        {
            ("&Add a plugin...", AddPlugin),
            ("&Remove", Remove),
            ("&Configure...", () => { if (_list.SelectedIndex >= 0) configure(_s.DspPlugins[_list.SelectedIndex]); }),
        })
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => click();
            row.Controls.Add(b);
        }
        Body.Controls.Add(row);
        OkCancel(() =>
        {
            _s.OnAirProcessing = ProcessingMode.Winamp;
            apply();
            return true;
        });
        Fill(0);
    }

    void Fill(int select)
    {
        _list.Items.Clear();
        foreach (DspPlugin p in _s.DspPlugins) _list.Items.Add(p.Name, p.Enabled);
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
        _list.Focus();
    }

    void AddPlugin()
    {
        using OpenFileDialog d = new() { Title = "Choose a Winamp DSP plugin", Filter = "Winamp DSP plugins|dsp_*.dll" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        var p = new DspPlugin { Path = d.FileName };
        _s.DspPlugins.Add(p);
        Fill(_s.DspPlugins.Count - 1);
        // Its settings from StationPlaylist Studio, where Studio keeps them beside the plug-in.
        List<string> copied = SplImport.CopyPluginSettings(p.Path);
        ScreenReader.Speak(this, $"Added {p.Name}." + (copied.Count > 0 ? " Copied its StationPlaylist Studio settings: " + string.Join(", ", copied) + "." : ""));
    }

    void Remove()
    {
        int i = _list.SelectedIndex;
        if (i < 0) return;
        DspPlugin p = _s.DspPlugins[i];
        _s.DspPlugins.RemoveAt(i);
        Fill(i);
        ScreenReader.Speak(this, $"Removed {p.Name}.");
    }
}
