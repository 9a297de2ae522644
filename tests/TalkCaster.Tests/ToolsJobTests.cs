/*
 * Runs the Tools menu's jobs through the main window. Each dialog is answered by a handler
 * registered with Window.OnDialog before w.Menu opens it, and controls are found by accessible
 * name (Named) or by the start of a checkbox's text (Ticked). Results are read from what the
 * program says, from Settings.Load, from the files it writes, and from per-device WAV files in the
 * window's Sound folder, which Window.Peak measures. J42 starts the real program as a second
 * process and finds it in /proc. J44 talks to the window's remote control web server over HTTP
 * while Web keeps pumping the window.
 */
using System.Net.Http;
using Xunit;

namespace TalkCaster.Tests;

/// <summary>The Tools menu's jobs (38 to 44), run through the main window.</summary>
public class ToolsJobTests
{
    /// <summary>
    /// Finds the first control of type T whose accessible name is exactly the given text.
    /// </summary>
    static T Named<T>(Form f, string name) where T : Control => Window.All<T>(f).First(c => c.AccessibleName == name);

    /// <summary>
    /// Ampersands are stripped first, because a mnemonic mark such as "&amp;Shuffle" would
    /// otherwise break the prefix match.
    /// </summary>
    static CheckBox Ticked(Form f, string start) => Window.All<CheckBox>(f).First(c => c.Text.Replace("&", "").StartsWith(start));

    [Fact]
    public void J38_options_move_the_sound_to_the_chosen_devices_and_save_the_rest()
    {
        var (_, a, b) = JobTests.TwoSongs(3);
        string shows = Path.Combine(Window.Temp(), "Shows");
        string sound;
        using (var w = new Window(files: JobTests.SavedPlaylist(a, b)))
        {
            sound = w.Sound;
            Window.OnDialog(f =>
            {
                // Device names match the WAV files checked later: the main output goes to
                // Headphones and the extra output to Cable.
                Named<ComboBox>(f, "Main (on the air) sound device").SelectedItem = "Headphones";
                Named<ComboBox>(f, "Also send the on-air sound to (for TeamTalk, with a virtual audio cable)").SelectedItem = "Cable";
                // Index 1 is saved as TalkStyle.Adult, as the final assertion shows.
                Named<ComboBox>(f, "How TalkCaster talks back (for example when you clear the library)").SelectedIndex = 1;
                Named<TextBox>(f, "Recordings folder (each show gets its own folder inside it)").Text = shows;
                Window.Press(f, "OK");
            });
            w.Menu("Tools/Options...");
            // Pressing OK creates the recordings folder, so its presence shows the options were
            // applied.
            Assert.True(w.WaitFor(() => Directory.Exists(shows), 20_000));
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One", 20_000));
            // Pumping for 1.5 s lets the playing song reach both device files.
            w.Pump(1500);
        }
        // The WAV files are read after the window is disposed; both chosen devices must carry
        // sound above 0.3.
        Assert.True(Window.Peak(Path.Combine(sound, "Headphones.wav")) > 0.3f);
        Assert.True(Window.Peak(Path.Combine(sound, "Cable.wav")) > 0.3f);
        // The old Speakers device must get no file at all or only near-silence.
        Assert.True(!File.Exists(Path.Combine(sound, "Speakers.wav")) || Window.Peak(Path.Combine(sound, "Speakers.wav"), 0.5) < 0.01f);
        var saved = Settings.Load();
        Assert.Equal((TalkStyle.Adult, shows, "Cable"), (saved.TalkStyle, saved.RecordingFolder, saved.ExtraOutputDevice));
    }

