/*
 * Library features driven through the main window's dialogs: scanning and watching music folders,
 * finding songs, loudness and silence analysis, unzipping music zips and clearing the library. The
 * second class covers auto-tagging and chart countdowns, reading files written into the Servers
 * fixture's data folder. Dialog steps are queued with Window.OnDialog before the menu or key that
 * opens the dialog. InDialog wraps those steps so an assertion failing inside the dialog is kept,
 * the dialog still closes, and the test checks the failure after the menu call returns.
 */
using System.Reflection;
using Xunit;

namespace TalkCaster.Tests;

public class LibraryJobTests
{
    /// <summary>Mono's folder dialog: sets the chosen folder and presses OK.</summary>
    static void OnFolderDialog(string path) => Window.OnDialog(f =>
    {
        // The folder is set on the dialog object, not typed into a box.
        var tree = Window.All<TreeView>(f).First();
        // Reflection reads the tree view's private parentDialog field to reach the
        // FolderBrowserDialog. If the field is not there, GetField returns null and the ! leads to
        // a NullReferenceException.
        var dialog = (FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tree)!;
        dialog.SelectedPath = path;
        Window.Press(f, "OK");
    });

    [Fact]
    public void J13_music_folders_scan_then_the_watcher_adds_new_songs()
    {
        var (music, _, _) = JobTests.TwoSongs();
        using var w = new Window();
        Window.OnDialog(f =>
        {
            // Queued before pressing "Add a folder...", so it answers the folder dialog that
            // button opens. OK then closes the music folders dialog.
            OnFolderDialog(music);
            Window.Press(f, "Add a folder...");
            Window.Press(f, "OK");
        });
        w.Menu("Library/Music folders...");
        // Scanning runs in the background, so the Library box is polled for up to 20 seconds, and
        // its text is the failure message.
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "2 songs.", 20_000), w.Box<TextBox>("Library").Text);
        // A file added after the scan must reach the library without asking for a rescan, taking
        // the count to 3.
        RuleTests.Wav(Path.Combine(music, "Gamma - Three.wav"), 1);
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "3 songs.", 20_000), w.Box<TextBox>("Library").Text);
        w.Key(Keys.Control | Keys.L);
        Assert.True(w.Heard("3 songs."));
        // After the file is deleted, the requested rescan must bring the count back to 2.
        File.Delete(Path.Combine(music, "Alpha - One.wav"));
        w.Menu("Library/Scan the music folders again");
        Assert.True(w.Heard("Scanning the music folders."));
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "2 songs.", 20_000), w.Box<TextBox>("Library").Text);
    }

    /// <summary>A key pressed in a dialog's box, which handles it in its KeyDown.</summary>
    internal static void KeyDown(Control box, Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, [new KeyEventArgs(keys)]);

    /// <summary>Runs the steps in the next dialog, closes it, and gives back what failed in it.</summary>
    internal static Func<Exception?> InDialog(Action<Form> steps)
    {
        // Both closures share failed: the dialog handler sets it and the returned function reads
        // it.
        Exception? failed = null;
        Window.OnDialog(f =>
        {
            // The exception is kept for the caller instead of being thrown inside the dialog's
            // handler. finally closes the form even on failure, so the call that opened the dialog
            // can return.
            try { steps(f); }
            catch (Exception ex) { failed = ex; }
            finally { f.Close(); }
        });
        // Returns a function, not the value, because the steps have not run yet. Call it after the
        // menu or key that opens the dialog.
        return () => failed;
    }

    static Window WithLibrary(string music, Action<Settings>? setUp = null, Action<string>? files = null)
    {
        var w = new Window(s => { s.MusicFolders = [music]; setUp?.Invoke(s); }, files);
        // The regex accepts only a count of 1 or more, so "0 songs." keeps the wait going until
        // the first scan has found something.
        Assert.True(w.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(w.Box<TextBox>("Library").Text, @"^[1-9]\d* songs\.$"), 20_000), w.Box<TextBox>("Library").Text);
        return w;
    }

    [Fact]
    public void J14_finds_songs_and_adds_plays_next_previews_copies_and_automates_them()
    {
        var (music, _, b) = JobTests.TwoSongs(3);
        using var w = WithLibrary(music, s => s.CueDevice = "Headphones");
        // Every step runs inside the Find songs dialog. Typing "beta" searches, then each button
        // acts on the selected first result in turn.
        var failed = InDialog(f =>
        {
            Window.All<TextBox>(f).First().Text = "beta";
            Assert.True(w.Heard("1 songs found."), w.Said);
            var results = Window.All<ListBox>(f).First();
            results.SelectedIndex = 0;
            Window.Press(f, "Add to the end");
            Assert.True(w.Heard("Beta - Two added."));
            Window.Press(f, "Play next");
            Assert.True(w.Heard("Beta - Two plays next."));
            Window.Press(f, "Preview in the headphones");
            Assert.True(w.Heard("Preview in the headphones: Beta - Two"));
            KeyDown(results, Keys.Control | Keys.C);
            Assert.True(w.Heard("Copied Beta - Two"));
            Assert.Equal(b, Clipboard.GetText());
            // "Add to automation..." opens a further dialog, so its OK handler is queued before
            // the button is pressed.
            Window.OnDialog(pick => Window.Press(pick, "OK"));
            Window.Press(f, "Add to automation...");
            Assert.True(w.Heard("Added to automation: "), w.Said);
        });
        w.Menu("Library/Find songs...");
        Assert.Null(failed());
        // "Add to the end" and "Play next" each put Beta in the playlist, leaving two Beta rows.
        Assert.Equal(["Next: Beta - Two, 0:03", "Beta - Two, 0:03"], w.Rows);
        // The preview went to the Headphones cue device, whose capture file must exceed 10,000
        // bytes.
        Assert.True(new FileInfo(Path.Combine(w.Sound, "Headphones.wav")).Length > 10_000);
        // Settings are reloaded from disk to show that the automation source was saved with b's
        // path.
        Assert.Equal(b, Settings.Load().AutomationSources!.Sources.Single().Path);
    }

    [Fact]
    public void J15_analyses_the_library_then_plays_from_the_cue_in_at_the_target_loudness()
    {
        string music = Window.Temp(), song = Path.Combine(music, "Quiet - Start.wav");
        // Six seconds of stereo float samples at 44100 Hz: three seconds of silence, then a 440 Hz
        // sine at amplitude 0.1. This gives the analysis a 3.0 second silent start and a low
        // loudness to find.
        using (var wav = new NAudio.Wave.WaveFileWriter(song, NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
            for (int i = 0; i < 6 * 44100; i++)
            {
                float s = i < 3 * 44100 ? 0 : 0.1f * (float)Math.Sin(2 * Math.PI * 440 * i / 44100);
                wav.WriteSample(s); wav.WriteSample(s);
            }
        RuleTests.Wav(Path.Combine(music, "Beta - Two.wav"), 1);
        string speakers;
        using (var w = WithLibrary(music, s => { s.SmartTransitions = s.EvenLoudness = true; }, JobTests.SavedPlaylist(song)))
        {
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            w.Menu("Library/Analyze the whole library in the background (or stop)");
            Assert.True(w.Heard("Analyzing 2 songs in the background."));
            // analysis.csv is polled until it has exactly two lines.
            Assert.True(w.WaitFor(() => File.Exists(Path.Combine(Window.Data, "analysis.csv")) && File.ReadAllLines(Path.Combine(Window.Data, "analysis.csv")).Length == 2, 20_000));
            w.Menu("Library/Say the analysis");
            Assert.True(w.Heard("2 songs analyzed."));
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Quiet - Start"));
            w.Menu("Library/Say the analysis");
            // The silent lead-in gives the 3.0 seconds, and the sine's level gives the -21 dB.
            Assert.True(w.Heard("Now playing: loudness -21 dB, silence at the start 3.0 seconds"), w.Said);
            w.Pump(300);
            // With SmartTransitions on, play starts at the cue-in 3 seconds in. So 300 ms later
            // the time left is 0:00 to 0:03, not about 0:06.
            Assert.Matches(@"^0:0[0-3]\b", w.Box<TextBox>("Time left").Text);
            w.Pump(1500);
        }
        float peak = Window.Peak(speakers);
        // 0.1 raised 6 dB (the most) towards -14 LUFS, at the speakers' 80 percent: 0.16.
        Assert.InRange(peak, 0.14f, 0.18f);
    }

    /// <summary>A zip of one song and a text file (left out when unzipping).</summary>
    static void Zip(string zip, string song)
    {
        // The zip is built from a temporary folder holding the song and notes.txt.
        string dir = Window.Temp();
        RuleTests.Wav(Path.Combine(dir, song + ".wav"), 1);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not music");
        // ZipFile is reached by reflection, and its static CreateFromDirectory(source folder, zip
        // path) is invoked with a null target.
        Assembly.Load("System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")
            .GetType("System.IO.Compression.ZipFile").GetMethod("CreateFromDirectory", [typeof(string), typeof(string)])!.Invoke(null, [dir, zip]);
    }

    [Fact]
    public void J16_unzips_music_zips_automatically_and_chosen_into_TalkCaster_Music()
    {
        var (music, _, _) = JobTests.TwoSongs();
        // The zip's name starts with "shop~~", and its song is expected in a "Jazz Hits" folder,
        // without that prefix, under TalkCaster Music.
        Zip(Path.Combine(music, "shop~~Jazz Hits.zip"), "Gamma - Three");
        using var w = WithLibrary(music, s => s.AutoUnzip = true);
        // Unzipping runs in the background, so on failure the message carries what was said and
        // the log file.
        if (!w.Heard("Unzipped 1 song from 1 zip file into TalkCaster Music. Adding them to the library.", 20_000))
            Assert.Fail("Said: " + w.Said + "\nLog: " + File.ReadAllText(Path.Combine(Window.Data, "log.txt")));
        string inside = Path.Combine(music, "TalkCaster Music");
        Assert.True(File.Exists(Path.Combine(inside, "Jazz Hits", "Gamma - Three.wav")));
        // Only the song is unzipped, and notes.txt must not appear.
        Assert.False(File.Exists(Path.Combine(inside, "Jazz Hits", "notes.txt")));
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "3 songs.", 20_000), w.Box<TextBox>("Library").Text);
        // This second zip is unzipped by choosing it in the dialog below.
        Zip(Path.Combine(music, "Blues.zip"), "Delta - Four");
        var failed = InDialog(f =>
        {
            var list = Window.All<ListBox>(f).First();
            // The first zip's row must say it is already unzipped. The Blues row is found by its
            // "Blues, in " start and made the only selection.
            Assert.Contains("Jazz Hits, already unzipped", list.Items.Cast<string>().Single(r => r.StartsWith("shop~~")));
            list.ClearSelected();
            list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(r => r.StartsWith("Blues, in "));
            Window.Press(f, "Unzip and add the songs to my playlist");
        });
        w.Menu("Library/Unzip music zip files (choose which)...");
        Assert.Null(failed());
        Assert.True(w.Heard("Unzipped 1 song into TalkCaster Music."), w.Said);
        Assert.True(w.Heard("1 song added to the playlist."), w.Said);
        // That button also adds the unzipped song to the playlist, which then holds only Delta -
        // Four.
        Assert.Equal(["Next: Delta - Four, 0:01"], w.Rows);
        Assert.True(File.Exists(Path.Combine(inside, "Blues", "Delta - Four.wav")));
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "4 songs.", 20_000), w.Box<TextBox>("Library").Text);
    }

    [Fact]
    public void J17_clears_the_library_and_asks_for_new_music_folders()
    {
        var (music, _, _) = JobTests.TwoSongs();
        // A second folder, left with only Alpha - One, becomes the new music folder, so the count
        // after clearing is 1.
        var (drive, _, _) = JobTests.TwoSongs();
        File.Delete(Path.Combine(drive, "Beta - Two.wav"));
        using var w = WithLibrary(music);
        // Waits for library.json so the test can then check that clearing deletes it.
        Assert.True(w.WaitFor(() => File.Exists(Path.Combine(Window.Data, "library.json"))));
        // Ctrl+Shift+Delete opens a confirmation box. Before Yes is pressed, a handler is queued
        // for the music folders dialog that follows. Inside that dialog the library must already
        // be empty, library.json gone and the folder list empty.
        var failed = InDialog(box =>
        {
            Window.OnDialog(folders =>
            {
                Assert.Equal("0 songs.", w.Box<TextBox>("Library").Text);
                Assert.False(File.Exists(Path.Combine(Window.Data, "library.json")));
                Assert.Empty(Window.All<ListBox>(folders).First().Items);
                OnFolderDialog(drive);
                Window.Press(folders, "Add a folder...");
                Window.Press(folders, "OK");
            });
            Window.Press(box, "Yes");
        });
        w.Key(Keys.Control | Keys.Shift | Keys.Delete);
        Assert.Null(failed());
        // The regex accepts three wordings of the cleared message, in any letter case.
        Assert.Matches("(?i)library (has been cleared|cleared|is now clear)", w.Said);
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "1 songs.", 20_000), w.Box<TextBox>("Library").Text);
        // The settings on disk must list only the new folder.
        Assert.Equal([drive], Settings.Load().MusicFolders);
    }
}

