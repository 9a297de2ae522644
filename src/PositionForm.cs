/*
 * Finds songs through the find function the caller passes in, which returns each match's playlist
 * index with its title. Search keeps those pairs in _shown, with row i of the results showing
 * _shown[i]. Choose copies the selected row's index into ChosenIndex and closes with OK, so the
 * caller should read ChosenIndex only after an OK result.
 */
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Type part of a song title or artist and jump straight to it in the
/// playlist, however long the playlist is.
/// </summary>
public sealed class PositionForm : SimpleDialog
{
    private readonly Func<string, List<(int Index, string Title)>> _find;
    private readonly TextBox _search = new() { Width = 420 };
    private readonly ListBox _results = new() { Width = 640, Height = 220, HorizontalScrollbar = true };
    /// <summary>
    /// Matches behind the result rows; empty when nothing was found.
    /// </summary>
    private List<(int Index, string Title)> _shown = [];

    /// <summary>The track to go to, in the playlist as it is now.</summary>
    public int ChosenIndex { get; private set; } = -1;

    public PositionForm(Func<string, List<(int Index, string Title)>> find) : base("Find a song's position", 720, 420)
    {
        _find = find;
        Add("&Song or artist (type part of it, then press Enter)", _search);
        Add("&Where it is", _results);
        AddButton("&Go to it in the playlist", DialogResult.None, Choose);
        var close = AddButton("Close", DialogResult.Cancel);
        CancelButton = close;
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Search();
                e.Handled = e.SuppressKeyPress = true;
            }
        };
        _results.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Choose();
                e.Handled = e.SuppressKeyPress = true;
            }
        };
    }

    private void Search()
    {
        _shown = _find(_search.Text.Trim());
        _results.Items.Clear();
        if (_shown.Count == 0)
        {
            // The message row has no entry in _shown, so the bounds check in Choose ignores it.
            _results.Items.Add("That song isn't coming up in the playlist.");
            ScreenReader.Speak(this, "That song isn't coming up in the playlist.", true);
            return;
        }
        foreach (var (_, title) in _shown)
            _results.Items.Add(title);
        _results.SelectedIndex = 0;
        // Speaks the first match at once, and how many more follow it.
        ScreenReader.Speak(this, _shown[0].Title + (_shown.Count > 1 ? $" {_shown.Count - 1} more found; press Tab to hear them." : ""), true);
    }

    private void Choose()
    {
        int i = _results.SelectedIndex;
        // Rejects no selection as well as the no-match message row, since that row's index 0 is
        // not below a _shown count of 0.
        if (i < 0 || i >= _shown.Count) return;
        ChosenIndex = _shown[i].Index;
        DialogResult = DialogResult.OK;
        Close();
    }
}
