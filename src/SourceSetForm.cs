/*
 * Edits a SourceSet in place and keeps a list box in step with its Sources, showing one
 * placeholder row when there are none. Adding, removing, clearing, toggling shuffle and switching
 * to a saved set each change _set first, then go through Changed (invalidate the rotation, save
 * settings, recount) and Fill (redraw and reselect). The spacing boxes write straight to Settings
 * and the live Rotation instead. LibraryPickForm calls back into AddSource on this form, and the
 * static AskWhat builds its song, artist, album or folder choices from the first chosen song.
 */
namespace TalkCaster;

/// <summary>
/// Building the sources the automation plays from. A list with the bits
/// that matter adjacent: shuffle, song and artist spacing, a running count
/// of what's in the sources right now, and saved sets.
/// </summary>
public sealed class SourceSetForm : SimpleDialog
{
    public SourceSetForm(SourceSet set, Settings s, Library library,
                         Rotation rotation, bool active)
        : base(active ? "Automation sources" : "Choose sources", 820, 540)
    {
        _set = set;
        _s = s;
        _library = library;
        _rotation = rotation;
        _active = active;

        Label intro = new() { Left = 16, Top = 16, Width = 780,
            Height = 54, Font = UiFactory.HeadingFont,
            Text = active
                ? "These are where automation plays from. The slots below decide which part of the day uses "
                  + "which: the General slot is what plays any time no other slot fits. A set on a slot works the same way and replaces the ones here while that slot is on. Changes are saved when you press OK."
                : "Built here, chosen on the general automation list and where a rotation slot is set up. Changes are saved when you press OK." };

        _list = new ListBox { Name = "&Sources in this set", Left = 16, Top = 84,
            Width = 780, Height = 240, IntegralHeight = false };
        _list.KeyDown += delegate (object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                Remove();
                e.Handled = e.SuppressKeyPress = true;
            }
        };

        _shuffle = new CheckBox { Text = "S&huffle the rotation", Left = 16,
            Top = 338, Width = 320, Checked = set.Shuffle };
        // The checkbox writes into the set itself and then goes through Changed, so the rotation
        // is rebuilt and the new value is saved.
        _shuffle.CheckedChanged += delegate { _set.Shuffle = _shuffle.Checked; Changed(); };

        _count = new Label { Left = 16, Top = 372, Width = 780, Height = 20 };

        // Spread the finished rotation out by hand: no song back within
        // this many hours, no artist twice within this many minutes. 0
        // switches either off.
        Label pace = new() { Name = "Spread the &rotation out by hand", Left = 16, Top = 400,
            Width = 280, Height = 20, Text = "Spread the &rotation out by hand" };
        // Up to 1440 minutes. Each change goes to both Settings and the running Rotation right
        // away, without going through Changed.
        NumericUpDown artist = new() { Left = 300, Top = 398, Width = 80, Minimum = 0,
            Maximum = 1440, Value = s.ArtistGapMinutes };
        artist.ValueChanged += delegate
        {
            s.ArtistGapMinutes = (int)artist.Value;
            _rotation.ArtistGapMinutes = s.ArtistGapMinutes;
        };
        Label minutes = new() { Left = 386, Top = 400, Width = 120, Text = "minutes" };
        // Up to 168 hours, handled the same way as the artist gap.
        NumericUpDown song = new() { Left = 540, Top = 398, Width = 80, Minimum = 0,
            Maximum = 168, Value = s.SongGapHours };
        song.ValueChanged += delegate
        {
            s.SongGapHours = (int)song.Value;
            _rotation.SongGapHours = s.SongGapHours;
        };
        Label hours = new() { Left = 626, Top = 400, Width = 110, Text = "hours between songs" };

        Button removeBtn = new() { Left = 562, Top = 460, Width = 130,
            Text = "&Remove selected" };
        removeBtn.Click += delegate { Remove(); };
        Button clearBtn = new() { Left = 706, Top = 460, Width = 94,
            Text = "&Clear all" };
        clearBtn.Click += delegate { ClearAll(); };

        FlowLayoutPanel row = Row(16, 516);
        // Buttons are added to the flow row in call order, so the order below is the order on
        // screen.
        void AddRowButton(string text, Action a)
        {
            Button b = new() { Text = text, AutoSize = true };
            b.Click += delegate { a(); };
            row.Controls.Add(b);
        }
        AddRowButton("Add a f&older...", () => AddFolder());
        AddRowButton("Add a playlist &file...", () => AddPlaylistFile());
        AddRowButton("Add &from the library...", () => AddFromLibrary());
        // A whole-library source has no path. A second one is turned away by the Same check in
        // AddSource.
        AddRowButton("Add the whole l&ibrary", () => AddSource(new AutoSource
        {
            Kind = SourceKind.WholeLibrary
        }));
        AddRowButton("Save as a &set...", () => SaveAsSet());
        AddRowButton("Use a saved se&t...", () => UseSet());

