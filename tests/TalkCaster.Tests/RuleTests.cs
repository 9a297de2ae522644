/*
 * Unit-tests the program's building blocks: CSV, playlist files, schedules, gate, meter, track
 * names, library scans and rotation. Wav, TempDir and Wait are shared helpers used by the job
 * tests too.
 */
using NAudio.Wave;
using TalkCaster;
using Xunit;

namespace TalkCaster.Tests;

public class RuleTests
{
    internal static string TempDir()
    {
        // A new uniquely named folder under the temp path, left behind after the test.
        string d = Path.Combine(Path.GetTempPath(), "tc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A WAV of the given seconds of a 440 Hz tone.</summary>
    internal static string Wav(string path, double seconds, float level = 0.5f)
    {
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        // 44.1 kHz stereo floats, the same sample on both channels; 1.5 s writes 66150 frames.
        for (int i = 0; i < (int)(seconds * 44100); i++)
        {
            float s = level * (float)Math.Sin(2 * Math.PI * 440 * i / 44100);
            w.WriteSample(s); w.WriteSample(s);
        }
        return path;
    }

    [Fact]
    public void Csv_quotes_and_splits_back()
    {
        // A doubled quote inside a quoted field stands for one quote.
        Assert.Equal(["a", "b,c", "d\"e"], Csv.Split("a,\"b,c\",\"d\"\"e\""));
        string[] values = ["x, y", "say \"hi\"", ""];
        // Round trip through Q, including an empty value.
        Assert.Equal(values, Csv.Split(string.Join(",", values.Select(Csv.Q))));
    }

    [Fact]
    public void Playlist_reads_back_what_it_wrote_with_skip_marks()
    {
        string m3u = Path.Combine(TempDir(), "list.m3u8");
        Playlist.WriteM3u(m3u, [
            new Track { Path = "/music/a.mp3", Artist = "Art", Title = "One - Two", Duration = TimeSpan.FromSeconds(205.9) },
            new Track { Path = "/music/b.mp3", Title = "Solo", Skip = true },
        ]);
        var back = Playlist.ReadEntries(m3u);
        Assert.Equal(["/music/a.mp3", "/music/b.mp3"], back.Select(t => t.Path));
        // 205.9 seconds reads back as 205, so durations are kept in whole seconds.
        Assert.Equal(("Art", "One - Two", 205.0, false), (back[0].Artist, back[0].Title, back[0].Duration.TotalSeconds, back[0].Skip));
        Assert.Equal(("", "Solo", true), (back[1].Artist, back[1].Title, back[1].Skip));
        Assert.Equal(["/music/b.mp3"], Playlist.SkippedIn(m3u));
    }

    [Fact]
    public void Scheduled_event_is_due_once_within_five_minutes_on_its_days()
    {
        var e = new ScheduledEvent { Time = new TimeSpan(20, 0, 0), Repeat = ScheduleRepeat.ChosenDays, Days = [DayOfWeek.Monday] };
        var monday = new DateTime(2026, 12, 14);
        // Due from 20:00 up to, but not at, 20:05, and only on Monday.
        Assert.False(e.IsDue(monday.AddHours(19.99)));
        Assert.True(e.IsDue(monday.AddHours(20).AddMinutes(4)));
        Assert.False(e.IsDue(monday.AddHours(20).AddMinutes(5)));
        Assert.False(e.IsDue(monday.AddDays(1).AddHours(20)));
        e.LastRun = monday.AddHours(20).AddSeconds(1);
        // A run already inside the window stops a second one until the next Monday.
        Assert.False(e.IsDue(monday.AddHours(20).AddMinutes(2)));
        Assert.True(e.IsDue(monday.AddDays(7).AddHours(20)));
        var once = new ScheduledEvent { Repeat = ScheduleRepeat.Once, Date = monday };
        // A one-off event runs at any hour of its date and on no other day.
        Assert.True(once.RunsOn(monday.AddHours(3)));
        Assert.False(once.RunsOn(monday.AddDays(7)));
    }

    [Fact]
    public void Noise_gate_pulls_quiet_sound_down_and_lets_speech_through()
    {
        // Threshold -50 dB, range 20 dB, release 250 ms: 0.001 (-60 dB) is pulled 20 dB down to
        // about 0.0001, while 0.3 (about -10 dB) opens the gate.
        var gate = new NoiseGate(-50, 20, 250);
        float[] quiet = Enumerable.Repeat(0.001f, 44100).ToArray();
        gate.Process(quiet, 0, quiet.Length);
        Assert.False(gate.Open);
        Assert.InRange(quiet.Last(), 0.00009f, 0.00011f);
        float[] loud = Enumerable.Repeat(0.3f, 4410).ToArray();
        gate.Process(loud, 0, loud.Length);
        Assert.True(gate.Open);
        Assert.InRange(loud.Last(), 0.29f, 0.3f);
    }

    [Fact]
    public void Level_meter_reads_peak_rms_and_clips_then_resets()
    {
        var meter = new LevelMeter();
        // Peak 1.0 is 0 dB; RMS is sqrt((0.25+0.25+1+0)/4); the one full-scale sample counts as a
        // clip.
        meter.Measure([0.5f, -0.5f, 1f, 0f], 0, 4);
        var r = meter.Take();
        Assert.Equal(0, r.PeakDb, 1);
        Assert.Equal(20 * Math.Log10(Math.Sqrt(1.5 / 4)), r.RmsDb, 1);
        Assert.Equal(1, r.Clips);
        // Take resets the meter, so the next reading is silent.
        Assert.True(meter.Take().Silent(-60));
        Assert.Equal("minus 18", LevelMeter.Say(-18.2));
    }

    [Fact]
    public void Track_reads_tags_or_falls_back_to_the_file_name()
    {
        string dir = TempDir();
        string tagged = Wav(Path.Combine(dir, "x.wav"), 1.5);
        using (var f = TagLib.File.Create(tagged))
        {
            f.Tag.Title = "Song"; f.Tag.Performers = ["Band"]; f.Tag.Album = "Record";
            f.Save();
        }
        var t = Track.Read(tagged);
        // The duration is rounded to one decimal before it is compared.
        Assert.Equal(("Band", "Song", "Record", 1.5), (t.Artist, t.Title, t.Album, Math.Round(t.Duration.TotalSeconds, 1)));
        Assert.Equal(File.GetLastWriteTimeUtc(tagged), t.Modified);
        var untagged = Track.Read(Wav(Path.Combine(dir, "Plain name.wav"), 0.2));
        Assert.Equal(("", "Plain name"), (untagged.Artist, untagged.Title));
        // An unreadable file falls back to "Artist - Title" from its name and takes its
        // modification time.
        string bad = Path.Combine(dir, "Some One - Hit.wav");
        File.WriteAllText(bad, "not a sound file");
        var fallback = Track.Read(bad);
        Assert.Equal(("Some One", "Hit", File.GetLastWriteTimeUtc(bad)), (fallback.Artist, fallback.Title, fallback.Modified));
    }

    [Fact]
    public void Track_names_matches_and_times()
    {
        var t = Track.FromFileName("/m/A - B - C.mp3");
        // Only the first " - " splits artist from title.
        Assert.Equal(("A", "B - C", "A - B - C"), (t.Artist, t.Title, t.Display));
        t.Album = "Greatest";
        // Every word must appear, in any case, in some field ("a" in the artist, "GREAT" in the
        // album); "zzz" fails the whole set, and an empty set matches.
        Assert.True(t.Matches(["a", "GREAT"]));
        Assert.True(t.Matches([]));
        Assert.False(t.Matches(["b", "zzz"]));
        // Negative times show as 0:00, and hours appear only from one hour up.
        Assert.Equal("0:00", Track.FormatTime(TimeSpan.FromSeconds(-3)));
        Assert.Equal("4:05", Track.FormatTime(TimeSpan.FromSeconds(245)));
        Assert.Equal("1:02:03", Track.FormatTime(new TimeSpan(1, 2, 3)));
        Assert.True(Track.IsAudio("x.MP3"));
        Assert.False(Track.IsAudio("x.m3u8"));
        // Index 9 is Control+0 and index 10 starts the Shift row at Control+Shift+1.
        Assert.Equal("Control+0", Cart.KeyName(9));
        Assert.Equal("Control+Shift+1", Cart.KeyName(10));
    }

    static void Tag(string path, string artist, string title)
    {
        using var f = TagLib.File.Create(path);
        f.Tag.Performers = [artist]; f.Tag.Title = title;
        f.Save();
    }

    internal static bool Wait(Func<bool> done)
    {
        // Polls every 10 ms for up to 10 seconds and returns the last check.
        for (int i = 0; i < 1000 && !done(); i++) Thread.Sleep(10);
        return done();
    }

    [Fact]
    public void Library_scans_searches_and_rereads_only_changed_files()
    {
        string dir = TempDir();
        string a = Wav(Path.Combine(dir, "a.wav"), 0.2), b = Wav(Path.Combine(dir, "b.wav"), 0.2);
        Tag(a, "Alpha", "Morning"); Tag(b, "Beta", "Evening");
        using var library = new Library();
        library.Rescan([dir]);
        Assert.True(Wait(() => !library.Scanning && library.Count == 2));
        Assert.Equal(["Evening"], library.Search("beta even").Select(t => t.Title));
        Track unchanged = library.Find(a)!;
        Tag(b, "Beta", "Night");
        // Moving the write time ahead makes the rescan see b as changed.
        File.SetLastWriteTimeUtc(b, DateTime.UtcNow.AddMinutes(1));
        library.Rescan([dir]);
        Assert.True(Wait(() => !library.Scanning && library.Find(b)!.Title == "Night"));
        // The same instance shows that the unchanged file was not read again.
        Assert.Same(unchanged, library.Find(a));
    }

    [Fact]
    public void Rotation_keeps_the_artist_gap_then_the_song_gap()
    {
        string dir = TempDir();
        string a1 = Wav(Path.Combine(dir, "a1.wav"), 0.2), a2 = Wav(Path.Combine(dir, "a2.wav"), 0.2), b1 = Wav(Path.Combine(dir, "b1.wav"), 0.2);
        Tag(a1, "A", "One"); Tag(a2, "A", "Two"); Tag(b1, "B", "Three");
        using var library = new Library();
        library.Rescan([dir]);
        Assert.True(Wait(() => !library.Scanning && library.Count == 3));
        var rotation = new Rotation(library) { ArtistGapMinutes = 60, SongGapHours = 4 };
        var set = new SourceSet { Shuffle = true, Sources = [new AutoSource { Kind = SourceKind.WholeLibrary }] };
        rotation.MarkPlayed(library.Find(a1)!);
        // With A played inside the 60-minute artist gap, only B's song qualifies, every time.
        for (int i = 0; i < 5; i++) Assert.Equal(b1, rotation.Next(set)!.Path);
        rotation.MarkPlayed(library.Find(b1)!);
        var next = rotation.Next(set)!;
        // Once both artists are inside the artist gap, the song gap still rules out a1 and b1, so
        // a2 is picked and marked as coming from automation.
        Assert.Equal((a2, true), (next.Path, next.FromAutomation));
    }
}
