/*
 * Drives the main window end to end through listener requests, online requests, on-air processing,
 * a cloud-drive browser, playlist import and the help menu. Each test builds music files and
 * settings, registers canned dialog answers, then presses keys or menus and checks what the window
 * said and shows. Http and PostForm run network calls on a pool thread while WaitFor keeps the
 * window's message loop turning, so the window can answer them. Printed captures what child
 * programs write to an inherited file descriptor, and Peak reads back the recorded speaker output
 * to compare levels. Dialog handlers must be registered before the key or menu that opens the
 * dialog.
 */
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

namespace TalkCaster.Tests;

/// <summary>
/// The Servers fixture is built once and shared by every test in the class; its web port, data
/// folder and request log are read by the online-request, drive and update tests.
/// </summary>
public class MoreJobTests(Servers servers) : IClassFixture<Servers>
{
    /// <summary>An HTTP call made off the window's thread while the window keeps pumping (the program answers on it).</summary>
    static string Http(Window w, HttpRequestMessage request)
    {
        // The client is created and disposed inside the task, and the body is read as a string
        // whatever the status code, since SendAsync does not throw for error statuses.
        var call = Task.Run(async () => { using var http = new HttpClient(); return await (await http.SendAsync(request)).Content.ReadAsStringAsync(); });
        // Result is read only after IsCompleted, so the window's thread never blocks; a failed
        // call rethrows here wrapped in an AggregateException.
        Assert.True(w.WaitFor(() => call.IsCompleted, 20_000));
        return call.Result;
    }

