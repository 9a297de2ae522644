/*
 * End-to-end tests that drive the main window through keys and menus. Each dialog is answered by a
 * handler queued with Window.OnDialog just before the key, menu or button that opens it, and
 * nested dialogs queue their own handlers the same way. Results are checked against the spoken
 * messages, the queue rows and the saved settings. For audio, the device WAVs are read after the
 * window closes. Tenths then measures each pitch per tenth of a second, so every tone can be
 * traced to the file that made it.
 */
using System.Reflection;
using Xunit;

namespace TalkCaster.Tests;

public class AutomationJobTests
{
    /// <summary>Mono's folder dialog: sets the chosen folder and presses OK.</summary>
    static void OnFolderDialog(string path) => Window.OnDialog(f =>
    {
        // The FolderBrowserDialog is reached through the private parentDialog field of the
        // dialog's first TreeView, so this depends on that field's name.
        var tree = Window.All<TreeView>(f).First();
        ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tree)).SelectedPath = path;
        Window.Press(f, "OK");
    });

    /// <summary>Presses a button of a dialog after setting up what fills the dialog it opens.</summary>
    static void Then(Form f, string button, Action<Form> next)
    {
        // The handler goes in first so it is waiting when the press opens the next dialog.
        Window.OnDialog(next);
        Window.Press(f, button);
    }

    /// <summary>
    /// Invokes the protected OnKeyDown through reflection, raising KeyDown on the control as if the
    /// key were typed.
    /// </summary>
    static void Key(Control c, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, [new KeyEventArgs(key)]);

    /// <summary>
    /// Builds automation sources of four kinds, saves them as the set Rock, clears them and
    /// restores them. Using the set is then tested again from the menus.
    /// </summary>
    [Fact]
    public void J21_builds_the_sources_saves_a_set_clears_and_uses_it()
    {
        var (music, a, b) = JobTests.TwoSongs();
        string other = Window.Temp(), c = RuleTests.Wav(Path.Combine(other, "Gamma - Three.wav"), 1), m3u = Path.Combine(other, "list.m3u8");
        File.WriteAllLines(m3u, [c]);
        using var w = new Window(s => s.MusicFolders = [music]);
        // Waits up to 20 s for the library to list the two songs.
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text == "2 songs.", 20_000), w.Said);
        // Inside the sources dialog, each Add button's own dialog is answered by the handler
        // queued just before it.
        Window.OnDialog(f =>
        {
            OnFolderDialog(music);
            Window.Press(f, "Add a folder...");
            Window.OnFileDialog(m3u);
            Window.Press(f, "Add a playlist file...");
            // Searches the picker for Beta, adds the match, confirms with OK and closes the
            // picker.
            Then(f, "Add from the library...", pick =>
            {
                var search = Window.All<TextBox>(pick).First();
                search.Text = "Beta";
                Key(search, Keys.Enter);
                Then(pick, "Add...", ask => Window.Press(ask, "OK"));
                Window.Press(pick, "Close");
            });
            Window.Press(f, "Add the whole library");
            Then(f, "Save as a set...", name => { Window.All<TextBox>(name).First().Text = "Rock"; Window.Press(name, "OK"); });
            Then(f, "Clear all", box => Window.Press(box, "Yes"));
            Then(f, "Use a saved set...", set => Window.Press(set, "OK"));
            Window.Press(f, "OK");
        });
        w.Menu("Automation/Automation sources...");
        // 3 songs: the folder's two plus Gamma from the playlist file. The Beta song and the whole
        // library add no new ones.
        Assert.True(w.Heard("Now using Rock. 3 songs in these sources."), w.Said);
        // The clear command asks first; the message shows that hour plans go off with it.
        Window.OnDialog(box => Window.Press(box, "Yes"));
        w.Menu("Automation/Clear the automation sources");
        Assert.True(w.Heard("Automation sources cleared. Hour plans are off."));
        Window.OnDialog(set => Window.Press(set, "OK"));
        w.Menu("Automation/Use a saved set of sources...");
        Assert.True(w.Heard("Automation now plays from Rock: 3 songs."), w.Said);
        // The saved settings keep the four sources in the order they were added.
        Assert.Equal(["Folder " + music, "Playlist file list.m3u8 (" + other + ")", "Song Beta - Two", "The whole library"],
            Settings.Load()!.AutomationSources.Sources.Select(x => x.ToString()));
    }

    /// <summary>Fills "What this step plays" with a file.</summary>
    static void PlaysFile(Form ask, string path)
    {
        // Selects the third entry of the dialog's first list and queues the file for the file
        // dialog before pressing OK.
        Window.All<ListBox>(ask).First().SelectedIndex = 2;
        Window.OnFileDialog(path);
        Window.Press(ask, "OK");
    }

    [Fact]
    public void J22_an_hour_plan_with_a_step_and_a_timed_item_drives_automation()
    {
        // The ID lasts 8 s, which gives the plan's timed promo time to appear as the next row
        // while the ID plays.
        string music = Window.Temp(), id = RuleTests.Wav(Path.Combine(music, "Station - ID.wav"), 8), promo = RuleTests.Wav(Path.Combine(music, "Promo - Spot.wav"), 1);
        using var w = new Window(s =>
        {
            s.Automation = true;
            s.WhenListEnds = ListEndAction.RandomFromLibrary;
        });
        Window.OnDialog(f =>
        {
            // Checks the dialog's first check box and adds the plan Talk with one step playing the
            // ID and an item at a set minute playing the promo. Its OK is followed by a Yes
            // question and then a time dialog.
            Window.All<CheckBox>(f).First().Checked = true;
            Then(f, "Add a plan...", plan =>
            {
                Window.All<TextBox>(plan).First().Text = "Talk";
                Then(plan, "Add a step...", ask => PlaysFile(ask, id));
                Then(plan, "Add at a set minute...", minute =>
                {
                    Window.OnDialog(ask => PlaysFile(ask, promo));
                    Window.Press(minute, "OK");
                });
                Then(plan, "OK", box => Then(box, "Yes", when => Window.Press(when, "OK")));
            });
            Window.Press(f, "Close");
        });
        w.Menu("Automation/Hour plans...");
        w.Key(Keys.Control | Keys.Shift | Keys.W);
        Assert.True(w.Heard("Hour plan on now: Talk."), w.Said);
        w.Key(Keys.F5);
        Assert.True(w.Heard("Now playing Station - ID"), w.Said);
        // Row 1 is the row after the one playing; the promo may take up to 20 s to be placed.
        Assert.True(w.WaitFor(() => w.Rows.Length > 1 && w.Rows[1].Contains("Promo - Spot"), 20_000), string.Join("|", w.Rows));
    }

    static T Named<T>(Form f, string name) where T : Control => Window.All<T>(f).First(c => c.AccessibleName?.StartsWith(name) == true);

    /// <summary>Fills the event dialog: play the file at the time, every day.</summary>
    static void PlayAt(Form ev, string file, TimeSpan time)
    {
        // Controls are found by accessible-name prefix. The time is typed from the 24-hour span as
        // h:mm, e.g. 13:05, with PM chosen from hour 12 on.
        Named<ComboBox>(ev, "What happens").SelectedIndex = 0;
        Named<TextBox>(ev, "File or folder").Text = file;
        Named<TextBox>(ev, "Time").Text = time.ToString(@"h\:mm");
        Named<ComboBox>(ev, "AM or PM").SelectedIndex = time.Hours >= 12 ? 1 : 0;
        Window.Press(ev, "OK");
    }

    [Fact]
    public void J23_an_event_runs_now_and_at_its_time_and_the_next_one_is_said()
    {
        var (_, a, b) = JobTests.TwoSongs(20);
        var now = DateTime.Now;
        // due is the current minute and later an hour on, wrapped past midnight: 23:30 gives 1470
        // minutes, 1470 % 1440 = 30, so 0:30.
        TimeSpan due = new(now.Hour, now.Minute, 0), later = due.Add(TimeSpan.FromHours(1));
        later = TimeSpan.FromMinutes(later.TotalMinutes % 1440);
        using var w = new Window();
        Window.OnDialog(f =>
        {
            Then(f, "Add...", ev => PlayAt(ev, a, due));
            Then(f, "Add...", ev => PlayAt(ev, b, later));
            // Run it now played b's event, as the next assertions show, while a's stays due this
            // minute.
            Window.Press(f, "Run it now");
            Window.Press(f, "Close");
        });
        w.Key(Keys.Control | Keys.E);
        Assert.True(w.Heard("Schedule: play Beta - Two.wav, 1 song."), w.Said);
        Assert.True(w.Heard("Now playing Beta - Two"));
        w.Key(Keys.Control | Keys.Shift | Keys.E);
        var when = now.Date + later;
        // The next event falls today if later is still ahead, otherwise tomorrow. At 23:30 the
        // 0:30 slot today has passed, so tomorrow's weekday is said.
        Assert.True(w.Heard($"Next: {(when > now ? when : when.AddDays(1)):dddd} at {ScheduledEvent.TimeText(later)}, play Beta - Two.wav. The schedule is off."), w.Said);
        w.Menu("Automation/Run the schedule");
        // Running the schedule fires the event due this minute; its song becomes next while Beta
        // keeps playing.
        Assert.True(w.Heard("Schedule: play Alpha - One.wav, 1 song."), w.Said);
        Assert.Equal(["Playing: Beta - Two, 0:20", "Next: Alpha - One, 0:20"], w.Rows);
    }

    [Fact]
    public void J24_live_mode_turns_automation_and_the_schedule_off_then_back()
    {
        var (_, a, _) = JobTests.TwoSongs(5);
        var now = DateTime.Now;
        // Automation and the schedule both start on, so live mode must turn both off and later
        // restore both.
        using var w = new Window(s => s.Automation = s.RunSchedule = true);
        CheckBox Box(string text) => Window.All<CheckBox>(w.Form).First(c => c.Text == text);
        w.Key(Keys.Control | Keys.Shift | Keys.M);
        Assert.True(w.Heard("Live mode on. Automation and the schedule are off."), w.Said);
        Assert.False(Box("A&utomation").Checked || Box("Run the &schedule").Checked);
        Window.OnDialog(f => Then(f, "Add...", ev => { PlayAt(ev, a, new(now.Hour, now.Minute, 0)); Window.Press(f, "Close"); }));
        w.Key(Keys.Control | Keys.E);
        // A second of running with an event due this minute gives no schedule message while live.
        w.Pump(1000);
        Assert.DoesNotContain("Schedule:", w.Said);
        w.Key(Keys.Control | Keys.Shift | Keys.M);
        Assert.True(w.Heard("Live mode off. Automation on, schedule on."), w.Said);
        Assert.True(Box("A&utomation").Checked && Box("Run the &schedule").Checked);
        // Once live mode is off, the event still due this minute runs.
        Assert.True(w.Heard("Schedule: play Alpha - One.wav, 1 song."), w.Said);
    }

    /// <summary>A sine WAV at the given pitch and level.</summary>
    static string Tone(string path, double seconds, int hz, float level = 0.5f)
    {
        using var w = new NAudio.Wave.WaveFileWriter(path, NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        for (int i = 0; i < (int)(seconds * 44100); i++)
        {
            float s = level * (float)Math.Sin(2 * Math.PI * hz * i / 44100);
            w.WriteSample(s); w.WriteSample(s);
        }
        return path;
    }

    /// <summary>The left channel of a device's WAV, in tenths of a second: the level of each pitch in each tenth.</summary>
    static List<Func<int, double>> Tenths(string wav)
    {
        using var reader = new NAudio.Wave.AudioFileReader(wav);
        // AudioFileReader's Length counts bytes of float output, so dividing by 4 gives the number
        // of samples.
        float[] all = new float[reader.Length / 4];
        int n = reader.Read(all, 0, all.Length);
        var tenths = new List<Func<int, double>>();
        // Each tenth is 8820 floats, 4410 stereo frames at 44100 Hz; a shorter last piece is
        // dropped.
        for (int start = 0; start + 8820 <= n; start += 8820)
        {
            // A for loop's variable is shared by all iterations, so each closure needs its own
            // copy of the start.
            int at = start;
            tenths.Add(hz =>
            {
                // One DFT bin over the left channel, the even indices: 2·|sum|/4410 is the
                // amplitude of a sine at hz. 440, 1000 and 2000 Hz fit 44, 100 and 200 whole
                // cycles into 0.1 s, so a 0.5 tone reads about 0.5.
                double re = 0, im = 0;
                for (int i = 0; i < 4410; i++)
                {
                    re += all[at + 2 * i] * Math.Cos(2 * Math.PI * hz * i / 44100);
                    im += all[at + 2 * i] * Math.Sin(2 * Math.PI * hz * i / 44100);
                }
                return 2 * Math.Sqrt(re * re + im * im) / 4410;
            });
        }
        return tenths;
    }

    [Fact]
    public void J25_jingle_keys_play_over_the_music_ducking_it_when_set()
    {
        string music = Window.Temp(), song = Tone(Path.Combine(music, "Alpha - One.wav"), 12, 440),
            duck = Tone(Path.Combine(music, "Duck.wav"), 1.5, 1000), over = Tone(Path.Combine(music, "Over.wav"), 3, 2000);
        string speakers;
        using (var w = new Window(files: JobTests.SavedPlaylist(song)))
        {
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            // The first jingle slot gets Duck.wav, and list entry 10, announced as
            // Control+Shift+1, gets Over.wav. Its music-down setting is toggled, and the checks
            // below show Over leaves the music at full level.
            Window.OnDialog(f =>
            {
                Window.OnFileDialog(duck);
                Window.Press(f, "Choose a file...");
                Window.All<ListBox>(f).First().SelectedIndex = 10;
                Window.OnFileDialog(over);
                Window.Press(f, "Choose a file...");
                Window.Press(f, "Turn the music down while it plays, on or off");
                Window.Press(f, "Close");
            });
            w.Key(Keys.Control | Keys.Shift | Keys.J);
            Assert.True(w.Heard("Control+Shift+1: Over, over the music, Over.wav"), w.Said);
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One"));
            // Ctrl+1 plays Duck after a second of music, and 3.5 s covers its 1.5 s. Ctrl+Shift+1
            // then plays Over for about a second before all jingles stop.
            w.Pump(1000);
            w.Key(Keys.Control | Keys.D1);
            w.Pump(3500);
            w.Key(Keys.Control | Keys.Shift | Keys.D1);
            w.Pump(1000);
            w.Menu("Jingles/Stop all jingles");
            Assert.True(w.Heard("Jingles stopped."));
            w.Pump(1000);
        }
        // Read only after the using block has closed the window.
        var tenths = Tenths(speakers);
        var ducked = tenths.Where(t => t(1000) > 0.35).ToList();
        var overs = tenths.Where(t => t(2000) > 0.35).ToList();
        double full = tenths.Max(t => t(440));
        // Duck lasts 1.5 s, up to 15 tenths, so more than 10. Over is cut to about a second, so
        // fewer than 20 of its 30 tenths. Skipping three ducked tenths allows for the level
        // moving. After that the music sits near 0.3 of full under Duck and stays full under Over.
        Assert.True(full > 0.3 && ducked.Count > 10 && overs.Count is > 5 and < 20, $"{full} {ducked.Count} {overs.Count}");
        Assert.All(ducked.Skip(3), t => Assert.InRange(t(440) / full, 0.25, 0.35));
        Assert.All(overs, t => Assert.InRange(t(440) / full, 0.95, 1.05));
    }

    [Fact]
    public void J26_f_keys_insert_carts_from_their_folders_with_labels()
    {
        var (_, a, b) = JobTests.TwoSongs();
        // bin holds a shell script named xdg-open that appends its arguments to opened. Put first
        // on PATH below, it runs when the cart folders are opened.
        string carts = Window.Temp(), bin = Window.Temp(), opened = Path.Combine(bin, "opened");
        string[] folders = ["IDs", "Ads", "Beds"];
        folders = folders.Select(f => Directory.CreateDirectory(Path.Combine(carts, f)).FullName).ToArray();
        foreach (var (folder, name) in folders.Zip(["ID One", "Ad One", "Bed One"], (f, n) => (f, n)))
            RuleTests.Wav(Path.Combine(folder, name + ".wav"), 1);
        RuleTests.Wav(Path.Combine(folders[1], "Ad Two.wav"), 1);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$*\" >> '{opened}'\n");
        System.Diagnostics.Process.Start("chmod", $"+x {bin}/xdg-open").WaitForExit();
        using var w = new Window(files: JobTests.SavedPlaylist(a, b));
        Window.OnDialog(f =>
        {
            // The dialog's text boxes are filled in order; Zip stops at the shorter list.
            foreach (var (box, folder) in Window.All<TextBox>(f).Zip(folders, (x, y) => (x, y))) box.Text = folder;
            Window.Press(f, "OK");
        });
        w.Menu("Jingles/Cart key folders...");
        Assert.True(w.Heard("Cart key folders saved."));
        // F1 inserts ID One, and the queued choice answers Shift+F2 by picking entry 1, Ad Two. F3
        // inserts Bed One. Each goes after the one inserted before it, labelled by its folder,
        // ahead of Beta.
        w.Key(Keys.F1);
        Window.OnDialog(f => { Window.All<ListBox>(f).First().SelectedIndex = 1; Window.Press(f, "OK"); });
        w.Key(Keys.Shift | Keys.F2);
        w.Key(Keys.F3);
        Assert.True(w.Heard("Talk bed Bed One inserted after Ad Two."), w.Said);
        Assert.Equal(["Next: Alpha - One", "Station ID: ID One, 0:01", "Commercial: Ad Two, 0:01", "Talk bed: Bed One, 0:01", "Beta - Two"], w.Rows);
        // PATH is restored in finally so later tests get the original.
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            w.Menu("Jingles/Open the cart folders");
            Assert.True(w.WaitFor(() => File.Exists(opened), 20_000));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The opener was given the parent folder of the three cart folders.
        Assert.Equal(carts, File.ReadAllText(opened).Trim());
    }

    [Fact]
    public void J27_countdown_numbers_recorded_imported_previewed_and_played_on_air()
    {
        // mine is the recording of number 99. The imported numbers are 2000 Hz tones and the
        // microphone file gives 1000 Hz, so each output can be traced to its source.
        string import = Window.Temp(), mine = Path.Combine(Countdown.Folder, "Number 99.wav");
        Tone(Path.Combine(import, "98.wav"), 1, 2000);
        Tone(Path.Combine(import, "Number 97.wav"), 1, 2000);
        string speakers, headphones;
        string[]? rows = null;
        try
        {
            using (var w = new Window(s => s.CueDevice = "Headphones"))
            {
                (speakers, headphones) = (Path.Combine(w.Sound, "Speakers.wav"), Path.Combine(w.Sound, "Headphones.wav"));
                Tone(Path.Combine(w.Sound, "Microphone.wav"), 1, 1000);
                Window.OnDialog(f =>
                {
                    Window.All<NumericUpDown>(f).First().Value = 99;
                    OnFolderDialog(import);
                    Window.Press(f, "Import a folder of number files...");
                    Window.Press(f, "Record this number");
                    w.Pump(1500);
                    Window.Press(f, "Stop recording");
                    Window.Press(f, "Play in the headphones");
                    w.Pump(1200);
                    Window.All<ListBox>(f).First().SelectedIndex = 0;
                    Window.Press(f, "Play on the air now");
                    w.Pump(1500);
                    rows = Window.All<ListBox>(f).First().Items.Cast<string>().Take(3).ToArray();
                    // With text in place of the microphone file, the next recording fails, and its
                    // message box is answered with OK.
                    File.WriteAllText(Path.Combine(w.Sound, "Microphone.wav"), "no sound");
                    Window.OnDialog(box => Window.Press(box, "OK"));
                    Window.Press(f, "Record this number");
                    Window.Press(f, "Close");
                });
                w.Menu("Jingles/Countdown numbers...");
                Assert.True(w.Heard("Number 99 on the air."), w.Said);
                Assert.Contains("Imported 2 numbers.", w.Said);
                Assert.Contains("Number 99 saved. Next: number 98.", w.Said);
                Assert.Equal(["Number 99: recorded", "Number 98: recorded", "Number 97: recorded"], rows);
            }
            Assert.Contains(Tenths(mine), t => t(1000) > 0.3);
        }
        finally
        {
            // Removes numbers 97 to 99 from the countdown folder even when the test fails, so they
            // don't carry over to the next run.
            foreach (int n in new[] { 97, 98, 99 })
                if (Countdown.Files().TryGetValue(n, out var file)) File.Delete(file);
        }
        // The headphone preview carried an imported 2000 Hz number, and the air carried the 1000
        // Hz recording.
        Assert.Contains(Tenths(headphones), t => t(2000) > 0.3);
        Assert.Contains(Tenths(speakers), t => t(1000) > 0.3);
    }
}