/// <summary>The library jobs that reach the MusicBrainz and chart stand-ins.</summary>
public class LibraryServerJobTests(Servers servers) : IClassFixture<Servers>
{
    [Fact]
    public void J18_auto_tags_the_playlist_and_new_songs_from_MusicBrainz()
    {
        // musicbrainz.json holds two recordings with releases. Blue River's gives album Harbour
        // Lights, year 1998, track 4 and tag folk, all checked after saving. Night Drive's gives
        // album City Lights and track 2.
        File.WriteAllText(Path.Combine(servers.Data, "musicbrainz.json"), """
            [{"title": "Blue River", "artist": "The Lanterns", "length": 1000, "date": "1998-03-02", "tags": {"folk": 5},
              "releases": [{"title": "Harbour Lights", "date": "1998-03-02", "status": "Official", "type": "Album", "track": 4}]},
             {"title": "Night Drive", "artist": "Nova", "length": 1000, "date": "2011",
              "releases": [{"title": "City Lights", "date": "2011", "status": "Official", "type": "Album", "track": 2}]}]
            """);
        string music = Window.Temp(), song = RuleTests.Wav(Path.Combine(music, "The Lanterns - Blue River.wav"), 1);
        using var w = new Window(s => s.MusicFolders = [music], JobTests.SavedPlaylist(song));
        Exception? failed = null;
        // Two nested dialogs. The first picks which songs to tag (row 1, then OK). The second
        // shows progress in its first text box, polled up to 30 seconds for "Done: 1 found" before
        // the tags are saved.
        Window.OnDialog(pick =>
        {
            Window.All<ListBox>(pick).First().SelectedIndex = 1;
            Window.OnDialog(f =>
            {
                try
                {
                    var status = Window.All<TextBox>(f).First();
                    Assert.True(w.WaitFor(() => status.Text.StartsWith("Done: 1 found"), 30_000), status.Text + servers.Output);
                    Window.Press(f, "Save the checked songs' tags");
                    Assert.Equal("Saved the tags of 1 songs.", status.Text);
                }
                catch (Exception ex) { failed = ex; }
                finally { f.Close(); }
            });
            Window.Press(pick, "OK");
        });
        w.Menu("Library/Auto-tag songs (look them up online)...");
        Assert.Null(failed);
        using (var tags = TagLib.File.Create(song))
            Assert.Equal(("The Lanterns", "Blue River", "Harbour Lights", 1998u, 4u, "Folk"), (tags.Tag.FirstPerformer, tags.Tag.Title, tags.Tag.Album, tags.Tag.Year, tags.Tag.Track, tags.Tag.FirstGenre));
        w.Menu("Library/Auto-tag new songs as they arrive");
        Assert.True(w.Heard("New songs with missing details are looked up online and tagged as they arrive."));
        // Waits for the scan so the file written next arrives as a new song.
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "1 songs."));
        // With auto-tagging of new songs on, this file gets album City Lights and track 2 without
        // any dialog.
        string fresh = RuleTests.Wav(Path.Combine(music, "Nova - Night Drive.wav"), 1);
        Assert.True(w.Heard("Auto-tagged 1 new song.", 20_000), w.Said);
        using (var tags = TagLib.File.Create(fresh))
            Assert.Equal(("City Lights", 2u), (tags.Tag.Album, tags.Tag.Track));
    }

    [Fact]
    public void J19_loads_a_chart_matches_the_library_and_queues_the_countdown()
    {
        Directory.CreateDirectory(Path.Combine(servers.Data, "charts"));
        // One tab-separated artist and title per line, in chart order. Number 1 carries a "feat."
        // credit yet counts as in the library, and number 2 does not.
        File.WriteAllLines(Path.Combine(servers.Data, "charts", "itunes-21.txt"), ["Nova feat. Kid\tNight Drive", "Nobody\tNo Song", "The Lanterns\tBlue River"]);
        string music = Window.Temp();
        // The WAVs are named by title alone, so the artist and title come from the tags written
        // here.
        foreach (var (artist, title) in new[] { ("Nova", "Night Drive"), ("The Lanterns", "Blue River") })
            using (var tags = TagLib.File.Create(RuleTests.Wav(Path.Combine(music, title + ".wav"), 1)))
            {
                tags.Tag.Performers = [artist];
                tags.Tag.Title = title;
                tags.Save();
            }
        // The test expects the chart dialog to load the chart named in LastChart when it opens.
        using var w = new Window(s => { s.MusicFolders = [music]; s.LastChart = "iTunes Rock"; });
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "2 songs.", 20_000));
        var failed = LibraryJobTests.InDialog(f =>
        {
            Assert.True(w.Heard("iTunes Rock: 3 songs, 2 of them in your library. Number 1 is Nova feat. Kid - Night Drive.", 20_000), w.Said + servers.Output);
            Assert.Equal("Number 2: Nobody - No Song, not in your library", Window.All<ListBox>(f).First().Items[1]);
            var find = Window.All<TextBox>(f).First();
            find.Text = "lanterns";
            // Enter is sent through the box's KeyDown, and the dialog says where the matched song
            // sits on the chart.
            LibraryJobTests.KeyDown(find, Keys.Enter);
            Assert.True(w.Heard("Blue River by The Lanterns is number 3 on iTunes Rock."));
            Window.Press(f, "Make the countdown");
        });
        // Ctrl+Shift+F opens the chart dialog that the steps above run in.
        w.Key(Keys.Control | Keys.Shift | Keys.F);
        Assert.Null(failed());
        // The countdown runs from the highest number down to 1, so Blue River (3) comes before
        // Night Drive (1), and missing number 2 is named as skipped.
        Assert.True(w.Heard("Countdown from iTunes Rock ready: 2 songs, from number 3 down to number 1. Not in your library, so skipped: number 2."), w.Said);
        // Rows containing "Countdown number" are left out and the "Next: " prefix is removed,
        // leaving the two songs in countdown order.
        Assert.Equal(["The Lanterns - Blue River, 0:01", "Nova - Night Drive, 0:01"], w.Rows.Where(r => !r.Contains("Countdown number")).Select(r => r.Replace("Next: ", "")));
        // The playlist find dialog must show the song's chart place at the end of its first result
        // for "lanterns".
        failed = LibraryJobTests.InDialog(f =>
        {
            var find = Window.All<TextBox>(f).First();
            find.Text = "lanterns";
            LibraryJobTests.KeyDown(find, Keys.Enter);
            Assert.EndsWith("Number 3 on iTunes Rock.", (string)Window.All<ListBox>(f).First().Items[0]);
        });
        w.Menu("Play/Find a song's place in the playlist...");
        Assert.Null(failed());
    }
}
