/*
 * Runs the playlist jobs through the main window, starting each from a saved playlist and checking
 * spoken messages and row texts. Row texts carry markers such as "Next: ", "Playing: " and
 * "Unchecked, skip: ". Tests that write into shared folders (countdown numbers, voice tracks)
 * delete those files in finally.
 */
using Xunit;

namespace TalkCaster.Tests;

/// <summary>The playlist jobs of JOBS.md (04 to 11), run through the main window.</summary>
public class PlaylistJobTests
{
    /// <summary>TwoSongs and "Gamma - Three" in the same folder.</summary>
    internal static (string A, string B, string C) ThreeSongs(double seconds = 1)
    {
        var (music, a, b) = JobTests.TwoSongs(seconds);
        return (a, b, RuleTests.Wav(Path.Combine(music, "Gamma - Three.wav"), seconds));
    }

    [Fact]
    public void J04_new_and_clear_keep_the_playing_song_and_the_rest_is_kept_for_next_time()
    {
        // Five-second songs keep the first one playing while New and Clear run.
        var (_, a, b) = JobTests.TwoSongs(5);
        using (var w = new Window(files: JobTests.SavedPlaylist(a, b)))
        {
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One"), w.Said);
            Window.OnDialog(f => Window.Press(f, "Yes"));
            w.Key(Keys.Control | Keys.N);
            Assert.True(w.Heard("New empty playlist."), w.Said);
            // A new playlist keeps only the playing song.
            Assert.Equal(["Playing: Alpha - One"], w.Rows);
            Window.OnFileDialog(b);
            w.Key(Keys.Control | Keys.O);
            Assert.True(w.Heard("1 added."), w.Said);
            Window.OnDialog(f => Window.Press(f, "Yes"));
            w.Menu("File/Clear the playlist");
            Assert.True(w.Heard("Playlist cleared."), w.Said);
            Assert.Single(w.Rows);
            Window.OnFileDialog(b);
            w.Key(Keys.Control | Keys.O);
            Assert.True(w.WaitFor(() => w.Rows.Length == 2));
        }
        // After the window closes, the saved list holds only the song added later, not the one
        // that was playing.
        Assert.Equal([b], Playlist.ReadEntries(Path.Combine(Window.Data, "current.m3u8")).Select(t => t.Path));
    }

    [Fact]
    public void J06_plays_next_moves_checks_and_plays_the_selected_song_now()
    {
        var (a, b, c) = ThreeSongs(5);
        using var w = new Window(files: JobTests.SavedPlaylist(a, b, c));
        // Tracing the rows: Ctrl+Enter on Gamma gives [Gamma, Alpha, Beta]; Alt+Down on row 0
        // gives [Alpha, Gamma, Beta]; Space unchecks Alpha, so Gamma is next.
        w.Select(2);
        w.Key(Keys.Control | Keys.Enter);
        Assert.True(w.Heard("Gamma - Three plays next."), w.Said);
        var list = w.Select(0);
        w.KeyIn(list, Keys.Alt | Keys.Down);
        w.KeyIn(w.Select(0), Keys.Space);
        Assert.Equal(["Unchecked, skip: Alpha - One", "Next: Gamma - Three", "Beta - Two"], w.Rows);
        // Checking Alpha again makes it next; Alt+Up then moves Beta above Gamma.
        w.Menu("Play/Check all the songs");
        Assert.Equal("Alpha - One", w.Box<TextBox>("Next").Text);
        w.KeyIn(w.Select(2), Keys.Alt | Keys.Up);
        w.KeyIn(w.Select(0), Keys.Enter);
        Assert.True(w.Heard("Now playing Alpha - One"), w.Said);
        Assert.Equal("Beta - Two", w.Box<TextBox>("Next").Text);
        w.Menu("Play/Shuffle the songs after the current one");
        Assert.True(w.Heard("Shuffled."), w.Said);
        // Only the songs after the playing one are shuffled, so the sorted remainder is compared.
        Assert.Equal(["Beta - Two", "Gamma - Three"], w.Rows.Skip(1).Select(r => r.Replace("Next: ", "")).OrderBy(r => r));
    }

    [Fact]
    public void J07_copies_cuts_and_pastes_songs_after_the_selection()
    {
        var (a, b, c) = ThreeSongs();
        using var w = new Window(files: JobTests.SavedPlaylist(a, b));
        // Trace: copying A and pasting after row 1 gives [A,B,A]; cutting row 0 gives [B,A];
        // pasting after row 1 gives [B,A,A].
        w.KeyIn(w.Select(0), Keys.Control | Keys.C);
        Assert.True(w.Heard("Copied Alpha - One"), w.Said);
        w.KeyIn(w.Select(1), Keys.Control | Keys.V);
        Assert.True(w.Heard("Pasted Alpha - One"), w.Said);
        w.KeyIn(w.Select(0), Keys.Control | Keys.X);
        Assert.True(w.Heard("1 song cut."), w.Said);
        w.KeyIn(w.Select(1), Keys.Control | Keys.V);
        Assert.True(w.WaitFor(() => w.Rows.Length == 3));
        Clipboard.SetText(c);
        // Text holding a file path pastes that file: [B,C,A,A].
        w.KeyIn(w.Select(0), Keys.Control | Keys.V);
        Assert.True(w.Heard("Pasted Gamma - Three"), w.Said);
        Clipboard.SetData(DataFormats.FileDrop, new[] { c });   // a file list as Windows hands it back
        // A file-drop list pastes after row 3: [B,C,A,A,C].
        w.KeyIn(w.Select(3), Keys.Control | Keys.V);
        Assert.True(w.WaitFor(() => w.Rows.Length == 5), w.Said);
        Assert.Equal(["Next: Beta - Two", "Gamma - Three, 0:01", "Alpha - One", "Alpha - One", "Gamma - Three, 0:01"], w.Rows);
    }

