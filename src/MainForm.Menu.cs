using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalkCaster;

// The playlist file, whole-list commands, changes to songs, and running the schedule.
public sealed partial class MainForm
{
    private void SavePlaylist()
    {
        // A playlist never saved has no file yet, so Save asks for one.
        if (_playlistFile.Length == 0) { SavePlaylistAs(); return; }
        WritePlaylist(_playlistFile);
    }

    private void SavePlaylistAs()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Save the playlist as",
            Filter = "Playlist (m3u8)|*.m3u8|Playlist (m3u)|*.m3u",
            DefaultExt = "m3u8",
            FileName = _playlistFile.Length > 0 ? Path.GetFileName(_playlistFile) : "",
            /* opens where the current playlist already is */
            InitialDirectory = _playlistFile.Length > 0 ? Path.GetDirectoryName(_playlistFile) ?? "" : "",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The name and title change only once the file was really written.
        if (WritePlaylist(dlg.FileName)) SetPlaylistFile(dlg.FileName);
    }

    /// <summary> Writes the playlist to a file, as extended M3U, which remembers what is checked. True
    /// if it was written, so "Save As" only renames the playlist once the file exists.</summary>
    private bool WritePlaylist(string path)
    {
        try
        {
            Playlist.WriteM3u(path, _list);
            Say($"Saved {_list.Count} {(_list.Count == 1 ? "song" : "songs")} to {Path.GetFileNameWithoutExtension(path)}.");
            return true;
        }
        catch (Exception ex)
        {
            Say("The playlist could not be saved: " + ex.Message, true);
            return false;
        }
    }

    /// <summary>Throws away everything but what is playing, so that a playlist is ready to be filled in again.</summary>
    private void KeepOnlyPlaying()
    {
        // The current song is kept only while something plays and _current points into the list.
        var now = _deck != null && _current >= 0 && _current < _list.Count ? _list[_current] : null;
        _list.Clear();
        _current = -1;
        if (now != null) { _list.Add(now); _current = 0; }
        RefreshList();
    }

    private void ClearPlaylist(bool newPlaylist)
    {
        // An empty list, or one holding a single song while music plays, needs no question.
        if (_list.Count == 0 || (_list.Count == 1 && _deck != null))
        {
            /* Starting over, or clearing a list already empty, proceeds without asking: there is
             * nothing in it to lose. */
            if (newPlaylist) SetPlaylistFile("");
            Say(newPlaylist ? "New empty playlist." : "The playlist is already empty.");
            return;
        }

        var answer = MessageBox.Show(this,
            (newPlaylist ? "Start a new, empty playlist?" : "Remove every song from the playlist?") +
            (_playlistFile.Length > 0 ? " Changes not saved with Control+S won't be in " + Path.GetFileName(_playlistFile) + "." : "") +
            (_deck != null ? " What's playing now keeps playing." : ""),
            newPlaylist ? "New playlist" : "Clear the playlist",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;

        KeepOnlyPlaying();
        if (newPlaylist) SetPlaylistFile("");
        Say(newPlaylist ? "New empty playlist." : "Playlist cleared.");
    }

    private void RemoveSelected()
    {
        var rows = SelectedRows();
        if (rows.Count == 0) return;
        // With nothing playing, this is -1, so every selected row can go.
        int playing = _deck != null ? _current : -1;
        if (rows.Count == 1 && rows[0] == playing) { Say("That song is playing. Stop it first."); return; }

        // The first removed song's name is taken before anything is removed.
        string first = _list[rows.First(i => i != playing)].Display;
        int removed = 0;
        // Rows go from the bottom up, so each removal leaves the rows still to remove where they
        // were. _current drops by one for each row removed at or above it.
        foreach (int i in rows.OrderByDescending(i => i))
        {
            if (i == playing) continue;
            _list.RemoveAt(i);
            if (i <= _current) _current--;
            removed++;
        }
        _playlist.ClearSelected();
        RefreshList();
        // The selection lands where the first removed row was, clamped to the new end.
        if (_playlist.Items.Count > 0) SelectOnly(Math.Min(rows[0], _playlist.Items.Count - 1));
        Say(removed == 1 ? "Removed " + first : $"{removed} songs removed.");
    }

    private void MoveSelected(int by)
    {
        int i = FocusedRow, to = i + by;
        if (i < 0 || to < 0 || to >= _list.Count) return;

        int oldNext = NextIndex();
        (_list[to], _list[i]) = (_list[i], _list[to]);
        if (_current == i) _current = to;
        else if (_current == to) _current = i;
        (_shownTracks[to], _shownTracks[i]) = (_shownTracks[i], _shownTracks[to]);

        _playlist.BeginUpdate();
        try
        {
            foreach (int row in new[] { i, to, oldNext, NextIndex() }.Distinct())
            {
                // NextIndex can be -1 when nothing is next.
                if (row < 0) continue;
                var t = RowText(row);
                if (t != _shown[row])
                {
                    _playlist.Items[row] = t;
                    _shown[row] = t;
                }
            }
        }
        finally { _playlist.EndUpdate(); }

        SelectOnly(to);
        UpdateStatus();
        Say($"Moved {(by < 0 ? "up" : "down")} to number {to + 1} of {_list.Count}{(to == NextIndex() ? ", plays next" : "")}.");
    }

    /// <summary>
    /// Toggles "skip this one" on the selected songs: only an unchecked song is skipped. If any of
    /// the selection is still checked, the whole selection is unchecked; a selection that is all
    /// unchecked comes back checked. What is playing keeps playing either way.
    /// </summary>
    private void ToggleSkip()
    {
        var rows = SelectedRows();
        if (rows.Count == 0) { Say("No song is selected."); return; }
        // If any selected song is still checked, every selected song becomes unchecked. Only an
        // all-unchecked selection becomes checked.
        bool check = rows.Any(i => !_list[i].Skip);
        foreach (int i in rows) _list[i].Skip = check;

        RefreshList();
        Say(rows.Count == 1
            ? (check ? "Unchecked. It will be skipped." : "Checked. It will play.")
            : $"{rows.Count} songs {(check ? "unchecked. They will be skipped." : "checked. They will play.")}");
    }

    private void CheckAll()
    {
        int n = _list.Count(t => t.Skip);
        foreach (var t in _list) t.Skip = false;
        RefreshList();
        Say(n == 0 ? "Every song is already checked." : $"{n} {(n == 1 ? "song" : "songs")} checked again. Every song will play.");
    }

    private void MoveSelectedToNext()
    {
        int i = FocusedRow;
        // The current song cannot be moved after itself.
        if (i < 0 || i >= _list.Count || i == _current) return;
        var moved = _list[i];
        _list.RemoveAt(i);
        // _current is corrected before the insert, so _current + 1 is the row right after the song
        // playing.
        if (i < _current) _current--;
        Insert(_current + 1, new[] { moved }, true);
        Say(moved.Display + " plays next.");
    }

    private void ShuffleRest()
    {
        int first = _current + 1;
        // Fewer than two songs after the current one leaves nothing to shuffle.
        if (_list.Count - first < 2) return;
        var rest = _list.Skip(first).OrderBy(_ => Random.Shared.Next()).ToList();
        _list.RemoveRange(first, rest.Count);
        _list.AddRange(rest);
        RefreshList();
        Say("Shuffled.");
    }

    public void Preview(Track t)
    {
        try
        {
            _cue.Play(t.Path, _settings.CueDevice, TimeSpan.Zero);
            Say("Preview in the headphones: " + t.Display);
        }
        catch (Exception ex) { Say("Can't preview: " + ex.Message); }
    }

    private void PreviewSelected()
    {
        int i = FocusedRow;
        if (i >= 0 && i < _list.Count) Preview(_list[i]);
    }

    public void StopPreview() { _cue.Stop(); Say("Headphones stopped."); }

    private void RunDueEvents()
    {
        var now = DateTime.Now;
        // The due events are listed first. Each is stamped and saved before it runs, and a "once"
        // event is switched off.
        foreach (var ev in _settings.Schedule.Where(e => e.IsDue(now)).ToList())
        {
            ev.LastRun = now;
            if (ev.Repeat == ScheduleRepeat.Once) ev.Enabled = false;
            _settings.Save();
            RunEvent(ev);
        }
    }

    /// <summary>Runs one schedule event: its songs are loaded and queued up next, or
    /// "Stop playing" stops the music altogether.</summary>
    public async void RunEvent(ScheduledEvent ev)
    {
        string label = ev.Name.Length > 0 ? ev.Name : ev.WhatText();
        Log.Write("Schedule: " + ev);

        if (ev.Action == ScheduleAction.StopPlaying)
        {
            // _deck is cleared before the stop, so the status and the list show nothing playing.
            _deck = null;
            // The fade is never less than 1.
            _engine.Stop(Math.Max(Fade, 1));
            Say("Schedule: stopped playing.");
            UpdateStatus();
            RefreshList();
            return;
        }

        List<Track> tracks;
        // Songs are loaded on a worker. A failure skips the event before the list is touched.
        try { tracks = await Task.Run(() => ev.LoadTracks(_library.Find)); }
        catch (Exception ex)
        {
            Log.Write("Schedule skipped: " + ex.Message);
            Say("Scheduled event " + label + " skipped. " + ex.Message);
            return;
        }

        // Only the songs after the current one are replaced. What plays now stays.
        if (ev.ReplaceList && _current + 1 < _list.Count)
            _list.RemoveRange(_current + 1, _list.Count - _current - 1);
        Insert(_current + 1, tracks);
        Say($"Schedule: {label}, {tracks.Count} {(tracks.Count == 1 ? "song" : "songs")}.");

        // With nothing playing, the next song starts with no fade. Otherwise, unless RightAway is
        // set, automation is switched on so the queued songs follow the current one.
        if (ev.RightAway || _deck == null) StartNext(_deck == null ? 0 : Math.Max(Fade, 1));
        else if (!_settings.Automation) SetAutomation(true, true);
    }
}