    /// <summary>
    /// Each pair becomes one URL-encoded field, in the given order.
    /// </summary>
    static string PostForm(Window w, string url, params (string, string)[] form) =>
        Http(w, new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))) });

    static int FreePort()
    {
        // Port 0 lets the system choose an unused port; the listener is stopped at once so the
        // window can bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void J45_requests_window_places_turns_down_and_blocks()
    {
        // Three one-second songs in one folder, one request each.
        var (music, a, b) = JobTests.TwoSongs();
        string c = RuleTests.Wav(Path.Combine(music, "Gamma - Three.wav"), 1);
        int port = FreePort();
        using var w = new Window(s =>
        {
            s.MusicFolders = [music];
            // Auto-add is off, so requests wait in the requests dialog instead of going straight
            // to the playlist.
            s.RemoteEnabled = s.RequestsEnabled = s.RequestsUnlimited = true;
            s.RequestsAutoAdd = false;
            s.RemotePort = port;
        });
        // Requests are posted only after the scan has found all three songs.
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text.StartsWith("3 songs"), 20_000), w.Box<TextBox>("Library").Text);
        // The first listener asks for Alpha, the second for Beta and the third for Gamma; this
        // order fixes which request each dialog button acts on.
        foreach (var (song, name) in new[] { (a, "Ann"), (b, "Bob"), (c, "Cy") })
            Assert.Contains("has been sent to the DJ", PostForm(w, $"http://127.0.0.1:{port}/request", ("song", song), ("name", name)));
        Assert.True(w.Heard("New request from Cy: Gamma - Three."));
        string[] left = [];
        // Each action removes the handled request, so index 0 is re-selected every time: Alpha is
        // played next, Beta turned down and Gamma's listener blocked, leaving just the placeholder
        // line.
        Window.OnDialog(f =>
        {
            var box = Window.All<ListBox>(f).First();
            box.SelectedIndex = 0;
            Window.Press(f, "Play next");
            box.SelectedIndex = 0;
            Window.Press(f, "Turn down");
            box.SelectedIndex = 0;
            Window.Press(f, "Block this listener");
            left = box.Items.Cast<object>().Select(o => o.ToString()!).ToArray();
            Window.Press(f, "Close");
        });
        w.Key(Keys.Control | Keys.Shift | Keys.Q);
        Assert.True(w.Heard("Blocked Cy."));
        // The reply is HTML, so it is decoded before the apostrophe in the refusal is matched.
        Assert.Contains("Sorry, you can't request songs here.", WebUtility.HtmlDecode(PostForm(w, $"http://127.0.0.1:{port}/request", ("song", c), ("name", "Cy"))));
        Assert.Equal(["No requests waiting."], left);
        Assert.Contains("Alpha - One plays next.", w.Said);
        Assert.Contains("Turned down Beta - Two.", w.Said);
        // Only the request moved with "Play next" reaches the playlist.
        Assert.Single(w.Rows);
        Assert.Contains("Alpha - One (request from Ann)", w.Rows[0]);
    }

    [Fact]
    public void J46_online_request_from_the_stand_ins_page_reaches_the_playlist()
    {
        var (music, _, _) = JobTests.TwoSongs();
        using var w = new Window(s => s.MusicFolders = [music]);
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text.StartsWith("2 songs"), 20_000), w.Box<TextBox>("Library").Text);
        Window.OnDialog(f =>
        {
            // Turns on online requests, points them at the fixture's web server and names the
            // station shown on the page.
            Window.All<CheckBox>(f).First(c => c.Text.StartsWith("Take requests &online")).Checked = true;
            Window.All<TextBox>(f).First(t => t.AccessibleName?.StartsWith("Request server address") == true).Text = $"http://127.0.0.1:{servers.Web}/requests/";
            Window.All<TextBox>(f).First(t => t.AccessibleName == "Station name for the online request page").Text = "Test FM";
            Window.Press(f, "OK");
        });
        w.Menu("Tools/Remote control and requests...");
        // The window announces the song count once the page is published.
        Assert.True(w.Heard("Your request page has 2 songs.", 20_000), w.Said);
        string page = Regex.Match(w.Said, @"Your request page is ready: (\S+)").Groups[1].Value;
        // Finds the form value that sits just before the Beta - Two label, which identifies that
        // song to the page.
        string sid = Regex.Match(Http(w, new HttpRequestMessage(HttpMethod.Get, page)), "value=\"(\\w+)\">[^<]*Beta - Two").Groups[1].Value;
        // The posted request goes to the web server; the window must then pick it up, announce it
        // and add it to the playlist.
        Assert.Contains("has gone to the station", PostForm(w, page, ("sid", sid), ("name", "Ann")));
        Assert.True(w.Heard("Request from Ann: Beta - Two. It plays", 20_000), w.Said);
        Assert.Contains(w.Rows, r => r.Contains("Beta - Two (request from Ann)"));
    }

    /// <summary>The peak of the stand-in device's recording over [from, to) seconds from its first sound.</summary>
    static float Peak(string wav, double from, double to)
    {
        // The file is read after the window is disposed, so the recording is complete.
        using var reader = new NAudio.Wave.AudioFileReader(wav);
        // Length is in bytes and samples are 4-byte floats, so this buffer holds the whole file.
        float[] all = new float[(int)reader.Length / 4];
        // Leading silence before the first non-zero sample is skipped, so the time windows count
        // from when sound starts.
        int n = reader.Read(all, 0, all.Length), start = Array.FindIndex(all, x => x != 0);
        // 88200 floats make one second of 44.1 kHz stereo; for 0.2 to 0.8 s it skips start+17640
        // and takes 52920 samples.
        return all.Skip(start + (int)(from * 88200)).Take((int)((to - from) * 88200)).Take(n).Max();
    }

    /// <summary>
    /// libc calls that copy and redirect this process's file descriptors; child processes inherit
    /// whatever the descriptor points at.
    /// </summary>
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int to);

    /// <summary>What programs the window starts (stand-ins that inherit its output) print on the given file
    /// descriptor, 1 or 2, while the action runs and until they have printed something.</summary>
    static string Printed(Window w, int fd, Action act)
    {
        string caught = Path.Combine(Window.Temp(), "printed.txt");
        // Keeps a copy of the original descriptor so it can be restored afterwards.
        int kept = dup(fd);
        using (var file = File.Create(caught))
        {
            // Points the descriptor at the file, so child programs started during the action write
            // into it, and so does this process.
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), fd);
            try
            {
                act();
                // The wait is not asserted; if nothing arrives in 20 seconds the result is simply
                // empty.
                w.WaitFor(() => new FileInfo(caught).Length > 0, 20_000);
            }
            finally { dup2(kept, fd); }
        }
        // The file is closed before it is read back.
        return File.ReadAllText(caught);
    }

    [Fact]
    public void J47_dsp_plugin_through_the_helper_stand_in_on_and_off()
    {
        var (_, a, _) = JobTests.TwoSongs(3);
        // The plug-in file is written empty; the test checks only that its path reaches the
        // helper.
        string plugin = Path.Combine(Window.Temp(), "dsp_octimax.dll");
        File.WriteAllText(plugin, "");
        string speakers;
        using (var w = new Window(files: JobTests.SavedPlaylist(a)))
        {
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            var octimax = Window.All<CheckBox>(w.Form).First(c => c.Text.StartsWith("Octimax"));
            // The helper stand-in says on its standard error which plug-in it was asked to configure.
            string configured = Printed(w, 2, () =>
            {
                // Between them, the two openings of the DSP dialog produce the helper's configure
                // line, the "Added" message and the "turn on first" message asserted below.
                Window.OnDialog(f =>
                {
                    Window.OnFileDialog(plugin);
                    Window.Press(f, "Add a plugin...");
                    Window.Press(f, "Configure...");
                    Window.Press(f, "OK");
                });
                w.Menu("Tools/DSP plugins (Octimax and others)...");
                Assert.True(w.Heard("DSP plugins on: dsp_octimax."), w.Said);
                Window.OnDialog(f => { Window.Press(f, "Configure..."); Window.Press(f, "Cancel"); });
                w.Menu("Tools/DSP plugins (Octimax and others)...");
            });
            // The helper reports on standard error which plug-in it was asked to configure.
            Assert.StartsWith("Configure " + plugin, configured);
            Assert.Contains("Added dsp_octimax.", w.Said);
            Assert.Contains("Turn the DSP plugins on first", w.Said);
            Assert.True(octimax.Checked);
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One"));
            // Lets about 1.2 seconds play through the plug-in before Ctrl+D turns processing off.
            w.Pump(1200);
            w.Key(Keys.Control | Keys.D);
            Assert.True(w.Heard("On-air processing off."));
            Assert.False(octimax.Checked);
            // Waiting until the three-second song ends makes the recording cover both halves.
            Assert.True(w.WaitFor(() => w.Box<TextBox>("Now playing").Text == "Nothing", 20_000));
        }
        // The stand-in helper halves the sound for its one plug-in; after Ctrl+D the song plays at its own level.
        Assert.InRange(Peak(speakers, 0.2, 0.8) / Peak(speakers, 2.2, 2.8), 0.45f, 0.55f);
    }

    [Fact]
    public void J48_fm_radio_sound_on_off_with_its_station_and_settings()
    {
        // A quiet song at level 0.1 leaves room for the FM sound to raise it.
        string song = RuleTests.Wav(Path.Combine(Window.Temp(), "Quiet - Song.wav"), 3, 0.1f);
        string speakers;
        using (var w = new Window(files: JobTests.SavedPlaylist(song)))
        {
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            var fm = Window.All<CheckBox>(w.Form).First(c => c.Text.StartsWith("FM &radio"));
            Window.OnDialog(f =>
            {
                var combos = Window.All<ComboBox>(f).ToList();
                combos[0].SelectedIndex = 0;
                // The second dropdown's third entry is the style named in the spoken message
                // below.
                combos[1].SelectedIndex = 2;
                Window.Press(f, "OK");
            });
            w.Menu("Tools/FM radio sound settings...");
            w.Key(Keys.Control | Keys.Shift | Keys.D);
            Assert.True(w.Heard($"FM radio sound on, {FmSettings.Styles[2]}."), w.Said);
            Assert.True(fm.Checked);
            // Index 1 in the main window's station box saves the first station in FmStations.All,
            // so the box's entries are offset by one.
            w.Box<ComboBox>("FM station to sound like").SelectedIndex = 1;
            Assert.Equal(FmStations.All[0].Name, Settings.Load().Fm.Station);
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Quiet - Song"));
            w.Pump(1200);
            w.Key(Keys.Control | Keys.Shift | Keys.D);
            Assert.True(w.Heard("On-air processing off."));
            Assert.False(fm.Checked);
            Assert.True(w.WaitFor(() => w.Box<TextBox>("Now playing").Text == "Nothing", 20_000));
        }
        // The FM sound lifts the quiet song well above its own level, heard after Ctrl+Shift+D turns it off.
        Assert.InRange(Peak(speakers, 0.2, 0.8) / Peak(speakers, 2.2, 2.8), 2f, 20f);
    }

    /// <summary>A key pressed on a control of a dialog (its own KeyDown handling).</summary>
    static void Press(Control c, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(c, [new KeyEventArgs(key)]);

    [Fact]
    public void J49_opendrive_account_browse_search_unzip_download_and_play()
    {
        // The server's drive holds two folders: Rock with two songs and Albums with one zip.
        string drive = Path.Combine(servers.Data, "opendrive"), rock = Path.Combine(drive, "Rock"), albums = Path.Combine(drive, "Albums");
        Directory.CreateDirectory(rock);
        Directory.CreateDirectory(albums);
        RuleTests.Wav(Path.Combine(rock, "Alpha - One.wav"), 1);
        RuleTests.Wav(Path.Combine(rock, "Beta - Two.wav"), 1);
        string album = Window.Temp();
        RuleTests.Wav(Path.Combine(album, "Gamma - Three.wav"), 1);
        // The zip holds one folder's contents: a single Gamma song.
        System.IO.Compression.ZipFile.CreateFromDirectory(album, Path.Combine(albums, "Gamma.zip"));
        string music = Window.Temp(), old = Path.Combine(music, "TalkCaster Music", "Old Album");
        Directory.CreateDirectory(old);
        using var w = new Window(s => { s.MusicFolders = [music]; s.OpenDriveAlbumDays = 7; },
            data => File.WriteAllText(Path.Combine(data, "opendrive-albums.txt"), $"{old}|{DateTime.UtcNow.AddDays(-30).Ticks}\n"));
        Assert.False(Directory.Exists(old));
        // The browser dialog's handler is registered inside the account dialog's, before OK opens
        // it.
        Window.OnDialog(account =>
        {
            Window.All<TextBox>(account).First(t => t.AccessibleName == "OpenDrive email:").Text = Servers.DriveUser;
            Window.All<TextBox>(account).First(t => t.AccessibleName == "Password:").Text = Servers.DrivePassword;
            Window.OnDialog(browser =>
            {
                var find = Window.All<TextBox>(browser).First(t => t.AccessibleName!.StartsWith("Find on my OpenDrive"));
                var list = Window.All<ListBox>(browser).First();
                Assert.True(w.Heard("OpenDrive: 2 folders, 0 songs"), w.Said);
                list.ClearSelected();
                list.SelectedIndex = 2;
                // Enter on the third entry opens the Rock folder.
                Press(list, Keys.Enter);
                Assert.True(w.Heard("OpenDrive / Rock: 0 folders, 2 songs"), w.Said);
                // Adds entry 1 to the selection, so both Rock songs are added.
                list.SetSelected(1, true);
                Window.Press(browser, "Add the selected songs");
                // The search list covers both folders, the zip and both songs.
                Assert.True(w.Heard("The search list is ready: 1 zip albums, 2 songs and 2 folders.", 20_000), w.Said);
                find.Text = "Gamma";
                Press(find, Keys.Enter);
                Assert.True(w.Heard("Found 1 for Gamma."), w.Said);
                // Enter on the single search hit downloads the zip and unpacks it into a folder
                // named after it under TalkCaster Music.
                Press(list, Keys.Enter);
                Assert.True(w.Heard("Unzipped 1 song from 1 zip file into " + Path.Combine(music, "TalkCaster Music"), 20_000), w.Said);
                Window.Press(browser, "Close");
            });
            Window.Press(account, "OK");
        });
        w.Menu("File/Add from OpenDrive...");
        // A duration of 0:01 on every row shows each file has been read.
        Assert.True(w.WaitFor(() => w.Rows.Length == 3 && w.Rows.All(r => r.EndsWith("0:01")), 20_000), string.Join("|", w.Rows));
        // The row prefix and the duration after the comma are removed before the names are
        // compared.
        Assert.Equal(["Alpha - One", "Beta - Two", "Gamma - Three"], w.Rows.Select(r => r.Split(',')[0].Replace("Next: ", "")));
        Assert.True(File.Exists(Path.Combine(music, "TalkCaster Music", "Gamma", "Gamma - Three.wav")));
        w.Key(Keys.F5);
        Assert.True(w.Heard("Now playing Alpha - One"));
    }

    [Fact]
    public void J50_winamp_playlist_to_the_playlist_as_a_source_and_alone()
    {
        var (_, a, b) = JobTests.TwoSongs();
        string other = Window.Temp();
        RuleTests.Wav(Path.Combine(other, "Gamma - Three.wav"), 1);
        string config = Window.Temp(), ml = Path.Combine(config, "Winamp", "Plugins", "ml");
        Directory.CreateDirectory(Path.Combine(ml, "playlists"));
        // An index of one playlist named Rock Hour, whose file lists the two songs.
        File.WriteAllText(Path.Combine(ml, "playlists.xml"), "<playlists><playlist filename=\"plf1.m3u8\" title=\"Rock Hour\" songs=\"2\"/></playlists>");
        File.WriteAllLines(Path.Combine(ml, "playlists", "plf1.m3u8"), [a, b]);
        string? before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Redirected for this test and restored in finally, so later tests see the normal folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);   // Mono's ApplicationData, where Winamp keeps its Media Library
        try
        {
            // The automation sources start with one folder holding one song, so adding the
            // two-song playlist makes three.
            using var w = new Window(s => s.AutomationSources = new SourceSet { Sources = [new AutoSource { Kind = SourceKind.Folder, Path = other }] });
            // The same import dialog is opened three times, and each pass presses a different
            // button.
            foreach (string button in new[] { "Add the songs to my playlist", "Add to the automation sources", "Run automation from this playlist only" })
            {
                Window.OnDialog(f =>
                {
                    Assert.Equal("Rock Hour, 2 songs", Window.All<ListBox>(f).First().Items[0]);
                    Window.Press(f, button);
                });
                w.Key(Keys.Control | Keys.Shift | Keys.I);
            }
            Assert.True(w.Heard("Automation now plays from the Winamp playlist Rock Hour: 2 songs."), w.Said);
            Assert.Contains("Rock Hour: 2 songs added.", w.Said);
            Assert.Contains("Rock Hour added to the automation sources. 3 songs in the automation sources.", w.Said);
            // Only the first button puts songs in the playlist.
            Assert.Equal(2, w.Rows.Length);
            var saved = Settings.Load();
            Assert.True(saved.Automation);
            Assert.Equal(ListEndAction.RandomFromLibrary, saved.WhenListEnds);
            // The last button replaces the sources with the playlist file alone, turns automation
            // on and sets the list end to random songs from the library.
            Assert.Equal([(SourceKind.PlaylistFile, Path.Combine(ml, "playlists", "plf1.m3u8"))], saved.AutomationSources.Sources.Select(x => (x.Kind, x.Path)));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }

    [Fact]
    public void J51_keys_manual_verified_update_and_about()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "bin"))) root = Path.GetDirectoryName(root)!;
        string path = Environment.GetEnvironmentVariable("PATH")!, update = Path.Combine(servers.Data, "update");
        // Putting this folder first in PATH means the programs the window starts, such as
        // xdg-open, are found there first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + path);
        try
        {
            // Counts update checks in the fixture server's request log.
            int Checks() => Regex.Matches(servers.Output, "GET /nordatia.net/talkcaster/latest.json").Count;
            int checks = Checks();
            using var w = new Window();
            // The check made at start must finish first, so it is not mixed up with the manual
            // check below.
            Assert.True(w.WaitFor(() => Checks() > checks, 20_000));   // the quiet check at start, done before the manual one
            w.Pump(500);
            string keys = "", about = "", saved = Path.Combine(Window.Temp(), "Setup.exe"), verified = "";
            int width = 0;
            Window.OnDialog(f => { keys = Window.All<TextBox>(f).First().Text; width = Window.All<TextBox>(f).First().Width; Window.Press(f, "Close"); });
            w.Key(Keys.Control | Keys.F1);
            Assert.Contains("F5: Play the next song (or resume after pause)", keys);
            Assert.Equal(600, width);

            // The opener found through PATH prints its name and arguments on standard output.
            Assert.Equal("xdg-open: https://docs.example/talkcaster/manual/", Printed(w, 1, () => w.Menu("Help/Manual (opens in your web browser)")).Trim());

            Directory.CreateDirectory(update);
            // 5000 bytes that count 0 to 255 and wrap, because the cast keeps the low byte: i =
            // 256 gives 0.
            byte[] installer = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(update, "TalkCaster-Setup-99.1.exe"), installer);
            // Three nested dialogs: the offer to download, the save dialog with the path typed
            // into its editable box, and the final message, whose title is recorded.
            Window.OnDialog(ask =>
            {
                Window.OnDialog(save =>
                {
                    Window.OnDialog(done => { verified = done.Text; Window.Press(done, "OK"); });
                    Window.All<ComboBox>(save).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = saved;
                    Window.Press(save, "Save");
                });
                Window.Press(ask, "Yes");
            });
            w.Menu("Help/Check for updates...");
            Assert.True(w.WaitFor(() => verified.Length > 0, 20_000));
            Assert.Equal("TalkCaster update", verified);
            // The saved file must match the served installer byte for byte.
            Assert.Equal(installer, File.ReadAllBytes(saved));

            Window.OnDialog(f => { about = f.Text; Window.Press(f, "OK"); });
            w.Menu("Help/About TalkCaster");
            Assert.Equal("About TalkCaster", about);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // The update folder is removed so later tests do not find an offered update.
            if (Directory.Exists(update)) Directory.Delete(update, true);
        }
    }
}
