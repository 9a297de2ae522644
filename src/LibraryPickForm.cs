namespace TalkCaster;

/// <summary>
/// Picks songs from the library to build a source list from. Each
/// chosen song is added exactly as chosen: a source to play just that
/// song, a source for its artist, a source for its album or a source for
/// its folder.
/// </summary>
public sealed class LibraryPickForm : SimpleDialog
{
    /// <summary>
    /// Adds go straight to target while this dialog stays open, so several searches and adds can be
    /// made in one visit.
    /// </summary>
    public LibraryPickForm(Library library, SourceSetForm target)
        : base("Add from the library", 700, 480)
    {
        _library = library;
        _target = target;
        Add("&Search for (artist, title, album or file name), then press Enter", _search);
        Add("&Results (Enter adds the chosen songs, their artist, album or folder)", _results);
        // DialogResult.None keeps the dialog open after Add.
        AddButton("&Add...", DialogResult.None, AddChosen);
        Button close = AddButton("Close", DialogResult.Cancel, null);
        CancelButton = close;
        _search.KeyDown += delegate (object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                Search();
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down && _results.Items.Count > 0)
            {
                // Down from the search box moves to the results and selects the first row if none
                // is selected.
                _results.Focus();
                if (_results.SelectedIndex < 0) _results.SelectedIndex = 0;
                e.Handled = true;
            }
        };
        _results.KeyDown += delegate (object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                AddChosen();
                e.Handled = e.SuppressKeyPress = true;
            }
        };
    }

    private readonly Library _library;
    private readonly SourceSetForm _target;
    private readonly TextBox _search = new() { Width = 500 };
    private readonly ListBox _results = new() { Width = 640, Height = 260,
        HorizontalScrollbar = true, SelectionMode = SelectionMode.MultiExtended };
    private List<Track> _found = [];

    private void Search()
    {
        // At most 500 results are returned. Row i of _results always shows _found[i], and
        // AddChosen relies on that.
        _found = _library.Search(_search.Text.Trim(), 500);
        _results.BeginUpdate();
        _results.Items.Clear();
        foreach (Track t in _found)
            _results.Items.Add(t + (t.Album.Length > 0 ? ", album " + t.Album : ""));
        _results.EndUpdate();
        if (_found.Count > 0) _results.SelectedIndex = 0;
        ScreenReader.Speak(this, _found.Count == 0
            ? "No songs found."
            : $"{_found.Count} songs found.");
    }

    private void AddChosen()
    {
        // Indices beyond _found are dropped, so only rows backed by a found track count.
        List<Track> chosen = [.. _results.SelectedIndices.Cast<int>()
            .Where(i => i < _found.Count).Select(i => _found[i])];
        if (chosen.Count == 0) { ScreenReader.Speak(this, "Choose a song in the results first."); return; }
        // The marker case adds each song separately, so every song passes its own duplicate check.
        AutoSource? src = SourceSetForm.AskWhat(this, chosen);
        if (src is null) return;
        // *songs* comes back from AskWhat when the caller chose songs.
        if (src.Path == "*songs*")
            foreach (Track t in chosen) _target.AddSource(AutoSource.ForSong(t));
        else _target.AddSource(src);
        _results.Focus(); // back to the results, ready for the next song.
    }
}
