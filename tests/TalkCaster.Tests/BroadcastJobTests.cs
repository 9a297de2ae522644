/*
 * Exercises the broadcast features end to end through the real main window, using the Window
 * harness and a class-wide Servers fixture whose ports, passwords and output the tests check
 * against. Each test sets up settings, drives keys, menus and dialogs, then asserts on the spoken
 * text, server state or the WAV and MP3 files written to disk. Dialog work is always queued with
 * OnDialog or When before the click that opens the dialog, because their timers fire while that
 * dialog is open. Tone writes the input devices' WAVs, and Levels measures what reached
 * Speakers.wav or a recording.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using NAudio.Wave;
using Xunit;

namespace TalkCaster.Tests;

/// <summary>
/// xunit makes one Servers instance and shares it across every test in this class, so each test
/// picks its own mount point to keep them apart.
/// </summary>
public class BroadcastJobTests(Servers servers) : IClassFixture<Servers>
{
    /// <summary>
    /// Builds an encoder for the fixture's local Icecast server; ServerType and Codec stay at their
    /// defaults.
    /// </summary>
    BroadcastSettings Ice(string mount, string label) => new() { Label = label, Host = "127.0.0.1", Port = servers.Icecast, Mount = mount, Password = Servers.IcecastPassword };

    /// <summary>A tone at the given frequency and level in a device's WAV file of the sound folder.</summary>
    static void Tone(string sound, string device, double hz, float level)
    {
        // Writes one second of 44100 Hz float stereo, so 44100 frames with the same sample in both
        // channels; level is the peak, e.g. 0.3 peaks at ±0.3.
        using var w = new WaveFileWriter(Path.Combine(sound, device + ".wav"), WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        for (int i = 0; i < 44100; i++) { float s = level * (float)Math.Sin(2 * Math.PI * hz * i / 44100); w.WriteSample(s); w.WriteSample(s); }
    }

    /// <summary>The levels of the given frequencies in each quarter second of a WAV's left channel.</summary>
    static List<double[]> Levels(string wav, params double[] hz)
    {
        using var r = new AudioFileReader(wav);
        // Length is in bytes and AudioFileReader gives 32-bit floats, so dividing by 4 sizes a
        // buffer for the whole file.
        var all = new float[(int)r.Length / 4];
        // block is a quarter second of frames, e.g. 44100 / 4 = 11025; samples are interleaved, so
        // a frame spans ch entries.
        int n = r.Read(all, 0, all.Length), block = r.WaveFormat.SampleRate / 4, ch = r.WaveFormat.Channels;
        var levels = new List<double[]>();
        // Only whole quarters are measured; a shorter tail at the end is dropped.
        for (int at = 0; (at + block) * ch <= n; at += block)
            levels.Add(hz.Select(f =>
            {
                double c = 0, q = 0;
                // A single-bin Fourier sum over the left channel only (every ch-th sample),
                // correlating it with a cosine and a sine at f.
                for (int i = 0; i < block; i++) { double x = all[(at + i) * ch], a = 2 * Math.PI * f * i / r.WaveFormat.SampleRate; c += x * Math.Cos(a); q += x * Math.Sin(a); }
                // Scaling by 2/N turns the sum into peak amplitude: at 44100 Hz, 440 Hz makes
                // exactly 110 cycles in a block and 1000 Hz makes 250, so a 0.3 tone reads back as
                // about 0.3.
                return 2 * Math.Sqrt(c * c + q * q) / block;
            }).ToArray());
        return levels;
    }

    /// <summary>Once the condition holds (or 40 seconds have passed), does the action, while a dialog stays open.</summary>
    static void When(Func<bool> done, Action then)
    {
        // A Windows Forms timer ticks on the UI thread, so it still runs while a modal dialog's
        // message loop is pumping.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        var until = DateTime.UtcNow.AddSeconds(40);
        timer.Tick += (_, _) =>
        {
            // After 40 seconds the action runs anyway, which closes the dialog so the test fails
            // on its assertions instead of hanging.
            if (!done() && DateTime.UtcNow < until) return;
            // Disposed before then(), so the tick cannot fire again if then() opens a dialog of
            // its own.
            timer.Dispose();
            then();
        };
        timer.Start();
    }

    /// <summary>
    /// Matches by prefix because a control's accessible name can carry more text after its label;
    /// First throws if nothing matches.
    /// </summary>
    static T Field<T>(Form f, string label) where T : Control => Window.All<T>(f).First(c => c.AccessibleName?.StartsWith(label) == true);

    string Heard(string mount)
    {
        // Connects as a plain HTTP listener to read what the server sends out on a mount.
        using var listener = new TcpClient("127.0.0.1", servers.Icecast);
        NetworkStream n = listener.GetStream();
        // If no bytes arrive within 20 seconds, Read throws instead of blocking forever.
        n.ReadTimeout = 20000;
        byte[] get = Encoding.ASCII.GetBytes($"GET {mount} HTTP/1.0\r\n\r\n");
        n.Write(get, 0, get.Length);
        var heard = new byte[8192];
        // Reads until the 8192-byte buffer is full or the server closes the stream. The result
        // holds the response headers followed by stream bytes, and any unfilled bytes stay zero.
        for (int have = 0, got; have < heard.Length && (got = n.Read(heard, have, heard.Length - have)) > 0;) have += got;
        return Encoding.ASCII.GetString(heard);
    }

    [Fact]
    public void J28_encoders_are_added_tested_imported_changed_moved_and_removed()
    {
        // With no Program Files folder here, Studio's folder is looked for under the working directory.
        string plugins = Path.GetFullPath(Path.Combine("StationPlaylist", "Engine", "Plugins"));
        // The encoder config lives under the working directory, and the test imports it later.
        Directory.CreateDirectory(plugins);
        // The final assertion expects BitrateNominal=100 to be saved as a bitrate of 96.
        File.WriteAllLines(Path.Combine(plugins, "dsp_splencoder_1.cfg"),
            ["Server=127.0.0.1", "ServerType=Shoutcast", $"Port={servers.Shoutcast}", $"ServerPassword={Servers.ShoutcastPassword}", "ServerName=Studio FM", "BitrateNominal=100"]);
        try
        {
            // Declared inside try, so the window is disposed before finally deletes the folder.
            using var w = new Window();
            // Registered before the menu click, since OnDialog only looks for forms that were not
            // already open when it was called.
            Window.OnDialog(enc =>
            {
                var list = Window.All<ListBox>(enc).First();
                Window.OnDialog(add =>
                {
                    Field<TextBox>(add, "Encoder name").Text = "Test FM";
                    Field<TextBox>(add, "Server address").Text = "127.0.0.1";
                    Field<NumericUpDown>(add, "Port").Value = servers.Icecast;
                    Field<TextBox>(add, "Mount point").Text = "/tested";
                    Field<TextBox>(add, "Password").Text = Servers.IcecastPassword;
                    // Queued before the connection test: it closes the result message box, waits
                    // until the box is hidden, then confirms the add dialog.
                    Window.OnDialog(box => { Window.Press(box, "OK"); When(() => !box.Visible, () => Window.Press(add, "OK")); });
                    Window.Press(add, "Test the connection");
                });
                Window.Press(enc, "Add an encoder...");
                // Importing shows a picker; confirming it brings up a message box, so that handler
                // is queued before OK is pressed.
                Window.OnDialog(pick => { Window.OnDialog(box => Window.Press(box, "OK")); Window.Press(pick, "OK"); });
                Window.Press(enc, "Import from StationPlaylist Studio...");
                // After the add and the import, Test FM is row 0 and the Studio encoder is row 1;
                // this row is renamed Studio Two and then moved to row 0.
                list.SelectedIndex = 1;
                Window.OnDialog(change => { Field<TextBox>(change, "Encoder name").Text = "Studio Two"; Window.Press(change, "OK"); });
                Window.Press(enc, "Change...");
                Window.Press(enc, "Move up");
                // Row 1 is now Test FM, which Remove deletes after the Yes confirmation, leaving
                // only Studio Two as checked below.
                list.SelectedIndex = 1;
                Window.OnDialog(box => Window.Press(box, "Yes"));
                Window.Press(enc, "Remove");
                Window.Press(enc, "Close");
            });
            w.Menu("Broadcast/Encoders...");
            Assert.True(w.Heard("Test FM added."));
            Assert.True(w.WaitFor(() => w.Box<ListBox>("Encoders").Items.Count == 1 && w.Box<ListBox>("Encoders").Items[0].ToString()!.StartsWith("Studio Two"), 20000));
            // The Icecast log line proves the test connection really reached the server.
            servers.Until(() => servers.Output.Contains("Source logging in at mountpoint \"/tested\""), "the test connection");
            var saved = Assert.Single(Settings.Load().Encoders);
            Assert.Equal(("Studio Two", ServerKind.Shoutcast, servers.Shoutcast, Servers.ShoutcastPassword, 96), (saved.Label, saved.ServerType, saved.Port, saved.Password, saved.Bitrate));
        }
        finally { Directory.Delete(Path.GetFullPath("StationPlaylist"), true); }
    }

    [Fact]
    public void J29_connects_at_start_and_by_F9_sends_MP3_Opus_AAC_and_titles_reconnects_then_disconnects_all()
    {
        var (_, a, _) = JobTests.TwoSongs(30);
        var main = Ice("/live", "Main");
        // Only Main connects at start; Opus and AAC wait for F9.
        main.ConnectAtStart = true;
        var opus = Ice("/opus", "Opus");
        opus.Codec = AudioCodec.Opus;
        opus.FfmpegPath = "/usr/bin/ffmpeg";
        var aac = new BroadcastSettings { Label = "AAC", ServerType = ServerKind.Shoutcast, Host = "127.0.0.1", Port = servers.Shoutcast, Password = Servers.ShoutcastPassword, Codec = AudioCodec.Aac, FfmpegPath = "/usr/bin/ffmpeg" };
        using var w = new Window(s => s.Encoders = [main, opus, aac], JobTests.SavedPlaylist(a));
        Assert.True(w.Heard("Main: On the air.", 20000), w.Said);
        w.Key(Keys.F5);
        Assert.True(w.Heard("Now playing Alpha - One"));
        // F9 acts on the selected encoder, so rows 1 and 2 (Opus and AAC) are connected one at a
        // time.
        foreach (int i in new[] { 1, 2 })
        {
            w.Box<ListBox>("Encoders").SelectedIndex = i;
            w.Key(Keys.F9);
        }
        Assert.True(w.Heard("Opus: On the air.", 20000) && w.Heard("AAC: On the air.", 20000), w.Said);
        using var web = new WebClient();
        // Polls the Icecast JSON status until it shows the song's title as stream metadata.
        Assert.True(w.WaitFor(() => web.DownloadString($"http://127.0.0.1:{servers.Icecast}/status-json.xsl").Contains("\"title\":\"Alpha - One\""), 30000), "Icecast title. " + w.Said);
        Assert.True(w.WaitFor(() => web.DownloadString($"http://127.0.0.1:{servers.Shoutcast}/7.html").Contains("Alpha - One"), 30000), "SHOUTcast title. " + w.Said);
        // OggS begins every Ogg page, so it shows the Opus mount is sending an Ogg stream.
        Assert.Contains("OggS", Heard("/opus"));
        using var admin = new WebClient { Credentials = new NetworkCredential("admin", "admin-pass") };
        // Kills the Main source on the server side to force a lost connection.
        admin.DownloadString($"http://127.0.0.1:{servers.Icecast}/admin/killsource?mount=/live");
        Assert.True(w.Heard("Main: Off the air. The connection was lost. Trying again in 5 seconds.", 20000), w.Said);
        // Splitting on the phrase gives more than 2 parts only if it was said at least twice: once
        // at start, once after the reconnect.
        Assert.True(w.WaitFor(() => w.Said.Split(["Main: On the air."], 0).Length > 2, 20000));
        w.Key(Keys.Control | Keys.F10);
        Assert.True(w.Heard("Off the air. Disconnected Main, Opus, AAC."));
    }

    [Fact]
    public void J30_says_the_listener_count_and_logs_it()
    {
        var main = Ice("/count", "Main");
        main.ConnectAtStart = true;
        using var w = new Window(s => s.Encoders = [main]);
        Assert.True(w.Heard("On the air.", 20000));
        // The socket stays open so the server counts it as a listener; its reply is never read.
        using var listener = new TcpClient("127.0.0.1", servers.Icecast);
        byte[] get = Encoding.ASCII.GetBytes("GET /count HTTP/1.0\r\n\r\n");
        listener.GetStream().Write(get, 0, get.Length);
        // Gives the server time to register the listener before the count is asked for.
        w.Pump(1000);
        w.Key(Keys.Control | Keys.Shift | Keys.N);
        Assert.True(w.Heard("1 listener", 20000));
        Assert.Contains(", 1 listener", w.Box<TextBox>("On the air").Text);
        Assert.True(w.WaitFor(() => Directory.GetFiles(Window.Data, "listeners-*.csv").Any(f => File.ReadAllText(f).Contains("\"Main\",1")), 20000));
    }

    [Fact]
    public void J31_microphone_goes_on_the_air_over_ducked_music_and_off_again()
    {
        var (_, a, _) = JobTests.TwoSongs(30);
        string speakers;
        // Mic monitoring on the main device puts the mic into Speakers.wav; with the gate off, the
        // 0.3 tone passes unchanged.
        using (var w = new Window(s => { s.MicMonitor = MicMonitor.MainDevice; s.Gate.On = false; s.MonitorVolume = 100; }, JobTests.SavedPlaylist(a)))
        {
            // The output is measured only after the using block has closed the window.
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            Tone(w.Sound, "Microphone", 1000, 0.3f);
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One"));
            w.Pump(1500);
            w.Key(Keys.F4);
            Assert.True(w.Heard("Microphone on."));
            Assert.Contains("Microphone on.", w.Box<TextBox>("On the air").Text);
            w.Pump(1500);
            w.Key(Keys.F4);
            Assert.True(w.Heard("Microphone off."));
            w.Pump(1500);
        }
        // Column 0 is the songs' 440 Hz music and column 1 the 1000 Hz mic.
        var levels = Levels(speakers, 440, 1000);
        // talk is the first quarter with the mic above 0.25, out of its 0.3 peak; talk > 0 means
        // music played first.
        int talk = levels.FindIndex(l => l[1] > 0.25);
        Assert.True(talk > 0, "mic not heard");
        Assert.Contains(levels.Take(talk), l => l[0] > 0.45);
        // The quarter after the mic starts must show the music ducked to 0.1–0.2, down from above
        // 0.45.
        Assert.InRange(levels[talk + 1][0], 0.1, 0.2);
        // Later the music returns above 0.45 while the mic is below 0.01, which shows the mic was
        // turned off.
        Assert.Contains(levels.Skip(talk), l => l[0] > 0.45 && l[1] < 0.01);
    }

    [Fact]
    public void J32_line_in_puts_the_guests_on_the_air()
    {
        var (_, a, _) = JobTests.TwoSongs(30);
        string speakers;
        using (var w = new Window(s => { s.LineInDevice = "Line in"; s.MusicLevelWithLineIn = 50; s.Gate.On = false; s.MonitorVolume = 100; }, JobTests.SavedPlaylist(a)))
        {
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            Tone(w.Sound, "Line in", 1000, 0.3f);
            w.Key(Keys.F5);
            Assert.True(w.Heard("Now playing Alpha - One"));
            w.Pump(1000);
            w.Key(Keys.F11);
            Assert.True(w.Heard("Line in on. Your guests are on the air."));
            Assert.Contains("Line in on.", w.Box<TextBox>("On the air").Text);
            w.Pump(1500);
        }
        var levels = Levels(speakers, 440, 1000);
        Assert.Contains(levels, l => l[1] > 0.25 && l[0] is > 0.2 and < 0.3);
    }

    [Fact]
    public void J33_noise_gate_settings_turn_a_quiet_mic_down_and_Ctrl_G_turns_it_off()
    {
        string speakers;
        using (var w = new Window(s => { s.MicMonitor = MicMonitor.MainDevice; s.Gate.On = false; s.MonitorVolume = 100; }))
        {
            speakers = Path.Combine(w.Sound, "Speakers.wav");
            // A 0.01 peak is −40 dBFS, below the −30 threshold set later, so the gate should
            // silence it.
            Tone(w.Sound, "Microphone", 1000, 0.01f);
            w.Key(Keys.F4);
            Assert.True(w.Heard("Microphone on."));
            w.Pump(1500);
            Window.OnDialog(f =>
            {
                Window.All<CheckBox>(f).First(c => c.Text.StartsWith("&Noise gate on")).Checked = true;
                Field<NumericUpDown>(f, "Threshold").Value = -30;
                Window.Press(f, "OK");
            });
            w.Menu("Broadcast/Noise gate settings...");
            Assert.True(w.WaitFor(() => w.Box<TextBox>("On the air").Text.Contains("Noise gate on the microphone, line in.")));
            w.Pump(1500);
            w.Key(Keys.Control | Keys.G);
            Assert.True(w.Heard("Noise gate off."));
            w.Pump(1500);
        }
        var mic = Levels(speakers, 1000).Select(l => l[0]).ToList();
        // Finds the first quarter where the mic is heard above 0.008, then the first quarter after
        // it that drops below 0.002, which is where the gate closed.
        int gated = mic.FindIndex(mic.FindIndex(l => l > 0.008) + 1, l => l < 0.002);
        Assert.True(gated > 0, "not gated");
        // After Ctrl+G turns the gate off, the quiet mic must be heard again.
        Assert.Contains(mic.Skip(gated), l => l > 0.008);
    }

    [Fact]
    public void J34_says_the_broadcast_status()
    {
        // With the gate off on line in, the status should name only the microphone.
        using var w = new Window(s => { s.Encoders = [Ice("/status", "Main")]; s.Gate.OnLineIn = false; });
        w.Key(Keys.Control | Keys.B);
        Assert.True(w.Heard("Not connected. Press F9 to connect. Microphone off. Noise gate on the microphone."));
    }

    [Fact]
    public void J35_says_the_levels_and_gives_a_sound_check_verdict()
    {
        var (_, a, _) = JobTests.TwoSongs(30);
        using var w = new Window(files: JobTests.SavedPlaylist(a));
        // A 0.1 peak is −20 dBFS; a sine's RMS is peak/√2 ≈ 0.0707, or −23 dB, which matches the
        // expected verdict.
        Tone(w.Sound, "Microphone", 1000, 0.1f);
        w.Key(Keys.F5);
        w.Pump(2500);
        w.Key(Keys.Control | Keys.Shift | Keys.K);
        Assert.True(w.Heard("Music minus 9, peaks minus 6. Microphone off. On the air minus 9, peaks minus 6."), w.Said);
        Window.OnDialog(f =>
        {
            // Queued before the start button is pressed, so the dialog closes only once a result
            // has appeared.
            When(() => Field<TextBox>(f, "Result").Text.StartsWith("Your voice"), () => Window.Press(f, "Close"));
            Window.Press(f, "Start the sound check");
        });
        w.Menu("Broadcast/Sound check...");
        Assert.True(w.Heard("Your voice averaged minus 23 decibels, with peaks at minus 20. That's a good level."), w.Said);
    }

    [Fact]
    public void J36_dead_air_sends_a_test_email_then_plays_backup_music_and_mails_the_alert()
    {
        var (backup, _, _) = JobTests.TwoSongs(30);
        var main = Ice("/deadair", "Main");
        main.ConnectAtStart = true;
        // There is no playlist, so the station stays silent and dead air is detected.
        using var w = new Window(s => s.Encoders = [main]);
        Assert.True(w.Heard("On the air.", 20000));
        Window.OnDialog(f =>
        {
            Field<NumericUpDown>(f, "Step in after").Value = 5;
            Field<TextBox>(f, "Backup music folder").Text = backup;
            Window.All<CheckBox>(f).First().Checked = true;
            Field<TextBox>(f, "Send the email to").Text = "dj@example.org";
            Field<TextBox>(f, "Outgoing mail").Text = "127.0.0.1";
            Field<NumericUpDown>(f, "SMTP port").Value = 25;
            Window.Press(f, "Send a test email");
            // OK is pressed only once the test email has been reported as sent.
            When(() => w.Said.Contains("Test email sent."), () => Window.Press(f, "OK"));
        });
        w.Menu("Broadcast/Dead air protection...");
        Assert.True(w.Heard("Dead air protection saved."));
        servers.Until(() => servers.Output.Contains("Subject: TalkCaster: test email"), "the test email");
        Assert.True(w.Heard("Dead air for 5 seconds. TalkCaster started the backup music: ", 30000));
        Assert.Matches("(Alpha - One|Beta - Two)", w.Box<TextBox>("Now playing").Text);
        servers.Until(() => servers.Output.Contains("Subject: TalkCaster: dead air"), "the dead air alert");
    }

    [Fact]
    public void J37_records_the_show_on_the_air_and_by_hand_into_tagged_MP3s()
    {
        var (_, a, _) = JobTests.TwoSongs(30);
        string shows = Window.Temp();
        var main = Ice("/record", "Main");
        main.ConnectAtStart = true;
        main.StationName = "Test Radio";
        // Recording on air makes connecting at start begin a recording named after the station.
        using (var w = new Window(s => { s.Encoders = [main]; s.RecordWhenOnAir = true; s.RecordingFolder = shows; s.RecordBitrate = 128; }, JobTests.SavedPlaylist(a)))
        {
            Assert.True(w.Heard("Recording Test Radio.", 20000), w.Said);
            w.Key(Keys.F5);
            w.Pump(2500);
            // The first Ctrl+R stops the station recording; after F10, the next Ctrl+R asks for a
            // show name through the dialog queued first.
            w.Key(Keys.Control | Keys.R);
            Assert.True(w.Heard("Recording saved, "));
            w.Key(Keys.F10);
            Window.OnDialog(f => { Field<TextBox>(f, "Show name").Text = "Late Show"; Window.Press(f, "OK"); });
            w.Key(Keys.Control | Keys.R);
            Assert.True(w.Heard("Recording Late Show."));
            w.Pump(1500);
            w.Key(Keys.Control | Keys.R);
            Assert.True(w.Heard("long: Late Show - "));
        }
        // Each recording lands in a folder named after its show or station, one MP3 in each.
        Assert.Single(Directory.GetFiles(Path.Combine(shows, "Late Show"), "*.mp3"));
        string mp3 = Assert.Single(Directory.GetFiles(Path.Combine(shows, "Test Radio"), "*.mp3"));
        using (var tags = TagLib.File.Create(mp3))
            Assert.Equal(("Test Radio", "Test Radio"), (tags.Tag.FirstPerformer, tags.Tag.Album));
        Assert.Contains(Levels(mp3, 440), l => l[0] > 0.4);
    }
}
