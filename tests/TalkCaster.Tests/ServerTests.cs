/*
 * Runs the program's network code against the local servers of the Servers fixture, which xUnit
 * creates once and shares across every test in this class. Each test first prepares what the
 * servers will return, by writing files into servers.Data or by choosing a port. It then calls the
 * program's own API and checks the result. Outcomes that arrive later are awaited with
 * servers.Until, which polls every 100 ms and fails after 30 seconds with everything the servers
 * printed. All tests share one Data folder, so a file that one test writes is still there for the
 * tests that run after it.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using TalkCaster;
using Xunit;

namespace TalkCaster.Tests;

/// <summary>
/// The fixture reaches the class through the primary constructor parameter, so each test reads
/// ports and paths from the same running servers.
/// </summary>
public class ServerTests(Servers servers) : IClassFixture<Servers>
{
    /// <summary>
    /// Both server kinds run the same steps; only the port, the password and the listener's request
    /// path differ.
    /// </summary>
    [Theory]
    [InlineData(ServerKind.Icecast)]
    [InlineData(ServerKind.Shoutcast)]
    public async Task Streamer_sends_MP3_a_listener_gets_and_Listeners_counts_and_a_wrong_password_is_final(ServerKind kind)
    {
        bool ice = kind == ServerKind.Icecast;
        // The wrong password comes first, so the refusal is tested before the successful login on
        // the same Streamer.
        var s = new BroadcastSettings { ServerType = kind, Host = "127.0.0.1", Port = ice ? servers.Icecast : servers.Shoutcast, Mount = "/live", Password = "wrong" };
        using var streamer = new Streamer(new SynchronizationContext());
        streamer.Start(s);
        // The wait needs both an error text and a state other than Connecting, so the assertions
        // below see the result of the finished attempt.
        servers.Until(() => streamer.LastError.Length > 0 && streamer.State != StreamState.Connecting, "the refusal");
        // After a refused password the streamer is Off rather than retrying.
        Assert.Equal(StreamState.Off, streamer.State);
        Assert.Contains("password", streamer.LastError);

        s.Password = ice ? Servers.IcecastPassword : Servers.ShoutcastPassword;
        // Start is called again on the same Streamer and the same settings object, now with the
        // right password.
        streamer.Start(s);
        servers.Until(() => streamer.State == StreamState.OnAir, "the login");
        // Integer division in i/2 gives each pair of neighbouring samples the same sine value, so
        // 8820 floats hold 4410 steps at 44100 per second: 0.1 s of a 440 Hz tone at 0.3
        // amplitude, which matches the 100 ms pause in the feeding loop.
        float[] tone = Enumerable.Range(0, 8820).Select(i => 0.3f * (float)Math.Sin(2 * Math.PI * 440 * (i / 2) / 44100)).ToArray();
        using var feeding = new CancellationTokenSource();
        // The feeding task is not awaited; it keeps sound flowing while the listener reads, and it
        // stops after feeding.Cancel at the end of the test.
        _ = Task.Run(async () => { while (!feeding.IsCancellationRequested) { streamer.Feed(tone, 0, tone.Length); await Task.Delay(100); } });
        using var listener = new TcpClient("127.0.0.1", s.Port);
        NetworkStream n = listener.GetStream();
        // Reads fail with an exception after 10 seconds, so a silent stream ends the test instead
        // of hanging it.
        n.ReadTimeout = 10000;
        // A hand-written HTTP/1.0 request: the blank line ends the headers, and the path is the
        // mount for one server kind and the root for the other.
        byte[] get = Encoding.ASCII.GetBytes($"GET {(ice ? s.MountPath : "/")} HTTP/1.0\r\n\r\n");
        n.Write(get, 0, get.Length);
        var heard = new byte[16384];
        // Reading stops when the 16384-byte buffer is full or when Read returns 0 because the
        // server closed the connection.
        for (int have = 0, got; have < heard.Length && (got = n.Read(heard, have, heard.Length - have)) > 0;) have += got;
        // An MPEG-1 layer III frame header: 44.1 kHz MP3 as LAME writes it.
        Assert.Contains(heard.Zip(heard.Skip(1), (a, b) => a == 0xFF && b == 0xFB), x => x);
        // The listener's TcpClient is still open here, so exactly one listener should be counted.
        Assert.Equal(1, (await Listeners.GetAsync(s)).Count);
        feeding.Cancel();
    }

    [Fact]
    public async Task Online_request_made_on_the_listener_page_comes_back_once_from_Poll()
    {
        OnlineRequests.Server = $"http://127.0.0.1:{servers.Web}/requests/";
        var s = new Settings();
        // Register stores the station in s, and PageFor and Poll use it below.
        Assert.StartsWith("Your request page is ready:", await OnlineRequests.Register(s, "Test FM"));
        Assert.Equal(2, await OnlineRequests.SendSongs(s, [
            new Track { Path = "/music/a.mp3", Artist = "The Lanterns", Title = "Blue River", Album = "Harbour Lights" },
            new Track { Path = "/music/b.mp3", Artist = "Nova", Title = "Night Drive" }]));
        using var web = new WebClient();
        string page = OnlineRequests.PageFor(s.OnlineStation!);
        // The listener page lists each sent song as an option; the regex takes the option value of
        // the second song.
        string sid = Regex.Match(web.DownloadString(page), "<option value=\"(\\w+)\">Nova - Night Drive<").Groups[1].Value;
        // Sends the page's form the way a listener's browser would.
        web.UploadValues(page, new NameValueCollection { ["sid"] = sid, ["name"] = "Ann", ["location"] = "Leeds", ["message"] = "For Bob" });
        var r = Assert.Single((await OnlineRequests.Poll(s, "Blue River", true, [], []))!);
        // The id on the page must equal SongId of the track's path, which is how the request is
        // tied back to the library song.
        Assert.Equal((OnlineRequests.SongId("/music/b.mp3"), "Nova", "Night Drive", "Ann", "For Bob", "Leeds"), (r.Sid, r.Artist, r.Title, r.Name, r.Message, r.Location));
        // A second poll returns nothing, so a request is handed over only once.
        Assert.Empty((await OnlineRequests.Poll(s, "Blue River", true, [], []))!);
    }

    [Fact]
    public async Task OpenDrive_signs_in_lists_and_downloads_and_refuses_a_wrong_password()
    {
        // The drive's contents are the folders and files under Data/opendrive.
        string rock = Path.Combine(servers.Data, "opendrive", "Rock");
        Directory.CreateDirectory(rock);
        byte[] song = Encoding.UTF8.GetBytes("song bytes");
        File.WriteAllBytes(Path.Combine(rock, "Blue River.mp3"), song);
        File.WriteAllText(Path.Combine(rock, "notes.txt"), "not a song");
        OpenDriveClient.CacheFolder = RuleTests.TempDir();
        using var client = new OpenDriveClient(Servers.DriveUser, Servers.DrivePassword);
        await client.SignInAsync();
        // "0" lists the top folder, which holds only Rock.
        var folder = Assert.Single((await client.ListAsync("0")).Folders);
        Assert.Equal("Rock", folder.Name);
        var file = Assert.Single((await client.ListAsync(folder.Id)).Files);
        Assert.Equal(("Blue River.mp3", song.Length), (file.Name, (int)file.Size));
        // DownloadAsync returns a local path, and its bytes must match what was written.
        Assert.Equal(song, File.ReadAllBytes(await client.DownloadAsync(file)));
        using var wrong = new OpenDriveClient(Servers.DriveUser, "wrong");
        // A refused sign-in surfaces as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.SignInAsync());
    }

    [Fact]
    public async Task AutoTag_finds_the_studio_recording_in_the_catalogue()
    {
        // The catalogue holds the studio recording (on a compilation and on an album), a longer
        // live version and a same-titled song by another artist. The expected album, year, track 4
        // and the Folk genre (5 votes against 2) all come from the studio recording's
        // non-compilation release.
        File.WriteAllText(Path.Combine(servers.Data, "musicbrainz.json"), """
            [{"title": "Blue River", "artist": "The Lanterns", "length": 215000, "date": "1998-03-02", "tags": {"folk": 5, "rock": 2},
              "releases": [{"title": "Greatest Hits", "date": "2005", "status": "Official", "type": "Album", "secondary": ["Compilation"], "track": 1},
                           {"title": "Harbour Lights", "date": "1998-03-02", "status": "Official", "type": "Album", "track": 4}]},
             {"title": "Blue River (live)", "artist": "The Lanterns", "length": 260000, "date": "2001",
              "releases": [{"title": "Live at the Hall", "date": "2001", "status": "Official", "type": "Album", "secondary": ["Live"], "track": 9}]},
             {"title": "Blue River", "artist": "Someone Else", "length": 180000, "date": "2010",
              "releases": [{"title": "Other Songs", "date": "2010", "status": "Official", "type": "Single", "track": 1}]}]
            """);
        // Only a path and a 214-second duration are given; artist and title must come from the
        // file name, and 214 s lies close to the studio recording's 215000 ms.
        var m = await AutoTag.LookUp(new Track { Path = "/music/The Lanterns/Harbour Lights/The Lanterns - Blue River.mp3", Duration = TimeSpan.FromSeconds(214) });
        Assert.Equal(("The Lanterns", "Blue River", "Harbour Lights", 1998u, 4u, "Folk"), (m!.Artist, m.Title, m.Album, m.Year, m.TrackNumber, m.Genre));
    }

    [Fact]
    public async Task Chart_feed_loads_in_order_and_matches_library_songs()
    {
        Directory.CreateDirectory(Path.Combine(servers.Data, "charts"));
        // One artist-and-title pair per line, separated by a tab; the order of the lines gives the
        // chart positions.
        File.WriteAllLines(Path.Combine(servers.Data, "charts", "itunes-21.txt"), ["Nova feat. Kid\tNight Drive", "The Lanterns\tBlue River", "Nobody\tNo Song"]);
        var chart = (await Charts.Load(Charts.Sources.Single(c => c.Name == "iTunes Rock")))!;
        Assert.Equal([(1, "Nova feat. Kid", "Night Drive"), (2, "The Lanterns", "Blue River"), (3, "Nobody", "No Song")], chart.Select(e => (e.Position, e.Artist, e.Title)));
        string dir = RuleTests.TempDir();
        var nova = new Track { Path = Path.Combine(dir, "a.mp3"), Artist = "Nova", Title = "Night Drive" };
        var lanterns = new Track { Path = Path.Combine(dir, "b.mp3"), Artist = "The Lanterns", Title = "Blue River" };
        foreach (var t in new[] { nova, lanterns }) File.WriteAllText(t.Path, "");
        // The library is passed in reverse order, and "Nova feat. Kid" still matches the track
        // whose artist is Nova, so matching goes by names and not by position.
        Charts.MatchLibrary(chart, [lanterns, nova]);
        Assert.Equal([nova, lanterns, null], chart.Select(e => e.Song));
    }

    [Fact]
    public async Task Alert_mail_reaches_the_SMTP_server()
    {
        var s = new DeadAirSettings { Email = true, EmailTo = "dj@example.org", SmtpHost = "127.0.0.1", SmtpPort = 25 };
        await Alerts.Send(s, "Dead air", "Nothing played for 30 seconds.");
        // The SMTP script prints each mail it receives, so the test waits for the subject to
        // appear in the servers' output.
        servers.Until(() => servers.Output.Contains("Subject: TalkCaster: Dead air"), "the alert mail");
        Assert.Contains("To: dj@example.org", servers.Output);
    }
}
