/*
 * End-to-end tests that drive the main Window through menus and keys, then check what it says,
 * what its boxes and playlist rows show and what it writes to disk. TwoSongs makes two short WAVs
 * in a new temporary folder. SavedPlaylist returns a setup step that writes current.m3u8 into the
 * data folder before the window starts, so the window opens with that playlist.
 */
using Xunit;

namespace TalkCaster.Tests;

public class JobTests
{
    [Fact]
    public void J01_starts_with_its_boxes_and_the_saved_playlist()
    {
        string music = Window.Temp();
        string a = RuleTests.Wav(Path.Combine(music, "Alpha - One.wav"), 1);
        string b = RuleTests.Wav(Path.Combine(music, "Beta - Two.wav"), 1);
        using var w = new Window(files: data => Playlist.WriteM3u(Path.Combine(data, "current.m3u8"),
            [Track.FromFileName(a), new Track { Path = b, Artist = "Beta", Title = "Two", Skip = true }]));
        // The Skip flag written to current.m3u8 comes back as the "Unchecked, skip" row, so Alpha
        // - One stays the Next song.
        Assert.Equal(["Next: Alpha - One", "Unchecked, skip: Beta - Two"], w.Rows);
        Assert.Equal("Nothing", w.Box<TextBox>("Now playing").Text);
        Assert.Equal("Alpha - One", w.Box<TextBox>("Next").Text);
        foreach (string box in new[] { "Time left", "On the air", "Crossfade seconds", "Speaker volume", "When the playlist ends", "FM station to sound like", "Library", "Encoders" })
            Assert.Contains(Window.All<Control>(w.Form), c => c.AccessibleName == box);
        // Each top menu's access letter is the character after its '&'. No button's text may use
        // one of those letters as its mnemonic. A menu text without '&' would make the index
        // throw.
        var menus = w.Form.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(i => i.Text.Split('&')[1][0]);
        Assert.DoesNotContain(Window.All<Button>(w.Form), b => menus.Any(m => Control.IsMnemonic(m, b.Text)));
    }

    /// <summary>Songs "Alpha - One" and "Beta - Two" in a new folder.</summary>
    internal static (string Folder, string A, string B) TwoSongs(double seconds = 1)
    {
        string music = Window.Temp();
        return (music, RuleTests.Wav(Path.Combine(music, "Alpha - One.wav"), seconds), RuleTests.Wav(Path.Combine(music, "Beta - Two.wav"), seconds));
    }

    internal static Action<string> SavedPlaylist(params string[] songs) =>
        data => Playlist.WriteM3u(Path.Combine(data, "current.m3u8"), songs.Select(Track.FromFileName));

    [Fact]
    public void J02_adds_songs_and_appends_a_playlist_counting_the_missing()
    {
        var (music, a, b) = TwoSongs();
        string m3u = Path.Combine(music, "list.m3u");
        // The file begins with the skip mark, lists b as a file URI and then a path that does not
        // exist. Only b is added, as a skipped row, and gone.mp3 is counted as not found.
        File.WriteAllLines(m3u, [Playlist.SkipMark, new Uri(b).AbsoluteUri, Path.Combine(music, "gone.mp3")]);
        using var w = new Window();
        Window.OnFileDialog(a);
        w.Menu("File/Add songs...");
        Assert.True(w.Heard("1 added."));
        Window.OnDialog(f =>
        {
            // The editable combo box (style DropDown) takes the file name. The handler queued
            // inside answers No to the box that appears after Open.
            All(f).Text = m3u;
            Window.Press(f, "Open");
            Window.OnDialog(box => Window.Press(box, "No"));
        });
        w.Menu("File/Open a playlist...");
        Assert.True(w.Heard("list: 1 song added. 1 could not be found."));
        Assert.Equal(["Next: Alpha - One, 0:01", "Unchecked, skip: Beta - Two, 0:01"], w.Rows);
    }

