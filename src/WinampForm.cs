/*
 * Shows the given Winamp playlists with their song counts and acts on the selected one by adding
 * its songs to the main playlist, adding it as an automation source, or running automation from it
 * alone. Each action closes the dialog, then passes the playlist's file and title to the main
 * form. Enter in the list acts like the first button.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using static TalkCaster.Winamp;

namespace TalkCaster;

public sealed class WinampForm : SimpleDialog
{
    /// <summary>
    /// Kept in the same order as the list box items, so the selected index picks the matching
    /// playlist.
    /// </summary>
    private readonly List<WinampPlaylist> _lists;
    private readonly ListBox _list = new() { Width = 560, Height = 220, HorizontalScrollbar = true };

    public WinampForm(List<WinampPlaylist> lists, MainForm main) : base("Winamp playlists", 640, 440)
    {
        _lists = lists;
        Add("&Winamp playlists", _list);

        foreach (WinampPlaylist list in lists)
        {
            // When Songs is 0 or less, the file is counted instead, so a stored count of 3 shows
            // as "3 songs".
            int songs = list.Songs > 0 ? list.Songs : CountSongs(list.File);
            _list.Items.Add($"{list.Title}, {songs} {(songs == 1 ? "song" : "songs")}");
        }
        _list.SelectedIndex = 0;

        AddButton("&Add the songs to my playlist", DialogResult.None, async () =>
        {
            if (_list.SelectedIndex >= 0)
            {
                WinampPlaylist list = _lists[_list.SelectedIndex];
                Close();
                await main.AddPlaylistFileAsync(list.File, list.Title);
            }
        });
        AddButton("Add to the a&utomation sources", DialogResult.None, () =>
        {
            if (_list.SelectedIndex >= 0)
            {
                WinampPlaylist list = _lists[_list.SelectedIndex];
                Close();
                main.UsePlaylistForAutomation(list.File, list.Title, only: false);
            }
        });
        AddButton("&Run automation from this playlist only", DialogResult.None, () =>
        {
            if (_list.SelectedIndex >= 0)
            {
                WinampPlaylist list = _lists[_list.SelectedIndex];
                Close();
                main.UsePlaylistForAutomation(list.File, list.Title, only: true);
            }
        });

        CancelButton = AddButton("&Close", DialogResult.Cancel);
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _list.SelectedIndex >= 0)
            {
                WinampPlaylist list = _lists[_list.SelectedIndex];
                // Marks the Enter key as handled so the keystroke goes no further once the add
                // starts.
                e.SuppressKeyPress = true;
                Close();
                await main.AddPlaylistFileAsync(list.File, list.Title);
            }
        };
    }
}