    [Fact]
    public void J39_features_switched_off_hide_their_menu_items()
    {
        using var w = new Window();
        Window.OnDialog(f =>
        {
            var list = Window.All<CheckedListBox>(f).Single();
            // Every item is ticked and then two are unticked by their index in Features.All, which
            // relies on the list being in the order of Features.All.
            for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
            list.SetItemChecked(Array.FindIndex(Features.All, x => x.Id == Features.MicFx), false);
            list.SetItemChecked(Array.FindIndex(Features.All, x => x.Id == Features.Licensing), false);
            Window.Press(f, "OK");
        });
        w.Menu("Tools/Features...");
        // With two of the four features unticked, the message reports 2 of 4.
        Assert.True(w.Heard("Features saved. 2 of 4 optional features are on.", 20_000));
        var tools = w.Form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "&Tools").DropDownItems.OfType<ToolStripItem>();
        var broadcast = w.Form.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == "Broadcast").DropDownItems.OfType<ToolStripItem>();
        Assert.False(tools.First(i => i.Text.StartsWith("&Microphone processing")).Available);
        Assert.False(tools.First(i => i.Text.StartsWith("&Licensing")).Available);
        // Dead air stays available, so only the menu items of the switched-off features are
        // hidden.
        Assert.True(broadcast.First(i => i.Text.StartsWith("Dead &air")).Available);
        Assert.False(Settings.Load().Features[Features.Licensing]);
    }

    [Fact]
    public void J40_a_microphone_preset_processes_the_microphone_on_the_air()
    {
        string sound;
        // The microphone is monitored on the main device, so its sound ends up in Speakers.wav.
        using (var w = new Window(s => { s.MicDevice = "Microphone"; s.MicMonitor = MicMonitor.MainDevice; }))
        {
            sound = w.Sound;
            // The microphone's input is a WAV at 0.05 amplitude.
            RuleTests.Wav(Path.Combine(sound, "Microphone.wav"), 2, 0.05f);
            Window.OnDialog(f =>
            {
                Ticked(f, "Process my microphone").Checked = true;
                Named<ComboBox>(f, "Preset (choosing one fills in the settings below)").SelectedItem = "FM dry radio voice";
                Window.Press(f, "OK");
            });
            w.Menu("Tools/Microphone processing...");
            Assert.True(w.Heard("Microphone processing on, FM dry radio voice.", 20_000));
            w.Key(Keys.F4);
            w.Pump(2500);
        }
        // The peak on air must exceed 0.08, above the 0.05 input, so the preset's processing has
        // raised the level.
        Assert.True(Window.Peak(Path.Combine(sound, "Speakers.wav"), 0.5) > 0.08f);
        var fx = Settings.Load().MicFx;
        Assert.Equal(("FM dry radio voice", 90d, 45d, 60d, true, 20d), (fx.Preset, fx.HighPassHz, fx.GateRangeDb, fx.GateReleaseMs, fx.Leveler, fx.LevelerMaxDb));
    }

    /// <summary>Fills the report dialog, then saves the report to the given file.</summary>
    static void Report(Window w, string menu, string saveAs, Action<Form> fill, string button)
    {
        // The file-dialog answer is registered inside the report dialog's handler, so it answers
        // the save dialog that the button opens.
        Window.OnDialog(f =>
        {
            fill(f);
            Window.OnFileDialog(saveAs);
            Window.Press(f, button);
        });
        w.Menu(menu);
        // The report is only known to be written once the file exists.
        Assert.True(w.WaitFor(() => File.Exists(saveAs), 20_000));
    }

    [Fact]
    public void J41_licensing_reports_count_the_plays_and_the_listeners_at_them()
    {
        var (music, a, b) = JobTests.TwoSongs(1);
        var now = DateTimeOffset.Now;
        using var w = new Window(s => s.Encoders = [new BroadcastSettings { StationName = "Test FM" }], data =>
        {
            JobTests.SavedPlaylist(a, b)(data);
            // A listener log for the current month records 7 listeners for the encoder named Test
            // FM at the current time, so the plays below fall next to that sample.
            File.WriteAllLines(Path.Combine(data, $"listeners-{now:yyyy-MM}.csv"), ["Timestamp,Encoder,Listeners", $"{now:O},\"Test FM\",7"]);
        });
        w.Key(Keys.F5);
        // The first song plays to its end before F5 starts the second, which gives two plays.
        Assert.True(w.Heard("Song ended.", 20_000));
        w.Key(Keys.F5);
        Assert.True(w.Heard("Now playing Beta - Two", 20_000));
        void Today(Form f)
        {
            Named<DateTimePicker>(f, "From date").Value = DateTime.Today;
            Named<DateTimePicker>(f, "To date").Value = DateTime.Today;
        }
        string sx = Path.Combine(music, "sx.txt"), pro = Path.Combine(music, "pro.csv");
        Report(w, "Tools/Licensing reports (SoundExchange, ASCAP, BMI)...", sx, Today, "Make the report");
        Assert.True(w.Heard("Report saved: 2 songs, 2 plays."));
        // Row 1 follows the header: tab-separated fields for the station, the artist's initial
        // letter and name, the title and four further fields, the last holding the 7 listeners.
        Assert.Equal("Test FM\tA\tAlpha\tOne\t\t\t\t7", File.ReadAllLines(sx)[1]);
        Report(w, "Tools/Licensing reports (SoundExchange, ASCAP, BMI)...", pro, f => { Today(f); Named<ComboBox>(f, "Report").SelectedIndex = 1; }, "Make the report");
        // Csv.Split honours the quoting; row 2 is Beta's song, with the title, artist, 1 play and
        // 7 listeners in columns 0, 1, 6 and 7.
        var row = Csv.Split(File.ReadAllLines(pro)[2]);
        Assert.Equal(["Two", "Beta", "1", "7"], new[] { row[0], row[1], row[6], row[7] });
    }

    [Fact]
    public void J43_exports_the_months_top_songs_and_listener_history()
    {
        var now = DateTime.Now;
        string[] listeners = ["Timestamp,Encoder,Listeners", $"{now:O},\"Test FM\",3"];
        using var w = new Window(files: data =>
        {
            // Beta is logged twice and Alpha once, so the top-songs report must list Beta first
            // with 2 plays.
            File.WriteAllLines(Path.Combine(data, $"played-{now:yyyy-MM}.csv"), ["Date,Time,Artist,Title,Album,Length,File",
                "2026-01-01,10:00:00,\"Beta\",\"Two\",\"\",\"0:01\",\"b.wav\"", "2026-01-01,10:01:00,\"Alpha\",\"One\",\"\",\"0:01\",\"a.wav\"",
                "2026-01-01,10:02:00,\"Beta\",\"Two\",\"\",\"0:01\",\"b.wav\""]);
            File.WriteAllLines(Path.Combine(data, $"listeners-{now:yyyy-MM}.csv"), listeners);
        });
        string folder = Window.Temp(), top = Path.Combine(folder, "top.csv"), heard = Path.Combine(folder, "listeners.csv");
        Report(w, "Tools/Export station reports...", top, f => Named<ComboBox>(f, "Report").SelectedIndex = 1, "Export");
        Assert.True(w.Heard("Report saved."));
        Assert.Equal(["Artist,Title,Plays", "\"Beta\",\"Two\",2", "\"Alpha\",\"One\",1"], File.ReadAllLines(top));
        Report(w, "Tools/Export station reports...", heard, f => Named<ComboBox>(f, "Report").SelectedIndex = 2, "Export");
        // The listener history is exported line for line as it was logged.
        Assert.Equal(listeners, File.ReadAllLines(heard));
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped again, so the port is
        // only known to have been free at that moment.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Whether a remote control page answers on the port within 60 seconds (another process serves it).</summary>
    static bool RemoteAnswers(int port)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // Retries every 300 ms for up to 60 seconds, with 5 seconds per request; failures are
        // ignored because the process may not be listening yet.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; Thread.Sleep(300))
            try { if (http.GetStringAsync($"http://127.0.0.1:{port}/").Result.Contains("TalkCaster remote control")) return true; }
            catch (Exception) { }
        return false;
    }

    /// <summary>The real TalkCaster.exe under Mono, in its own process, with the test's environment.</summary>
    static System.Diagnostics.Process TalkCaster(params string[] args)
    {
        // Every argument, the program's path included, is wrapped in quotes so that paths with
        // spaces stay one argument.
        var start = new System.Diagnostics.ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(AppContext.BaseDirectory, "TalkCaster.exe") }.Concat(args).Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        return System.Diagnostics.Process.Start(start)!;
    }

    /// <summary>A process whose command line holds the text: its id and arguments.</summary>
    static (int Pid, string[] Args)? Running(string text)
    {
        foreach (string d in Directory.GetDirectories("/proc"))
            try
            {
                // A process's cmdline file holds its arguments separated by NUL characters; an
                // argument must equal the text exactly to match.
                string[] args = File.ReadAllText(Path.Combine(d, "cmdline")).Split('\0');
                if (args.Contains(text)) return (int.Parse(Path.GetFileName(d)), args);
            }
            catch (Exception) { }
        return null;
    }

    [Fact]
    public void J42_profiles_open_their_own_data_and_a_restored_backup_is_applied_at_the_next_start()
    {
        int port = FreePort(), nightPort = FreePort();
        string backup = Path.Combine(Window.Temp(), "backup.json"), night = Path.Combine(Window.Data, "Stations", "Night");
        // The main data turns on remote control at port, and the Night profile's settings turn it
        // on at nightPort, so the port that answers shows whose settings a process loaded.
        using var w = new Window(s => { s.RemoteEnabled = true; s.RemotePort = port; }, data =>
        {
            Directory.CreateDirectory(Path.Combine(data, "Stations", "Night"));
            File.WriteAllText(Path.Combine(data, "Stations", "Night", "settings.json"), $"{{ \"RemoteEnabled\": true, \"RemotePort\": {nightPort} }}");
        });
        Window.OnFileDialog(backup);
        w.Menu("Tools/Back up station settings...");
        // The backup is taken while remote control is on, so restoring it later must turn remote
        // control back on.
        Assert.True(w.Heard("Settings backup saved.", 20_000));

        // The profile starts this program again (under the test, the test host) with --station-data.
        Window.OnDialog(f => { Window.All<ComboBox>(f).Single().SelectedItem = "Night"; Window.Press(f, "Open"); });
        w.Menu("Tools/Open a station profile...");
        (int Pid, string[] Args)? started = null;
        // The process started for the profile is found by the profile's folder on its command line
        // and killed; only its arguments are needed.
        Assert.True(w.WaitFor(() => (started = Running(night)) != null, 20_000));
        try { System.Diagnostics.Process.GetProcessById(started!.Value.Pid).Kill(); } catch (Exception) { }
        string[] args = started.Value.Args;
        Assert.Equal(night, args[Array.IndexOf(args, "--station-data") + 1]);
        // The real program started with the profile's folder answers on nightPort, so it loaded
        // the profile's own settings.
        using (var second = TalkCaster("--station-data", night))
            try { Assert.True(RemoteAnswers(nightPort)); }
            finally { second.Kill(); }

        Window.OnDialog(f => { Ticked(f, "Turn on remote control").Checked = false; Window.Press(f, "OK"); });
        w.Menu("Tools/Remote control and requests...");
        // Remote control is now off in the saved settings, the opposite of the backup.
        Assert.True(w.Heard("Remote control off.", 20_000));
        Window.OnDialog(f =>
        {
            Window.All<ComboBox>(f).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = backup;
            // The confirmation box that the Open button raises is answered Yes.
            Window.OnDialog(box => Window.Press(box, "Yes"));
            Window.All<Button>(f).First(b => b.Text.Replace("&", "") == "Open").PerformClick();
        });
        w.Menu("Tools/Restore station settings...");
        // Restoring closes the window, yet the saved settings still say off: the backup has not
        // been applied yet.
        Assert.True(w.WaitFor(() => !w.Form.Visible, 20_000));
        Assert.False(Settings.Load().RemoteEnabled);
        // At the next start the restore is applied; the program answers on the backed-up port, the
        // settings.json.restore file is gone and the settings now say on.
        using (var next = TalkCaster())
            try { Assert.True(RemoteAnswers(port)); }
            finally { next.Kill(); }
        Assert.False(File.Exists(Path.Combine(Window.Data, "settings.json.restore")));
        Assert.True(Settings.Load().RemoteEnabled);
    }

    /// <summary>The status and page of a request to the window's own web server, pumping the window meanwhile.</summary>
    static string Web(Window w, Task<HttpResponseMessage> send)
    {
        // The window is pumped while the request is pending, so the window's web server can answer
        // it; the result reads as the status code, a space and the body.
        Assert.True(w.WaitFor(() => send.IsCompleted, 20_000));
        return (int)send.Result.StatusCode + " " + send.Result.Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// The arguments alternate between name and value, so the count must be even: Form("action",
    /// "play") sends action=play.
    /// </summary>
    static FormUrlEncodedContent Form(params string[] pairs) =>
        new(pairs.Select((p, i) => (p, i)).Where(x => x.i % 2 == 0).Select(x => new KeyValuePair<string, string>(x.p, pairs[x.i + 1])));

    [Fact]
    public void J44_the_remote_page_reports_plays_adds_and_takes_listener_requests()
    {
        var (music, a, b) = JobTests.TwoSongs(8);
        int port = FreePort();
        using var w = new Window(s => s.MusicFolders = [music], JobTests.SavedPlaylist(a));
        Window.OnDialog(f =>
        {
            Ticked(f, "Turn on remote control").Checked = true;
            Named<NumericUpDown>(f, "Remote control port number").Value = port;
            Named<TextBox>(f, "Remote control password (needed to use the control page)").Text = "letmein";
            Ticked(f, "Let listeners request songs").Checked = true;
            // With this box unticked, requests wait for the DJ instead of going into the playlist.
            Ticked(f, "Put requests straight into the playlist").Checked = false;
            Window.Press(f, "OK");
        });
        w.Menu("Tools/Remote control and requests...");
        Assert.True(w.Heard($"Remote control on, port {port}.", 20_000));
        using var idle = new System.Net.Sockets.TcpClient("127.0.0.1", port);
        // A connection that never sends anything; the read completes once the server closes it,
        // which is checked at the end.
        var idleEnd = idle.GetStream().ReadAsync(new byte[1], 0, 1);
        string site = $"http://127.0.0.1:{port}";
        // The cookie container keeps the login session for the staff client; the listener client
        // has none.
        using var staff = new HttpClient(new HttpClientHandler { CookieContainer = new System.Net.CookieContainer() });
        using var listener = new HttpClient();
        // Before the login the status API answers 401.
        Assert.StartsWith("401 ", Web(w, staff.GetAsync(site + "/api/status")));
        Assert.Contains("<h2>Now playing</h2>", Web(w, staff.PostAsync(site + "/login", Form("password", "letmein"))));
        Assert.Contains("Playing Alpha - One", Web(w, staff.PostAsync(site + "/do", Form("action", "play"))));
        Assert.Contains("\"NowPlaying\":\"Alpha - One\"", Web(w, staff.GetAsync(site + "/api/status")));

        // The search is repeated until the library holds the song and the page offers it.
        Assert.True(w.WaitFor(() => Web(w, listener.GetAsync(site + "/request?q=Beta")).Contains("Request Beta - Two"), 20_000));
        Assert.Contains("has been sent to the DJ", Web(w, listener.PostAsync(site + "/request?q=Beta", Form("song", b, "name", "Ann"))));
        Assert.True(w.Heard("New request from Ann: Beta - Two."));
        Assert.Contains("Requests waiting (1)", Web(w, staff.GetAsync(site + "/")));
        // Request 1 is the only one waiting, and "next" puts it after the playing song.
        Assert.Contains("Beta - Two plays next.", Web(w, staff.PostAsync(site + "/do", Form("request", "1", "how", "next"))));
        Assert.Contains("Alpha - One added to the end.", Web(w, staff.PostAsync(site + "/do", Form("add", a, "where", "end"))));
        // Rows read Alpha, Beta, Alpha: the playing song, the request placed next, and the copy
        // added to the end.
        Assert.Equal(["Alpha", "Beta", "Alpha"], w.Rows.Select(r => r.Contains("Alpha") ? "Alpha" : r.Contains("Beta") ? "Beta" : r));
        Assert.True(w.WaitFor(() => idleEnd.IsCompleted, 20_000), "a connection that sends nothing stays open");
    }
}