    [Fact]
    public void J11_previews_the_selected_song_in_the_headphones()
    {
        var (_, a, b) = JobTests.TwoSongs(3);
        // Previews go to the cue device, recorded as Headphones.wav.
        using var w = new Window(s => s.CueDevice = "Headphones", JobTests.SavedPlaylist(a, b));
        w.Select(1);
        w.Key(Keys.Control | Keys.H);
        Assert.True(w.Heard("Preview in the headphones: Beta - Two"), w.Said);
        w.Pump(800);
        w.Key(Keys.Control | Keys.Shift | Keys.H);
        Assert.True(w.Heard("Headphones stopped."), w.Said);
        // The preview leaves the main output idle.
        Assert.Equal("Nothing", w.Box<TextBox>("Now playing").Text);
        using var reader = new NAudio.Wave.AudioFileReader(Path.Combine(w.Sound, "Headphones.wav"));
        // 44100 floats are half a second of stereo; the tone's level of 0.5 must show above 0.3.
        float[] buffer = new float[44100];
        int n = reader.Read(buffer, 0, buffer.Length);
        Assert.True(buffer.Take(n).Max() > 0.3f);
    }

    [Fact]
    public void J09_makes_the_playlist_a_countdown_with_a_number_before_each_song()
    {
        var (_, a, b) = JobTests.TwoSongs();
        // Countdown number files live in a shared folder, so they are deleted in finally.
        Directory.CreateDirectory(Countdown.Folder);
        string[] numbers = [RuleTests.Wav(Path.Combine(Countdown.Folder, "Number 1.wav"), 0.5), RuleTests.Wav(Path.Combine(Countdown.Folder, "Number 2.wav"), 0.5)];
        try
        {
            using var w = new Window(s => s.Automation = true, JobTests.SavedPlaylist(a, b));
            Window.OnDialog(f => Window.Press(f, "OK"));
            w.Menu("Play/Make the playlist a countdown...");
            Assert.True(w.Heard("Countdown ready: number 2 down to number 1, a number before each song."), w.Said);
            // Numbers count down from 2 to 1, one before each song.
            Assert.Equal(["Next: Countdown number 2, 0:00", "Alpha - One", "Countdown number 1, 0:00", "Beta - Two"], w.Rows);
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Countdown number 2"), w.Said);
            Assert.True(w.Heard("Now playing Alpha - One"), w.Said);
        }
        finally { foreach (string n in numbers) File.Delete(n); }
    }

    [Fact]
    public void J10_records_a_voice_track_from_the_microphone_and_plays_it_over_the_songs()
    {
        var (_, a, b) = JobTests.TwoSongs(2);
        // Files already in the folder are noted so that the new voice track can be found by
        // difference.
        var before = Directory.Exists(VoiceTracks.Folder) ? Directory.GetFiles(VoiceTracks.Folder) : [];
        using var w = new Window(s => s.Automation = true, JobTests.SavedPlaylist(a, b));
        // The window records its microphone from this file.
        RuleTests.Wav(Path.Combine(w.Sound, "Microphone.wav"), 1);
        w.Select(1);
        Window.OnDialog(f =>
        {
            Window.All<CheckBox>(f).First(c => c.Text.StartsWith("&Play the end")).Checked = false;
            Window.Press(f, "Record");
            // About 1.5 seconds of recording, which shows as a one-second track below.
            w.Pump(1500);
            Window.Press(f, "Stop (R)");
            Window.Press(f, "Keep it");
        });
        w.Key(Keys.Control | Keys.Shift | Keys.V);
        Assert.True(w.Heard("Voice track added before Beta - Two."), w.Said);
        string voice = Directory.GetFiles(VoiceTracks.Folder).Except(before).Single();
        try
        {
            Assert.Equal("Voice track - before Beta - Two, 0:01", w.Rows[1]);
            using (var reader = new NAudio.Wave.AudioFileReader(voice))
            {
                // 22050 floats are a quarter second of stereo.
                float[] buffer = new float[22050];
                Assert.True(buffer.Take(reader.Read(buffer, 0, buffer.Length)).Max() > 0.3f);
            }
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Voice track - before Beta - Two"), w.Said);
            Assert.True(w.Heard("Now playing Beta - Two"), w.Said);
        }
        finally { File.Delete(voice); }
    }
}
