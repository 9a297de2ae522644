/*
 * Drives the main window through the Window helper, with keys, menus and the rows it shows, and
 * checks what the program says through Heard and Said. A few tests work directly on Library,
 * ScheduledEvent and EventForm instead. Any dialog is answered by a handler that is registered
 * with Window.OnDialog or OnFileDialog before the key or menu command that opens it. Test songs
 * come from JobTests and PlaylistJobTests, and JobTests.SavedPlaylist seeds the window's saved
 * playlist.
 */
using Xunit;

namespace TalkCaster.Tests;

/// <summary>The plain slips of issue 9, each shown through the window or the class it is in.</summary>
public class SlipTests
{
    /// <summary>
    /// F5 plays and F7 stops; the wait for "Nothing" makes sure playback has really ended before
    /// the test goes on.
    /// </summary>
    static void PlayAndStop(Window w, string song)
    {
        w.Key(Keys.F5);
        Assert.True(w.Heard("Now playing " + song));
        w.Key(Keys.F7);
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Now playing").Text == "Nothing"));
    }

    [Fact]
    public void Removing_the_playing_song_and_another_names_the_other()
    {
        var (_, a, b) = JobTests.TwoSongs(5);
        using var w = new Window(files: JobTests.SavedPlaylist(a, b));
        w.Key(Keys.F5);
        Assert.True(w.Heard("Now playing Alpha - One"));
        // Both rows are selected while Alpha plays; the message names only Beta and one row is
        // left, so the playing row is kept.
        w.KeyIn(w.Select(0, 1), Keys.Delete);
        Assert.True(w.Heard("Removed Beta - Two"), w.Said);
        Assert.Single(w.Rows);
    }

    [Fact]
    public void Opening_a_playlist_leaves_the_library_songs_checked()
    {
        var (music, a, b) = JobTests.TwoSongs();
        string m3u = Path.Combine(music, "list.m3u8");
        // The playlist marks the second song with Skip.
        Playlist.WriteM3u(m3u, [Track.FromFileName(a), new Track { Path = b, Artist = "Beta", Title = "Two", Skip = true }]);
        using var w = new Window(s => s.MusicFolders = [music]);
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "2 songs."));
        // The handler types the playlist path into the editable combo box and presses Open.
        Window.OnDialog(f =>
        {
            Window.All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = m3u;
            Window.Press(f, "Open");
        });
        w.Menu("File/Open a playlist...");
        Assert.True(w.Heard("list: 2 songs"));
        Window.OnFileDialog(b);
        w.Menu("File/Add songs...");
        Assert.True(w.Heard("1 added."));
        // The playlist's Skip row stays unchecked, while the same song added from the library
        // comes in as an ordinary checked row.
        Assert.Equal(["Next: Alpha - One, 0:01", "Unchecked, skip: Beta - Two, 0:01", "Beta - Two, 0:01"], w.Rows);
    }

    [Fact]
    public void J08_finds_a_songs_place_from_the_next_song_while_stopped()
    {
        var (music, a, _) = JobTests.TwoSongs(3);
        string b = RuleTests.Wav(Path.Combine(music, "Beta - Two (Live).wav"), 3);
        using var w = new Window(files: JobTests.SavedPlaylist(a, b));
        PlayAndStop(w, "Alpha - One");
        // The search for "alpha" finds only the song just played; the search for "beta" finds the
        // next one.
        Window.OnDialog(f =>
        {
            var search = Window.All<TextBox>(f).First();
            search.Text = "alpha";
            w.KeyIn(search, Keys.Enter);
            search.Text = "beta";
            w.KeyIn(search, Keys.Enter);
            Window.Press(f, "Close");
        });
        w.Menu("Play/Find a song's place in the playlist...");
        // Counting starts from the next song while playback is stopped, so Beta is number 1 and
        // the song already played does not count.
        Assert.True(w.Heard("Two (Live) by Beta is number 1 in the playlist, it's next, about 0 minutes away."), w.Said);
        Assert.Contains("That song isn't coming up in the playlist.", w.Said);
    }

    [Fact]
    public void Cutting_or_removing_the_played_row_while_stopped_keeps_the_next_song()
    {
        var (a, b, c) = PlaylistJobTests.ThreeSongs();
        using var w = new Window(files: JobTests.SavedPlaylist(a, b, c));
        PlayAndStop(w, "Alpha - One");
        // Cutting the row that was just played, with Ctrl+X, must not change the Next song.
        w.KeyIn(w.Select(0), Keys.Control | Keys.X);
        Assert.Equal("Beta - Two", w.Box<TextBox>("Next").Text);
        PlayAndStop(w, "Beta - Two");
        // After Beta is played and stopped it is row 0, and deleting it moves Next on to Gamma.
        w.KeyIn(w.Select(0), Keys.Delete);
        Assert.Equal("Gamma - Three", w.Box<TextBox>("Next").Text);
    }

    [Fact]
    public void A_library_check_during_a_scan_ends_the_scanning_status()
    {
        var (music, _, _) = JobTests.TwoSongs(0.2);
        using var library = new Library();
        library.Rescan([music]);
        // The check starts right after the rescan, so it can overlap the scan.
        library.CheckForNew([music]);
        // Once the check is done and both songs are in, the scan status must be cleared too.
        Assert.True(RuleTests.Wait(() => !library.Checking && library.Count == 2));
        Assert.False(library.Scanning);
    }

    [Fact]
    public void The_first_schedule_row_plays_a_playlist_or_a_file()
    {
        var (music, a, _) = JobTests.TwoSongs(0.2);
        string m3u = Path.Combine(music, "list.m3u8");
        Playlist.WriteM3u(m3u, [Track.FromFileName(a)]);
        var ev = new ScheduledEvent { Action = ScheduleAction.PlayPlaylist, Path = m3u, Shuffle = false };
        using (var form = new EventForm(ev))
        {
            form.Show();
            var what = Window.All<ComboBox>(form).First();
            Assert.Equal(0, what.SelectedIndex);
            Assert.True(Window.All<CheckBox>(form).First(c => c.Text == "&Shuffle it first").Enabled);
            // Typing a song file in place of the playlist path switches the action to PlayFile
            // when OK is pressed.
            Window.All<TextBox>(form).First().Text = a;
            Window.Press(form, "OK");
        }
        Assert.Equal(ScheduleAction.PlayFile, ev.Action);
        using (var form = new EventForm(ev))
        {
            form.Show();
            // Typing the playlist path again switches the action back, so the action follows the
            // kind of path chosen.
            Window.All<TextBox>(form).First().Text = m3u;
            Window.Press(form, "OK");
        }
        Assert.Equal(ScheduleAction.PlayPlaylist, ev.Action);
        Assert.Equal([a], ev.LoadTracks().Select(t => t.Path));
    }

    [Fact]
    public void Play_the_current_folder_again_plays_the_chosen_files_folder()
    {
        var (music, a, b) = JobTests.TwoSongs(0.2);
        // Path names a file, but the event plays that file's whole folder, in order because
        // Shuffle is off.
        var ev = new ScheduledEvent { Action = ScheduleAction.PlayCurrentFolder, Path = a, Shuffle = false };
        Assert.Equal([a, b], ev.LoadTracks().Select(t => t.Path));
        Assert.Equal($"play folder {music} again in order", ev.WhatText());
    }
}
