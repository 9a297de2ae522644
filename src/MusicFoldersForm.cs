/*
 * Edits a copy of the folder list it is given, so the caller's list is untouched and the caller
 * reads Folders after OK. Add and remove change Folders, then Fill rebuilds the list box from it,
 * so row i always shows Folders[i].
 */
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Where the songs live. One folder or several, and folders on an external
/// drive keep their place because TalkCaster only remembers the path.
/// </summary>
public sealed class MusicFoldersForm : SimpleDialog
{
    public List<string> Folders { get; }
    private readonly ListBox _list = new() { Width = 500, Height = 220, HorizontalScrollbar = true };

    public MusicFoldersForm(List<string> folders) : base("Music folders", 580, 420)
    {
        Folders = [.. folders];
        Add("Music &folders (on this computer or an external drive)", _list);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        var add = new Button { Text = "&Add a folder...", AutoSize = true };
        var remove = new Button { Text = "&Remove the selected folder", AutoSize = true };
        add.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose a music folder",
                UseDescriptionForTitle = true,
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Duplicates are skipped ignoring letter case.
            if (Folders.Contains(dialog.SelectedPath, StringComparer.OrdinalIgnoreCase)) return;
            Folders.Add(dialog.SelectedPath);
            Fill();
            _list.SelectedIndex = Folders.Count - 1;
        };
        remove.Click += (_, _) =>
        {
            int i = _list.SelectedIndex;
            if (i < 0) return;
            Folders.RemoveAt(i);
            Fill();
            // Keeps the selection at the same position, or on the new last folder when the last
            // was removed: with two folders, removing the second selects the first.
            if (Folders.Count > 0) _list.SelectedIndex = Math.Min(i, Folders.Count - 1);
            _list.Focus();
        };
        buttons.Controls.AddRange([add, remove]);
        Body.Controls.Add(buttons);
        OkCancel();
        Fill();
    }

    private void Fill()
    {
        _list.Items.Clear();
        foreach (string f in Folders)
            _list.Items.Add(Directory.Exists(f) ? f : f + " (not plugged in or not found)");
    }
}
