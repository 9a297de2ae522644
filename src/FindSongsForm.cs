/*
 * Searches the library as the user types and lets them queue the chosen results. Each text change
 * restarts a 400 ms timer, so a search runs only once typing pauses, or at once on Enter. Search
 * refills _found and the list box together, so a list row's index is the matching track's index in
 * _found. Chosen turns the selected rows back into tracks, and the add, play-next, automation,
 * preview and copy actions all work from it, handing the tracks on to MainForm.
 */
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// A walk through the whole library for when music is needed and none of the
/// playlists has it. The result list is a normal list, nothing invented, so
/// a screen reader treats it exactly like the playlist.
/// </summary>
public sealed class FindSongsForm : SimpleDialog
{
    private readonly Library _library;
    private readonly MainForm _main;
    private readonly TextBox _search = new() { Width = 500 };
    private readonly ListBox _results = new()
    {
        Width = 640,
        Height = 300,
        HorizontalScrollbar = true,
        SelectionMode = SelectionMode.MultiExtended,
    };
    private readonly Label _count = new() { AutoSize = true };
    /// <summary>
    /// Tracks behind the result rows, in the same order; each search replaces it whole.
    /// </summary>
    private List<Track> _found = [];
    /// <summary>
    /// Debounce timer: each keystroke stops and restarts it, so it ticks only 400 ms after the last
    /// change. It is disposed when the form closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _typing = new() { Interval = 400 };

    public FindSongsForm(Library library, MainForm main) : base("Find songs", 700, 560)
    {
        _library = library;
        _main = main;

        Add("&Search for (artist, title, album or file name)", _search);
        // An empty label adds no caption, so this count line gets its accessible name in Search
        // instead.
        Add("", _count);
        Add("&Results", _results);
        AddButton("&Add to the end", DialogResult.None, () => AddChosen(false));
        AddButton("Play ne&xt", DialogResult.None, () => AddChosen(true));
        AddButton("Add to auto&mation...", DialogResult.None, () =>
        {
            var chosen = Chosen();
            if (chosen.Count == 0)
                ScreenReader.Speak(this, "Choose a song in the results first.", false);
            else
                _main.AddToAutomation(this, chosen);
        });
        AddButton("Pre&view in the headphones", DialogResult.None, Preview);
        AddButton("Stop the &headphones", DialogResult.None, () => _main.StopPreview());
        var close = AddButton("Close", DialogResult.Cancel);
        CancelButton = close;

        _search.TextChanged += (_, _) =>
        {
            _typing.Stop();
            _typing.Start();
        };
        _typing.Tick += (_, _) =>
        {
            // Stopped first, so one pause gives one search rather than one every 400 ms.
            _typing.Stop();
            Search(false);
        };
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter cancels the pending tick so the same text isn't searched twice, and it
                // speaks the result even for an empty query.
                _typing.Stop();
                Search(true);
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down && _results.Items.Count > 0)
            {
                // Down arrow moves from the search box into the results, selecting the first row
                // if none is selected so the screen reader has a row to read.
                _results.Focus();
                if (_results.SelectedIndex < 0)
                    _results.SelectedIndex = 0;
                e.Handled = true;
            }
        };
        _results.KeyDown += (_, e) =>
        {
            // Ctrl+Enter has to be tested before plain Enter, whose test would also match it.
            if (e.KeyCode == Keys.Enter && e.Control)
            {
                AddChosen(true);
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Enter)
            {
                AddChosen(false);
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.H && e.Control && e.Shift)
            {
                // This Ctrl+Shift+H branch sits before the Ctrl+H one below, which doesn't check
                // Shift and would otherwise catch it.
                _main.StopPreview();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.C && e.Control)
            {
                var chosen = Chosen();
                if (chosen.Count > 0)
                {
                    MainForm.CopyToClipboard(chosen);
                    ScreenReader.Speak(this,
                        chosen.Count == 1 ? "Copied " + chosen[0].Display : $"{chosen.Count} songs copied.", false);
                }
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.A && e.Control)
            {
                // BeginUpdate keeps the list from redrawing once for every row selected.
                _results.BeginUpdate();
                for (int i = 0; i < _results.Items.Count; i++)
                    _results.SetSelected(i, true);
                _results.EndUpdate();
                e.Handled = e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.H && e.Control)
            {
                Preview();
                e.Handled = true;
            }
        };

        _count.Text = library.Scanning
            ? $"Scanning the music folders. {library.Count} songs so far."
            : $"{library.Count} songs in the library.";
        FormClosed += (_, _) => _typing.Dispose();
    }

    private void Search(bool speak)
    {
        string query = _search.Text.Trim();
        // The library is asked for at most 500 matches; getting exactly 500 back is reported as
        // "500 or more" below.
        _found = query.Length == 0 ? [] : _library.Search(query, 500);
        _results.BeginUpdate();
        _results.Items.Clear();
        foreach (var t in _found)
            _results.Items.Add(t.ToString() + (t.Album.Length > 0 ? ", album " + t.Album : ""));
        _results.EndUpdate();
        _count.Text = query.Length == 0
            ? $"{_library.Count} songs in the library."
            : _found.Count == 0
                ? "No songs found."
                : $"{_found.Count}{(_found.Count >= 500 ? " or more" : "")} songs found.";
        _count.AccessibleName = _count.Text;
        // A timer search on an emptied box stays silent; a search from Enter always speaks.
        if (speak || query.Length > 0)
            ScreenReader.Speak(this, _count.Text, false);
    }

    private List<Track> Chosen()
    {
        var result = new List<Track>();
        // SelectedIndices are list rows; the bounds check keeps any row past the end of _found
        // from being used.
        foreach (int i in _results.SelectedIndices)
            if (i < _found.Count)
                result.Add(_found[i]);
        return result;
    }

    private void AddChosen(bool next)
    {
        var tracks = Chosen();
        if (tracks.Count == 0)
        {
            ScreenReader.Speak(this, "Choose a song in the results first.", false);
            return;
        }
        if (next)
            _main.AddAsNext(tracks);
        else
            _main.AppendSongsAndSelectLast(tracks);
        ScreenReader.Speak(this, tracks.Count == 1 ? tracks[0].Display + (next ? " plays next" : " added") + "."
            : $"{tracks.Count} songs {(next ? "play next" : "added")}.", false);
    }

    private void Preview()
    {
        var chosen = Chosen();
        // Only the first chosen song is previewed, however many are selected.
        if (chosen.Count > 0)
            _main.Preview(chosen[0]);
    }
}