        // OK has no handler of its own: every edit has already been written to _set and passed to
        // Settings.Save through Changed.
        Button ok = AddButton("OK", DialogResult.OK,
            null);
        Button cancel = AddButton("Cancel", DialogResult.Cancel, null);
        AcceptButton = ok;
        CancelButton = cancel;
        base.Add(intro, _list, _shuffle, _count);
        base.Add(pace, artist, minutes, song, hours);
        base.Add(removeBtn, clearBtn);

        // Draws the first list and works out the first song count.
        Fill(0);
    }

    private readonly SourceSet _set;
    private readonly Settings _s;
    private readonly Library _library;
    private readonly Rotation _rotation;
    private readonly bool _active;
    private readonly ListBox _list;
    private readonly CheckBox _shuffle;
    private readonly Label _count;

    private void Changed()
    {
        // Invalidate comes before UpdateCount, which asks this same rotation for its count.
        _rotation.Invalidate();
        _s.Save();
        UpdateCount();
    }

    private void UpdateCount()
    {
        // Once there are no sources, the text is "No sources." whatever n is. Otherwise n is
        // grouped by the current culture: n = 1 gives "1 song in these sources." and n = 1234
        // gives "1,234 songs in these sources." in English.
        int n = _rotation.Count(_set);
        _count.Text = _set.Sources.Count == 0 ? "No sources."
            : $"{n:N0} {(n == 1 ? "song" : "songs")} in these sources.";
        // Setting AccessibleName lets a screen reader read the changing label.
        _count.AccessibleName = _count.Text;
    }

    private void Fill(int select)
    {
        _list.Items.Clear();
        // The placeholder row keeps the list from ever being empty, so the Clamp below always has
        // a valid range.
        if (_set.Sources.Count == 0)
            _list.Items.Add(_active
                ? "No sources. Automation plays nothing until you add some: Alt+F folder, Alt+P playlist file, Alt+L from the library."
                : "No sources yet.");
        foreach (AutoSource src in _set.Sources)
            _list.Items.Add(src.ToString());
        // Keeps the wanted row in range. For example, Fill(5) with three rows selects row 2, and
        // Fill(-1) selects row 0.
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
        UpdateCount();
        _list.Focus();
    }

    public void AddSource(AutoSource src)
    {
        // A duplicate is announced and dropped, with no save and no redraw.
        if (_set.Sources.Any(x => x.Same(src)))
        {
            ScreenReader.Speak(this, "That's already in the sources.");
            return;
        }
        _set.Sources.Add(src);
        Changed();
        // The new source is at the end, so its row is selected.
        Fill(_set.Sources.Count - 1);
        // _count.Text was just refreshed by Changed, so the announcement carries the new total.
        ScreenReader.Speak(this, $"Added {src}. {_count.Text}");
    }

    private void AddFolder()
    {
        using FolderBrowserDialog d = new()
        { Description = "Choose a folder for automation to play from",
          UseDescriptionForTitle = true };
        if (d.ShowDialog(this) == DialogResult.OK)
            AddSource(new AutoSource { Kind = SourceKind.Folder, Path = d.SelectedPath });
    }

    private void AddPlaylistFile()
    {
        using OpenFileDialog d = new()
        { Title = "Choose a playlist file for automation",
          Filter = "Playlists|*.m3u;*.m3u8|All files|*.*" };
        if (d.ShowDialog(this) == DialogResult.OK)
            AddSource(new AutoSource { Kind = SourceKind.PlaylistFile, Path = d.FileName });
    }

    private void AddFromLibrary()
    {
        using LibraryPickForm d = new(_library, this);
        // The picker adds to this form through AddSource while it is open, so the list updates
        // behind it.
        d.ShowDialog(this);
    }

    private void Remove()
    {
        int i = _list.SelectedIndex;
        // This also turns away the placeholder row: with no sources, index 0 is not less than the
        // count of 0.
        if (i < 0 || i >= _set.Sources.Count) return;
        AutoSource s = _set.Sources[i];
        _set.Sources.RemoveAt(i);
        Changed();
        // Stays on the same row, or on the new last one. Removing index 2 of 3 gives Fill(Min(2,
        // 1)) = Fill(1). Removing the only source gives -1, which Fill clamps to the placeholder.
        Fill(Math.Min(i, _set.Sources.Count - 1));
        ScreenReader.Speak(this, $"Removed {s}.");
    }

    private void ClearAll()
    {
        // Asks for confirmation only when there is something to clear.
        if (_set.Sources.Count == 0) return;
        if (MessageBox.Show(this, _active
                ? "Remove every automation source? Automation will play nothing until you add new ones."
                : "Remove every source in this set?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        _set.Sources.Clear();
        Changed();
        Fill(0);
        ScreenReader.Speak(this, "All sources removed.");
    }

    private void SaveAsSet()
    {
        if (_set.Sources.Count == 0) { Error("Add some sources first."); return; }
        using InputForm d = new("Save as a set", "Set &name (for example Rock, Oldies, Station IDs)", "");
        // A blank or all-space name ends the save with no message.
        if (d.ShowDialog(this) != DialogResult.OK || d.Value.Trim().Length == 0) return;
        string name = d.Value.Trim();
        // Names match without regard to case, so "rock" would replace a saved "Rock" once the user
        // confirms.
        int existing = _s.SavedSets.FindIndex(
            x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Only the stored copy takes the new name. _set keeps its own name.
        SourceSet copy = _set.Copy();
        copy.Name = name;
        if (existing >= 0)
        {
            if (MessageBox.Show(this, $"There is already a set called {name}. Replace it?",
                    Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _s.SavedSets[existing] = copy;
        }
        else _s.SavedSets.Add(copy);
        // Only settings are saved here: the sources are unchanged, so there is nothing to recount.
        _s.Save();
        ScreenReader.Speak(this, $"Saved as {name}.");
    }

    private void UseSet()
    {
        if (_s.SavedSets.Count == 0) { Error("There are no saved sets yet. Use Save as a set first."); return; }
        using PickForm d = new("Use a saved set",
            _s.SavedSets.Select(x => $"{x.Name}: {x.Sources.Count} {(x.Sources.Count == 1 ? "source" : "sources")}"));
        if (d.ShowDialog(this) != DialogResult.OK || d.Index < 0) return;
        // _set is the object this form was given, so the chosen set's fields are assigned onto it
        // instead of replacing the reference.
        SourceSet chosen = _s.SavedSets[d.Index].Copy();
        _set.Sources = chosen.Sources;
        _set.Shuffle = chosen.Shuffle;
        _set.Name = chosen.Name;
        // If this changes the checkbox, its CheckedChanged handler runs as well and calls Changed
        // a second time.
        _shuffle.Checked = _set.Shuffle;
        Changed();
        Fill(0);
        ScreenReader.Speak(this, $"Now using {chosen.Name}. {_count.Text}");
    }

    /// <summary>Asks what to add when no suggestion applies (songs from a search).</summary>
    public static AutoSource? AskWhat(IWin32Window? owner, List<Track> chosen)
    {
        // With nothing chosen there is nothing to ask.
        if (chosen.Count == 0) return null;
        Track first = chosen[0];
        // The first option carries no source. A null Src later marks the choice "the songs
        // themselves". Its label depends on the count: one song shows its Display text, three show
        // "These 3 songs".
        List<(string Label, AutoSource? Src)> options =
        [
            (chosen.Count == 1 ? "This song: " + first.Display : $"These {chosen.Count} songs", null)
        ];
        // The artist, album and folder options come only from the first song. With songs from two
        // albums chosen, only the first song's album is offered.
        if (first.Artist.Length > 0)
            options.Add(("Everything by " + first.Artist,
                new AutoSource { Kind = SourceKind.Artist, Artist = first.Artist }));
        if (first.Album.Length > 0)
            options.Add(("The album " + first.Album + (first.Artist.Length > 0 ? " by " + first.Artist : ""),
                new AutoSource { Kind = SourceKind.Album, Album = first.Album, Artist = first.Artist }));
        // GetDirectoryName returns null for a root path, so then no folder option is offered.
        string? folder = Path.GetDirectoryName(first.Path);
        if (folder is not null)
            options.Add(("The folder " + folder,
                new AutoSource { Kind = SourceKind.Folder, Path = folder }));
        using PickForm d = new("Add to automation", options.Select(o => o.Label));
        if (d.ShowDialog(owner) != DialogResult.OK || d.Index < 0) return null;
        AutoSource? picked = options[d.Index].Src;
        // Choosing the songs option gives a Song source whose Path is the "*songs*" marker.
        // LibraryPickForm checks for that marker and adds one source per chosen song.
        return picked ?? new AutoSource { Kind = SourceKind.Song, Path = "*songs*" };
    }
}
