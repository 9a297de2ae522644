/*
 * Serves a small HTTP/1.1 control and request site over a raw TcpListener. Start opens the port
 * and runs AcceptLoop on a background task. Each accepted connection is handled on its own task:
 * ReadRequest parses the bytes into a Req, Route picks a response by path, method and session
 * cookie, and Handle writes the headers and body and then closes the connection. Every call into
 * IRemoteHost goes through Ui, so host state is reached only through the onUi delegate the caller
 * supplies. Sessions and login failure times live in concurrent dictionaries shared by all
 * connection tasks.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace TalkCaster;

// What a listener can see and do. Everything is optional — a schedule with no
// fixed songs simply has nothing to show. UI-side implementations marshal to
// the window thread (the server runs on background threads), hence the Func.
public interface IRemoteHost
{
    RemoteStatus Status();
    List<SongRequest> Requests();
    /// <summary>
    /// approvedOnly is passed true by the listener request page and false by the control page
    /// search.
    /// </summary>
    List<Track> Search(string query, bool approvedOnly);
    string Do(string action);                 // play, next, stop, pause, automation, or connect
    string AddSong(string path, bool next);
    /// <summary>
    /// Receives the song path, the trimmed listener name (possibly empty) and the caller's IP
    /// address; the returned string is shown back to the listener.
    /// </summary>
    string Request(string path, string name, string ip);
    string AnswerRequest(int id, string how);  // next, end, or reject
    /// <summary>
    /// The index is a zero-based position in RemoteStatus.Upcoming, matching how the control page
    /// numbers its Remove buttons.
    /// </summary>
    string Remove(int index);
    /// <summary>
    /// i is a position in RemoteStatus.Carts; the control page offers only carts whose label is not
    /// empty.
    /// </summary>
    string PlayCart(int i);
}

/// <summary>
/// Snapshot passed from the host to the pages and serialized as-is for /api/status, so the property
/// names become the JSON field names.
/// </summary>
public sealed record RemoteStatus
{
    public string Station { get; init; } = "";
    public string NowPlaying { get; init; } = "Nothing is playing.";
    public string TimeLeft { get; init; } = "";
    public string Next { get; init; } = "";
    public string OnAir { get; init; } = "Off the air";
    public bool Automation { get; init; }
    public string Plan { get; init; } = "";
    public List<string> Upcoming { get; init; } = [];
    /// <summary>
    /// May hold empty strings, which the control page skips while keeping their positions as cart
    /// indexes.
    /// </summary>
    public List<string> Carts { get; init; } = [];
}

// A small password-protected web page for running the station from a phone:
// what is playing and what song is next, plus the usual transport buttons,
// the playlist, and simple searches. Listeners can request songs if the
// station allows them; the requests are answered on the control page.
//
// Security at a glance: a password is mandatory — requests are refused until
// one is set, and there is no password that means "open". Comparison is
// fixed-time; repeated wrong passwords from one address pause logins for five
// minutes; sessions live 30 days by a random cookie (in memory only — restart
// the program to log everyone out). Cookies are HttpOnly + SameSite=Strict.
// Bodies are read to Content-Length. Plain HTTP: anyone on the same network
// as the station can read the password and cookie, so use a long password on
// networks the station does not fully trust.
public sealed class RemoteServer : IDisposable
{
    private readonly Func<Func<object>, object> _onUi; // marshals to the window
    private readonly IRemoteHost _host;
    private readonly Settings _s;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Maps a hex session token to its expiry time; entries leave only at logout, and LoggedIn
    /// rejects any that have expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _sessions = new();
    /// <summary>
    /// Each list is locked while it is pruned or appended, because several connection tasks may
    /// share one address's list.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<DateTime>> _loginFails = new(); // ip → failure times
    /// <summary>
    /// Holds the message from the last failed Start and is cleared on success.
    /// </summary>
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Set only after the listener starts, and keeps its value after Stop.
    /// </summary>
    public int Port { get; private set; }
    public bool Running => _listener is not null;

    public RemoteServer(Settings s, IRemoteHost host, Func<Func<object>, object> onUi)
    { _s = s; _host = host; _onUi = onUi; }

    /// <summary>
    /// Wraps f so onUi receives and returns an object, then casts the result back to T.
    /// </summary>
    private T Ui<T>(Func<T> f) => (T)_onUi(() => f()!)!;

    public bool Start()
    {
        // Stopping first lets Start be called again to rebind without leaving the previous
        // listener open.
        Stop();
        try
        {
            // IPAddress.Any binds every IPv4 interface, so other devices on the network can reach
            // the page, not only this machine.
            var l = new TcpListener(IPAddress.Any, _s.RemotePort);
            l.Start();
            _listener = l;
            Port = _s.RemotePort;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The loop gets this listener and token as arguments, so a later Start that replaces
            // the fields does not redirect an older loop.
            _ = Task.Run(() => AcceptLoop(l, token));
            LastError = "";
            return true;
        }
        catch (Exception ex)
        {
            // Name the collision instead of printing the operating system's
            // bare "Only one usage of each socket address…".
            LastError = ex is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }
                ? $"Port {_s.RemotePort} is already in use by another program."
                : ex.Message;
            // The log keeps the system's own message, while LastError holds the friendlier one.
            Log.Write("Remote control could not start: " + ex.Message);
            _listener = null;
            return false;
        }
    }

    public void Stop()
    {
        // Cancelling ends the pending accept, which ends AcceptLoop.
        _cts?.Cancel();
        try { _listener?.Stop(); } catch (Exception) { }
        _listener = null;
    }

    public void Dispose() => Stop();

    /// <summary>Addresses to include in the network instructions for a given port.</summary>
    public static List<string> Addresses(int port)
    {
        var list = new List<string>();
        try
        {
            // Only non-loopback IPv4 addresses are listed, matching the IPv4-only listener. A
            // failing DNS lookup leaves just the localhost entry.
            foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
                if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    list.Add($"http://{a}:{port}/");
        }
        catch (Exception) { }
        // Added last, so the list is never empty.
        list.Add($"http://localhost:{port}/");
        return list;
    }

    // — HTTP ——————————————————————————————————————————————————————————————————

    private async Task AcceptLoop(TcpListener l, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient c;
            // Any failure, including cancellation by Stop, ends the loop instead of retrying.
            try { c = await l.AcceptTcpClientAsync(token); }
            catch (Exception) { break; }
            // Not awaited, so connections are served concurrently; Handle catches its own
            // exceptions.
            _ = Task.Run(() => Handle(c));
        }
    }

    /// <summary>
    /// Method is upper-cased and Path is percent-decoded without the query. Query and Form keys
    /// ignore case, and Cookies keep the first value of each name.
    /// </summary>
    private sealed record Req(string Method, string Path, Dictionary<string, string> Query,
                              Dictionary<string, string> Form, Dictionary<string, string> Cookies, string Ip);

    private async Task Handle(TcpClient c)
    {
        using (c)
        {
            try
            {
                c.ReceiveTimeout = 10_000;
                // Asynchronous reads ignore ReceiveTimeout, so a request not done in 10 s is closed.
                using var idle = new CancellationTokenSource(10_000);
                // Closing the client makes any pending read or write throw, and the catch below
                // logs it.
                idle.Token.Register(c.Close);
                var stream = c.GetStream();
                // Only the address is kept; it keys the login limit and is passed along with song
                // requests.
                var req = await ReadRequest(stream, ((IPEndPoint)c.Client.RemoteEndPoint!).Address.ToString());
                // null means no complete header arrived or the request line had fewer than two
                // parts; the connection then closes with no reply.
                if (req is null) return;
                var (status, contentType, body, extraHeaders) = Route(req);
                var bodyBytes = Encoding.UTF8.GetBytes(body);
                var head = new StringBuilder();
                // One response per connection: Connection: close plus an exact Content-Length
                // tells the browser where the response ends.
                head.Append($"HTTP/1.1 {status}\r\nContent-Type: {contentType}; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n");
                head.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\n");
                foreach (var h in extraHeaders) head.Append(h).Append("\r\n");
                head.Append("\r\n");
                // Headers are encoded as ASCII and the body as UTF-8, so Content-Length counts
                // bytes, not characters: "é" counts as 2.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
                await stream.WriteAsync(bodyBytes);
            }
            catch (Exception ex) { Log.Write("Remote control: " + ex.Message); }
        }
    }

    private static async Task<Req?> ReadRequest(NetworkStream s, string ip)
    {
        // One 64 KiB buffer holds both the headers and the body, and reading stops once it is
        // full.
        var buf = new byte[65536];
        int got = 0, headerEnd = -1;
        while (got < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(got));
            if (n == 0) break;
            got += n;
            // Searches from the start each time, so the separator is found even when it spans two
            // reads.
            headerEnd = IndexOf(buf, got, "\r\n\r\n"u8);
            if (headerEnd >= 0) break;
        }
        if (headerEnd < 0) return null;
        var head = Encoding.ASCII.GetString(buf, 0, headerEnd).Split("\r\n");
        var first = head[0].Split(' ');
        if (first.Length < 2) return null;
        // Header names ignore case. For a repeated name the first value wins, and lines without a
        // colon are dropped.
        var headers = head.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                          .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        // A missing or unreadable Content-Length means no body. Larger values are cut, e.g. 50000
        // becomes 32768, and a negative value yields an empty body through the Math.Max below.
        int len = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var n2) ? Math.Min(n2, 32768) : 0;
        int bodyStart = headerEnd + 4;
        // Reads until len body bytes are present, the client closes, or the buffer is full; body
        // bytes that arrived with the headers already count.
        while (got - bodyStart < len && got < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(got));
            if (n == 0) break;
            got += n;
        }
        // Takes at most len bytes, so anything after the declared body is ignored; if fewer
        // arrived, whatever came is used.
        var body = Encoding.UTF8.GetString(buf, bodyStart, Math.Max(0, Math.Min(len, got - bodyStart)));
        var target = first[1];
        int q = target.IndexOf('?');
        // For GET /?q=a%20b the path is "/" and the query string is "q=a%20b".
        string path = q >= 0 ? target[..q] : target;
        return new Req(
            first[0].ToUpperInvariant(),
            Uri.UnescapeDataString(path),
            ParseForm(q >= 0 ? target[(q + 1)..] : ""),
            ParseForm(body),
            (headers.GetValueOrDefault("Cookie") ?? "").Split(';').Select(p => p.Split('=', 2))
                    .Where(p => p.Length == 2).GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim()),
            ip);
    }

    private static int IndexOf(byte[] b, int len, ReadOnlySpan<byte> what)
    {
        // Limits the search to the bytes actually read, so unused buffer space is not searched.
        var span = b.AsSpan(0, len);
        return span.IndexOf(what);
    }

    /// <summary>
    /// Decodes application/x-www-form-urlencoded text. '+' becomes a space before percent-decoding,
    /// so "a+b%2B" gives "a b+". A key without '=' maps to "", later duplicates overwrite earlier
    /// ones, and a pair that fails to decode is skipped.
    /// </summary>
    private static Dictionary<string, string> ParseForm(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = p.Split('=', 2);
            string Dec(string v) => Uri.UnescapeDataString(v.Replace('+', ' '));
            try { d[Dec(kv[0])] = kv.Length > 1 ? Dec(kv[1]) : ""; } catch (Exception) { }
        }
        return d;
    }

    /// <summary>
    /// Applied to every host-supplied or user-supplied string placed in page text or attribute
    /// values.
    /// </summary>
    private static string H(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// Requires a tc cookie that names a known session whose expiry is still ahead.
    /// </summary>
    private bool LoggedIn(Req r)
        => r.Cookies.TryGetValue("tc", out var t) && _sessions.TryGetValue(t, out var exp) && exp > DateTime.Now;

    private (string Status, string ContentType, string Body, List<string> ExtraHeaders) Route(Req r)
    {
        var noHdrs = new List<string>();
        // The public request page is deliberately separate from the station
        // password: it can only add to a schedule's Request pool, and only
        // when that schedule chooses to accept requests.
        if (r.Path == "/request" || r.Path == "/request/")
        {
            // Read on every request, so changes to the setting take effect without restarting the
            // server.
            if (!_s.RequestsEnabled)
                return ("200 OK", "text/html", Page("Requests", "<h1>Requests</h1><p>Requests are closed right now.</p>"), noHdrs);
            return ("200 OK", "text/html", RequestPage(r), noHdrs);
        }

        if (r.Path == "/login" && r.Method == "POST")
        {
            var fails = _loginFails.GetOrAdd(r.Ip, _ => []);
            // Failure times older than five minutes are dropped first, which makes the limit a
            // sliding window: after five failures within five minutes, further tries are refused
            // until the oldest one ages out. Refused tries add no new failures.
            lock (fails) fails.RemoveAll(t => DateTime.Now - t > TimeSpan.FromMinutes(5));
            if (fails.Count >= 5)
                return ("200 OK", "text/html", LoginPage("Too many wrong passwords. Wait 5 minutes and try again."), noHdrs);
            var pw = _s.RemotePassword;
            // An empty stored password never matches, so nobody can log in until one is set.
            if (pw.Length > 0 && FixedEquals(r.Form.GetValueOrDefault("password") ?? "", pw))
            {
                // 24 random bytes become a 48-character hex token.
                var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
                // A successful login leaves this address's failure list as it is.
                _sessions[token] = DateTime.Now.AddDays(30);
                return ("303 See Other", "text/plain", "",
                    ["Set-Cookie: tc=" + token + "; Path=/; HttpOnly; SameSite=Strict; Max-Age=2592000", "Location: /"]);
            }
            lock (fails) fails.Add(DateTime.Now);
            return ("200 OK", "text/html", LoginPage("That password isn't right."), noHdrs);
        }
        if (r.Path == "/logout")
        {
            if (r.Cookies.TryGetValue("tc", out var t)) _sessions.TryRemove(t, out _);
            // Max-Age=0 tells the browser to drop the cookie.
            return ("303 See Other", "text/plain", "", ["Set-Cookie: tc=; Path=/; Max-Age=0", "Location: /"]);
        }
        // Every path below needs a session; an unknown path falls through to the control page.
        if (!LoggedIn(r))
        {
            // The JSON endpoint answers 401 instead of returning a login page, so a script can
            // tell what happened.
            if (r.Path == "/api/status") return ("401 Unauthorized", "application/json", "{\"error\":\"log in first\"}", noHdrs);
            return ("200 OK", "text/html", LoginPage(_s.RemotePassword.Length == 0
                ? "Remote control has no password yet. Set one in TalkCaster: Tools, Remote control and requests." : ""), noHdrs);
        }

        if (r.Path == "/api/status")
            return ("200 OK", "application/json",
                JsonSerializer.Serialize(Ui(_host.Status)), noHdrs);

        // Handles one instruction per POST, checked in this order: action, add, remove, cart,
        // request. A non-numeric index falls through to "Nothing was done."
        if (r.Method == "POST" && r.Path == "/do")
        {
            var f = r.Form;
            string msg;
            if (f.TryGetValue("action", out var action))
                msg = Ui(() => _host.Do(action));
            else if (f.TryGetValue("add", out var add))
                msg = Ui(() => _host.AddSong(add, f.GetValueOrDefault("where") == "next"));
            else if (f.TryGetValue("remove", out var rs) && int.TryParse(rs, out var idx))
                msg = Ui(() => _host.Remove(idx));
            else if (f.TryGetValue("cart", out var cs) && int.TryParse(cs, out var ci))
                msg = Ui(() => _host.PlayCart(ci));
            else if (f.TryGetValue("request", out var rid) && int.TryParse(rid, out var ri))
                msg = Ui(() => _host.AnswerRequest(ri, f.GetValueOrDefault("how") ?? ""));
            else msg = "Nothing was done.";
            // Post/redirect/get: the result reaches the control page through msg, so reloading the
            // page does not resend the form.
            return ("303 See Other", "text/plain", "", ["Location: /?msg=" + Uri.EscapeDataString(msg)]);
        }

        return ("200 OK", "text/html", ControlPage(r), noHdrs);
    }

    /// <summary>
    /// Inputs of different lengths compare false; for equal lengths the running time does not
    /// depend on the contents.
    /// </summary>
    private static bool FixedEquals(string a, string b)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    // — pages ————————————————————————————————————————————————————————————————

    private static string Page(string title, string body) =>
        "<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
        "<title>" + H(title) + "</title>" +
        "<style>body{font-family:sans-serif;max-width:50em;margin:1em auto;padding:0 1em;line-height:1.5}" +
        "button,input{font-size:1em;margin:.2em}li{margin:.3em 0}form.inline{display:inline}</style></head><body>" + body + "</body></html>";

    /// <summary>
    /// Links to the request page only while requests are enabled.
    /// </summary>
    private string LoginPage(string message) => Page("TalkCaster remote control",
        "<h1>TalkCaster remote control</h1>" +
        (message.Length > 0 ? "<p role=\"alert\">" + H(message) + "</p>" : "") +
        "<form method=\"post\" action=\"/login\"><label for=\"pw\">Password</label> " +
        "<input id=\"pw\" name=\"password\" type=\"password\" autocomplete=\"current-password\" autofocus> " +
        "<button type=\"submit\">Log in</button></form>" +
        (_s.RequestsEnabled ? "<p><a href=\"/request\">Request a song</a></p>" : ""));

    private string ControlPage(Req r)
    {
        // Status and Requests are fetched in separate Ui calls, so they may reflect slightly
        // different moments.
        var st = Ui(_host.Status);
        var b = new StringBuilder();
        b.Append("<h1>TalkCaster remote control</h1>");
        if (r.Query.TryGetValue("msg", out var msg) && msg.Length > 0)
            b.Append($"<p role=\"status\">{H(msg)}</p>");
        b.Append("<p><a href=\"/\">Refresh</a> | <a href=\"/logout\">Log out</a></p>");

        b.Append("<h2>Now playing</h2>");
        b.Append($"<p>{H(st.NowPlaying)}{(st.TimeLeft.Length > 0 ? ", " + H(st.TimeLeft) : "")}</p>");
        b.Append($"<p>Next: {H(st.Next)}</p>");
        b.Append($"<p>On the air: {H(st.OnAir)}</p>");
        b.Append($"<p>Automation {(st.Automation ? "on" : "off")}{(st.Plan.Length > 0 ? ", hour plan " + H(st.Plan) : "")}.</p>");

        b.Append("<h2>Controls</h2><form method=\"post\" action=\"/do\">");
        // These values are passed unchanged to IRemoteHost.Do.
        foreach (var (act, label) in new[] { ("play", "Play"), ("next", "Next song"), ("stop", "Stop"), ("pause", "Pause or resume"), ("automation", "Automation on or off"), ("connect", "Connect or disconnect the encoders") })
            b.Append($"<button type=\"submit\" name=\"action\" value=\"{act}\">{label}</button> ");
        b.Append("</form>");

        var reqs = Ui(_host.Requests);
        b.Append($"<h2>Requests waiting ({reqs.Count})</h2>");
        if (reqs.Count == 0)
            b.Append("<p>No requests waiting.</p>");
        else
        {
            b.Append("<ul>");
            foreach (var item in reqs)
                b.Append($"<li>{H(item.ToString())} " +
                    $"<form class=\"inline\" method=\"post\" action=\"/do\"><input type=\"hidden\" name=\"request\" value=\"{item.Id}\">" +
                    "<button name=\"how\" value=\"next\">Play next</button>" +
                    "<button name=\"how\" value=\"end\">Add to the end</button>" +
                    "<button name=\"how\" value=\"reject\">Turn down</button></form></li>");
            b.Append("</ul>");
        }

        b.Append("<h2>Coming up</h2>");
        if (st.Upcoming.Count == 0)
            b.Append("<p>Nothing in the playlist after this song.</p>");
        else
        {
            b.Append("<ol>");
            // The loop index i becomes the remove value, a zero-based position in Upcoming at the
            // time the page is drawn.
            for (int i = 0; i < st.Upcoming.Count; i++)
                b.Append($"<li>{H(st.Upcoming[i])} <form class=\"inline\" method=\"post\" action=\"/do\">" +
                         $"<button name=\"remove\" value=\"{i}\" aria-label=\"Remove {H(st.Upcoming[i])}\">Remove</button></form></li>");
            b.Append("</ol>");
        }

        b.Append("<h2>Find songs</h2><form method=\"get\" action=\"/\"><label for=\"q\">Search for</label> " +
                 "<input id=\"q\" name=\"q\" value=\"" + H(r.Query.GetValueOrDefault("q") ?? "") + "\"> " +
                 "<button type=\"submit\">Search</button></form>");
        // A query of only whitespace runs no search.
        if (r.Query.TryGetValue("q", out var q) && q.Trim().Length > 0)
        {
            // Staff search the whole library. The listener page asks for approved songs
            // only.
            var found = Ui(() => _host.Search(q, false));
            b.Append($"<h3>{found.Count} found</h3><ul>");
            // Shows at most 50 results, while the heading reports the full count.
            foreach (var t in found.Take(50))
                b.Append($"<li>{H(t.ToString())} " +
                         $"<form class=\"inline\" method=\"post\" action=\"/do\"><input type=\"hidden\" name=\"add\" value=\"{H(t.Path)}\">" +
                         "<button name=\"where\" value=\"next\">Play next</button>" +
                         "<button name=\"where\" value=\"end\">Add to the end</button></form></li>");
            b.Append("</ul>");
        }

        // The section appears only if at least one cart has a label.
        if (st.Carts.Any(c => c.Length > 0))
        {
            b.Append("<h2>Jingles</h2><form method=\"post\" action=\"/do\">");
            for (int i = 0; i < st.Carts.Count; i++)
                if (st.Carts[i].Length > 0) b.Append($"<button name=\"cart\" value=\"{i}\">{H(st.Carts[i])}</button> ");
            b.Append("</form>");
        }
        return Page("TalkCaster remote control", b.ToString());
    }

    private string RequestPage(Req r)
    {
        var b = new StringBuilder();
        // Only the station name is read from the status snapshot.
        var station = Ui(() => _host.Status().Station);
        b.Append($"<h1>Request a song{(station.Length > 0 ? " on " + H(station) : "")}</h1>");

        // A POST with a song field files a request; the page is then redrawn with the same name
        // and search, so the listener can request again.
        if (r.Method == "POST" && r.Form.TryGetValue("song", out var song))
        {
            var answer = Ui(() => _host.Request(song, (r.Form.GetValueOrDefault("name") ?? "").Trim(), r.Ip));
            b.Append($"<p role=\"alert\">{H(answer)}</p>");
        }

        // After a POST the name comes from the form, otherwise from the query.
        var name = r.Form.GetValueOrDefault("name") ?? r.Query.GetValueOrDefault("name") ?? "";
        var q = r.Query.GetValueOrDefault("q") ?? "";
        b.Append("<form method=\"get\" action=\"/request\"><p><label for=\"name\">Your name (optional)</label> <input id=\"name\" name=\"name\" value=\"" + H(name) + "\" maxlength=\"40\"></p>" +
                 "<p><label for=\"q\">Search for an artist or song</label> <input id=\"q\" name=\"q\" value=\"" + H(q) + "\"> <button type=\"submit\">Search</button></p></form>");
        if (q.Trim().Length > 0)
        {
            var found = Ui(() => _host.Search(q, true));
            b.Append($"<h2>{found.Count} found</h2>");
            if (found.Count > 0)
            {
                b.Append("<ul>");
                foreach (var t in found.Take(50))
                    b.Append($"<li>{H(t.Display)} " +
                             $"<form class=\"inline\" method=\"post\" action=\"/request?q={Uri.EscapeDataString(q)}\">" +
                             "<input type=\"hidden\" name=\"song\" value=\"" + H(t.Path) + "\">" +
                             "<input type=\"hidden\" name=\"name\" value=\"" + H(name) + "\">" +
                             "<button type=\"submit\" aria-label=\"Request " + H(t.Display) + "\">Request</button></form></li>");
                b.Append("</ul>");
            }
        }
        return Page("Request a song", b.ToString());
    }
}
