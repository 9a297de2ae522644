using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TalkCaster.Tests;

public class MoreJobTests(Servers servers) : IClassFixture<Servers>
{
    /// <summary>An HTTP call made off the window's thread while the window keeps pumping (the program answers on it).</summary>
    static string Http(Window w, HttpRequestMessage request)
    {
        var call = Task.Run(async () => { using var http = new HttpClient(); return await (await http.SendAsync(request)).Content.ReadAsStringAsync(); });
        Assert.True(w.WaitFor(() => call.IsCompleted, 20_000));
        return call.Result;
    }

    static string PostForm(Window w, string url, params (string, string)[] form) =>
        Http(w, new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))) });

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void J45_requests_window_places_turns_down_and_blocks()
    {
        var (music, a, b) = JobTests.TwoSongs();
        string c = RuleTests.Wav(Path.Combine(music, "Gamma - Three.wav"), 1);
        int port = FreePort();
        using var w = new Window(s =>
        {
            s.MusicFolders = [music];
            s.RemoteEnabled = s.RequestsEnabled = s.RequestsUnlimited = true;
            s.RequestsAutoAdd = false;
            s.RemotePort = port;
        });
        Assert.True(w.WaitFor(() => w.Box<TextBox>("Library").Text.StartsWith("3 songs"), 20_000), w.Box<TextBox>("Library").Text);
        foreach (var (song, name) in new[] { (a, "Ann"), (b, "Bob"), (c, "Cy") })
            Assert.Contains("has been sent to the DJ", PostForm(w, $"http://127.0.0.1:{port}/request", ("song", song), ("name", name)));
        Assert.True(w.Heard("New request from Cy: Gamma - Three."));
        string[] left = [];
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
        Assert.Equal(["No requests waiting."], left);
        Assert.Contains("Alpha - One plays next.", w.Said);
        Assert.Contains("Turned down Beta - Two.", w.Said);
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
            Window.All<CheckBox>(f).First(c => c.Text.StartsWith("Take requests &online")).Checked = true;
            Window.All<TextBox>(f).First(t => t.AccessibleName?.StartsWith("Request server address") == true).Text = $"http://127.0.0.1:{servers.Web}/requests/";
            Window.All<TextBox>(f).First(t => t.AccessibleName == "Station name for the online request page").Text = "Test FM";
            Window.Press(f, "OK");
        });
        w.Menu("Tools/Remote control and requests...");
        Assert.True(w.Heard("Your request page has 2 songs.", 20_000), w.Said);
        string page = System.Text.RegularExpressions.Regex.Match(w.Said, @"Your request page is ready: (\S+)").Groups[1].Value;
        string sid = System.Text.RegularExpressions.Regex.Match(Http(w, new HttpRequestMessage(HttpMethod.Get, page)), "value=\"(\\w+)\">[^<]*Beta - Two").Groups[1].Value;
        Assert.Contains("has gone to the station", PostForm(w, page, ("sid", sid), ("name", "Ann")));
        Assert.True(w.Heard("Request from Ann: Beta - Two. It plays", 20_000), w.Said);
        Assert.Contains(w.Rows, r => r.Contains("Beta - Two (request from Ann)"));
    }
}