    static ComboBox All(Form f) => Window.All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown);

    [Fact]
    public void J03_saves_the_playlist_with_its_skip_marks()
    {
        var (music, a, b) = TwoSongs();
        string saved = Path.Combine(music, "show.m3u8");
        using var w = new Window(files: SavedPlaylist(a, b));
        var list = w.Box<ListBox>("Playlist");
        list.ClearSelected();
        // Only row 1 is selected, so the toggle marks just Beta. Reading the saved file back gives
        // (a, false) and (b, true).
        list.SetSelected(1, true);
        w.Menu("Play/Check or uncheck the selected songs (play or skip)");
        Window.OnFileDialog(saved);
        w.Menu("File/Save the playlist");
        Assert.True(w.WaitFor(() => File.Exists(saved)));
        var back = Playlist.ReadEntries(saved);
        Assert.Equal([(a, false), (b, true)], back.Select(t => (t.Path, t.Skip)));
    }

    [Fact]
    public void J05_plays_crossfades_pauses_and_stops_on_the_main_device()
    {
        var (music, a, b) = TwoSongs(4);
        string speakers;
        // Four files that are never created sit between a and b in the saved playlist, and F6 is
        // expected to reach Beta past them.
        string[] gone = Enumerable.Range(1, 4).Select(n => Path.Combine(music, $"Gone - {n}.wav")).ToArray();
        using (var w = new Window(s => s.CrossfadeSeconds = 1, SavedPlaylist([a, .. gone, b])))
        {
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One"));
            Assert.Equal("Alpha - One", w.Box<TextBox>("Now playing").Text);
            w.Pump(700);
            w.Key(Keys.F6);
            Assert.True(w.Heard("Now playing Beta - Two"));
            w.Key(Keys.F8);
            Assert.Equal("Paused: Beta - Two", w.Box<TextBox>("Now playing").Text);
            w.Key(Keys.F8);
            Assert.True(w.Heard("Playing."));
            w.Pump(500);
            w.Key(Keys.F7);
            Assert.True(w.Heard("Stopped."));
            Assert.Equal("Nothing", w.Box<TextBox>("Now playing").Text);
        }
        // Read after the window is disposed. Speakers.wav holds what went to the main device: over
        // 1.2 seconds of audio with a peak above 0.3.
        using (var reader = new NAudio.Wave.AudioFileReader(speakers))
            Assert.True(reader.TotalTime > TimeSpan.FromSeconds(1.2), reader.TotalTime.ToString());
        Assert.True(Window.Peak(speakers) > 0.3f);
    }

    [Fact]
    public void J12_says_whats_playing_and_the_time_left()
    {
        var (_, a, b) = TwoSongs(30);
        using var w = new Window(files: SavedPlaylist(a, b));
        w.Key(Keys.F5);
        w.Menu("Play/Say what's playing");
        // The songs last 30 seconds, so just after the start the time left reads 0:2x. The same
        // spoken text goes on to name the next song.
        Assert.True(w.Heard("Now playing Alpha - One. 0:2"));
        Assert.Contains("left. Next: Beta - Two", w.Said);
        w.Menu("Play/Say the time left");
        Assert.Matches(@"\n0:2\d left\.", w.Said.Replace("\r", ""));
    }

    [Fact]
    public void J20_automation_plays_from_its_sources_when_the_playlist_has_ended()
    {
        var (music, a, b) = TwoSongs();
        using var w = new Window(s =>
        {
            s.Automation = true;
            s.WhenListEnds = ListEndAction.RandomFromLibrary;
            s.MusicFolders = [music];
            s.AutomationSources = new SourceSet { Sources = [new AutoSource { Kind = SourceKind.Folder, Path = music }] };
        });
        // Once the folder has been read, the Next box describes the automation sources with their
        // song count, 2 here.
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Next").Text == "A song from the automation sources (2 songs)"));
        w.Key(Keys.F5);
        Assert.True(w.Heard("Now playing "));
        // The songs last one second, so a second announcement must follow within five seconds.
        // Splitting on "Now playing " gives more than two parts only after two announcements.
        Assert.True(w.Heard("Now playing ", 5000) && w.WaitFor(() => w.Said.Split(["Now playing "], 0).Length > 2, 5000));
        Assert.All(w.Rows, r => Assert.Matches("(Alpha - One|Beta - Two)", r));
    }
}
