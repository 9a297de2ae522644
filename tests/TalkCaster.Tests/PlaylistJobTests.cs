using Xunit;

namespace TalkCaster.Tests;

/// <summary>The playlist jobs of JOBS.md (04 to 11), run through the main window.</summary>
public class PlaylistJobTests
{
    static (string A, string B, string C) ThreeSongs(double seconds = 1)
    {
        var (music, a, b) = JobTests.TwoSongs(seconds);
        return (a, b, RuleTests.Wav(Path.Combine(music, "Gamma - Three.wav"), seconds));
    }

    [Fact]
    public void J04_new_and_clear_keep_the_playing_song_and_the_rest_is_kept_for_next_time()
    {
        var (_, a, b) = JobTests.TwoSongs(5);
        using (var w = new Window(files: JobTests.SavedPlaylist(a, b)))
        {
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One"));
            Window.OnDialog(f => Window.Press(f, "Yes"));
            w.Key(Keys.Control | Keys.N);
            Assert.True(w.Heard("New empty playlist."));
            Assert.Equal(["Playing: Alpha - One"], w.Rows);
            Window.OnFileDialog(b);
            w.Key(Keys.Control | Keys.O);
            Assert.True(w.Heard("1 added."));
            Window.OnDialog(f => Window.Press(f, "Yes"));
            w.Menu("File/Clear the playlist");
            Assert.True(w.Heard("Playlist cleared."));
            Assert.Single(w.Rows);
            Window.OnFileDialog(b);
            w.Key(Keys.Control | Keys.O);
            Assert.True(w.WaitFor(() => w.Rows.Length == 2));
        }
        Assert.Equal([b], Playlist.ReadEntries(Path.Combine(Window.Data, "current.m3u8")).Select(t => t.Path));
    }

    [Fact]
    public void J06_plays_next_moves_checks_and_plays_the_selected_song_now()
    {
        var (a, b, c) = ThreeSongs(5);
        using var w = new Window(files: JobTests.SavedPlaylist(a, b, c));
        w.Select(2);
        w.Key(Keys.Control | Keys.Enter);
        Assert.True(w.Heard("Gamma - Three plays next."));
        var list = w.Select(0);
        w.KeyIn(list, Keys.Alt | Keys.Down);
        w.KeyIn(w.Select(0), Keys.Space);
        Assert.Equal(["Unchecked, skip: Alpha - One", "Next: Gamma - Three", "Beta - Two"], w.Rows);
        w.Menu("Play/Check all the songs");
        Assert.Equal("Alpha - One", w.Box<TextBox>("Next").Text);
        w.KeyIn(w.Select(2), Keys.Alt | Keys.Up);
        w.KeyIn(w.Select(0), Keys.Enter);
        Assert.True(w.Heard("Now playing Alpha - One"));
        Assert.Equal("Beta - Two", w.Box<TextBox>("Next").Text);
        w.Menu("Play/Shuffle the songs after the current one");
        Assert.True(w.Heard("Shuffled."));
        Assert.Equal(["Beta - Two", "Gamma - Three"], w.Rows.Skip(1).Select(r => r.Replace("Next: ", "")).OrderBy(r => r));
    }

    [Fact]
    public void J07_copies_cuts_and_pastes_songs_after_the_selection()
    {
        var (a, b, c) = ThreeSongs();
        using var w = new Window(files: JobTests.SavedPlaylist(a, b));
        w.KeyIn(w.Select(0), Keys.Control | Keys.C);
        Assert.True(w.Heard("Copied Alpha - One"));
        w.KeyIn(w.Select(1), Keys.Control | Keys.V);
        Assert.True(w.Heard("Pasted Alpha - One"));
        w.KeyIn(w.Select(0), Keys.Control | Keys.X);
        Assert.True(w.Heard("1 song cut."));
        w.KeyIn(w.Select(1), Keys.Control | Keys.V);
        Assert.True(w.WaitFor(() => w.Rows.Length == 3));
        Clipboard.SetText(c);
        w.KeyIn(w.Select(0), Keys.Control | Keys.V);
        Assert.True(w.Heard("Pasted Gamma - Three"));
        Assert.Equal(["Next: Beta - Two", "Gamma - Three, 0:01", "Alpha - One", "Alpha - One"], w.Rows);
    }

    [Fact]
    public void J11_previews_the_selected_song_in_the_headphones()
    {
        var (_, a, b) = JobTests.TwoSongs(3);
        using var w = new Window(s => s.CueDevice = "Headphones", JobTests.SavedPlaylist(a, b));
        w.Select(1);
        w.Key(Keys.Control | Keys.H);
        Assert.True(w.Heard("Preview in the headphones: Beta - Two"));
        w.Pump(800);
        w.Key(Keys.Control | Keys.Shift | Keys.H);
        Assert.True(w.Heard("Headphones stopped."));
        Assert.Equal("Nothing", w.Box<TextBox>("Now playing").Text);
        using var reader = new NAudio.Wave.AudioFileReader(Path.Combine(w.Sound, "Headphones.wav"));
        float[] buffer = new float[44100];
        int n = reader.Read(buffer, 0, buffer.Length);
        Assert.True(buffer.Take(n).Max() > 0.3f);
    }
}
