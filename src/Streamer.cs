using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using NAudio.Lame;
using NAudio.Wave;

namespace TalkCaster;

/// <summary>
/// Reconnecting also covers the wait between attempts.
/// </summary>
public enum StreamState { Off, Connecting, OnAir, Reconnecting }

/// <summary>Sends the live audio to one Icecast or SHOUTcast server: a TCP connection with a server-specific
/// login, then the encoded audio. Owns its own task; the microphone just Feed()s it. It reconnects if the
/// server drops, unless reconnecting is off or the server refused for good.</summary>
public sealed class Streamer : IDisposable
{
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Each buffer is one recorder callback's worth of interleaved stereo floats.
    /// </summary>
    private readonly ConcurrentQueue<float[]> _queue = new();
    private readonly SemaphoreSlim _ready = new(0);
    /// <summary>
    /// Mirrors the queue length so Feed can check the cap with one read. Every enqueue and dequeue
    /// pairs with an Interlocked change.
    /// </summary>
    private int _queued;
    private CancellationTokenSource? _cts;
    private BroadcastSettings? _settings;
    /// <summary>
    /// Written by the sending task and read by the microphone thread in Feed.
    /// </summary>
    private volatile StreamState _state = StreamState.Off;
    private string _lastTitle = "";

    public StreamState State => _state;
    public DateTime OnAirSince { get; private set; }

    /// <summary>Why we're off the air or having trouble, in plain words.</summary>
    public string LastError { get; private set; } = "";
    public BroadcastSettings? Settings => _settings;

    public event Action<StreamState, string>? Changed;

    public Streamer(SynchronizationContext ui) => _ui = ui;

    /// <summary>Called from the microphone's thread with whatever the recorder gave us.</summary>
    public void Feed(float[] buffer, int offset, int count)
    {
        // Nothing queues while connecting, so the queue only holds audio for the current
        // connection or leftovers that Drain clears.
        if (_state != StreamState.OnAir || count <= 0) return;
        // At most 100 buffers wait. Past that, new audio is dropped and the older audio is kept.
        if (Volatile.Read(ref _queued) > 100) return; // the internet can't keep up: don't pile up talk in memory
        // Copied because the sending task reads it later on another thread, after Feed has
        // returned.
        var copy = new float[count];
        Array.Copy(buffer, offset, copy, 0, count);
        _queue.Enqueue(copy);
        Interlocked.Increment(ref _queued);
        _ready.Release();
    }

    public void Start(BroadcastSettings s)
    {
        // Only one send loop runs per Streamer. The old loop stops on its own cancelled token.
        Stop(say: false);
        _settings = s;
        // The token is captured here, so a later Start that replaces _cts doesn't affect this
        // loop.
        var token = (_cts = new CancellationTokenSource()).Token;
        _ = Task.Run(() => RunAsync(s, token));
    }

    public void Stop(bool say = true)
    {
        var cts = _cts; _cts = null;
        if (cts is null) return;
        cts.Cancel();
        SetState(StreamState.Off, say ? "Off the air. Disconnected." : "");
    }

    private void SetState(StreamState state, string say)
    {
        _state = state;
        if (state == StreamState.OnAir) OnAirSince = DateTime.Now;
        // Changed handlers run on the UI thread. State and message are captured now, so each post
        // reports its own values.
        _ui.Post(_ => Changed?.Invoke(state, say), null);
    }

    private async Task RunAsync(BroadcastSettings s, CancellationToken token)
    {
        // Picks Connecting over Reconnecting, and "Could not connect" over "Off the air".
        bool first = true;
        while (!token.IsCancellationRequested)
        {
            SetState(first ? StreamState.Connecting : StreamState.Reconnecting,
                first ? "Connecting to " + s.Host + "." : "Trying to connect again.");
            try
            {
                using var client = await ConnectAsync(s, token);
                var stream = client.GetStream();
                // A server that stops reading makes a write fail after 15 s. That ends up in the
                // reconnect path.
                stream.WriteTimeout = 15000;
                Drain();
                SetState(StreamState.OnAir, "On the air.");
                LastError = "";
                if (_lastTitle.Length > 0) _ = SendTitleAsync(_lastTitle);
                first = false;
                int channels = s.Mono ? 1 : 2;
                // 44100 Hz, 16-bit matches what Put writes and the ice-samplerate header.
                using var mp3 = s.Codec == AudioCodec.Mp3 ? new LameMP3FileWriter(stream, new WaveFormat(AudioEngine.Rate, 16, channels), s.Bitrate) : null;
                // The other codecs go through an external encoder. If it dies, this attempt fails like a
                // dropped connection and the next attempt builds a new one.
                using var external = mp3 is null ? new ExternalEncoder(s, stream, token) : null;
                byte[] buf = Array.Empty<byte>();
                while (!token.IsCancellationRequested)
                {
                    if (external is { Output.IsCompleted: true })
                        await external.Output; // the encoder died: this attempt fails, the next one builds another
                    // The 5 s limit brings the loop back to check for encoder death and
                    // cancellation even when no audio arrives.
                    if (await _ready.WaitAsync(5000, token) && _queue.TryDequeue(out var v))
                    {
                        Interlocked.Decrement(ref _queued);
                        // For example, 882 floats make 441 frames: 1764 bytes in stereo, 882 in
                        // mono. An odd trailing float is ignored.
                        int frames = v.Length / 2, n = frames * channels * 2;
                        // The buffer only grows and is reused between chunks.
                        if (buf.Length < n) buf = new byte[n];
                        for (int i = 0, o = 0; i < frames; i++)
                            o = channels == 1 ? Put(buf, o, (v[i * 2] + v[i * 2 + 1]) * .5f) : Put(buf, Put(buf, o, v[i * 2]), v[i * 2 + 1]);
                        if (mp3 is not null)
                        {
                            mp3.Write(buf, 0, n);
                        }
                        else
                        {
                            var encode = external!.Input.WriteAsync(buf.AsMemory(0, n), token).AsTask();
                            if (await Task.WhenAny(encode, external.Output) == external.Output)
                                await external.Output; // encoder died: don't block forever pushing PCM at a pipe nobody reads
                            await encode;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Stop has already reported Off, so the error isn't shown over it.
                if (token.IsCancellationRequested) return;
                LastError = ex is IOException or SocketException ? "The connection was lost." : ex.Message;
                if (ex is ServerRefusedException) LastError = ex.Message;
                Log.Write("Broadcast to " + s.Where + ": " + ex.Message);
                // A permanent refusal, such as a bad password or a missing mount, can't be fixed
                // by retrying.
                if (!s.Reconnect || ex is ServerRefusedException r && r.Permanent)
                {
                    // With _cts cleared, a later Stop finds nothing to cancel and posts no second
                    // Off.
                    _cts = null;
                    SetState(StreamState.Off, (first ? "Could not connect. " : "Off the air. ") + LastError);
                    break;
                }
                SetState(StreamState.Reconnecting, (first ? "Could not connect. " : "Off the air. ") + LastError + " Trying again in 5 seconds.");
                first = false;
                // Stop cuts the 5 s wait short.
                try { await Task.Delay(5000, token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Shared by all title updates. Each request gives up after 10 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>A failure the server gave a definite answer on. Permanent ones stop the reconnecting,
    /// because reconnecting can't fix them.</summary>
    private sealed class ServerRefusedException(string message, bool permanent)
        : Exception(message)
    { public bool Permanent { get; } = permanent; }

    private static int Put(byte[] b, int o, float v)
    {
        // Scales to 16-bit little-endian and clamps overshoot: 1.2f gives 39320, which is stored
        // as 32767.
        short s = (short)Math.Clamp((int)(v * 32767f), short.MinValue, short.MaxValue);
        b[o] = (byte)s;
        b[o + 1] = (byte)(s >> 8);
        return o + 2;
    }

    /// <summary>Throw away audio left over from a previous connection: the microphone's format may have changed.</summary>
    private void Drain()
    {
        while (_queue.TryDequeue(out _)) Interlocked.Decrement(ref _queued);
        while (_ready.CurrentCount > 0) _ready.Wait(0);
    }

    /// <summary>
    /// HTTP Basic credentials: base64 of "username:password".
    /// </summary>
    private static string Auth(BroadcastSettings s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s.Username + ":" + s.Password));

    /// <summary>A header value may not contain line breaks.</summary>
    private static string Clean(string v) => v.Replace("\r", " ").Replace("\n", " ").Trim();

    private static async Task<TcpClient> ConnectAsync(BroadcastSettings s, CancellationToken token)
    {
        // Turns off Nagle's delay, so small audio writes go out at once.
        var client = new TcpClient { NoDelay = true };
        int port = s.SourcePort;
        try
        {
            // The linked source caps the connect at 10 s. The outer token tells a timeout apart
            // from Stop.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(10000);
                try { await client.ConnectAsync(s.Host.Trim(), port, timeout.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                { throw new ServerRefusedException($"{s.Host} did not answer on port {port}.", false); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.HostNotFound)
                { throw new ServerRefusedException("The server name " + s.Host + " was not found.", false); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
                { throw new ServerRefusedException($"{s.Host} refused the connection on port {port}. Is the port right?", false); }
            }
            var stream = client.GetStream();
            // If the server accepted the connection but says nothing, don't cling to it forever.
            stream.ReadTimeout = 10000;
            if (s.IsShoutcast)
            {
                await ShoutcastLoginAsync(stream, s, token);
                return client;
            }
            int channels = s.Mono ? 1 : 2;
            var requestBuilder = new StringBuilder();
            requestBuilder.Append($"SOURCE {s.MountPath} HTTP/1.0\r\n");
            requestBuilder.Append($"Authorization: Basic {Auth(s)}\r\n");
            // Only the part of the product version before any '+' is sent.
            requestBuilder.Append("User-Agent: TalkCaster/" + System.Windows.Forms.Application.ProductVersion.Split('+')[0] + "\r\n");
            requestBuilder.Append($"Content-Type: {s.ContentType}\r\n");
            if (s.StationName.Length > 0) requestBuilder.Append($"Ice-Name: {Clean(s.StationName)}\r\n");
            if (s.Genre.Length > 0) requestBuilder.Append($"Ice-Genre: {Clean(s.Genre)}\r\n");
            if (s.Description.Length > 0) requestBuilder.Append($"Ice-Description: {Clean(s.Description)}\r\n");
            if (s.Url.Length > 0) requestBuilder.Append($"Ice-URL: {Clean(s.Url)}\r\n");
            requestBuilder.Append($"Ice-Public: {(s.Public ? 1 : 0)}\r\n"); // 0 hides the station from the server's stream directory
            requestBuilder.Append($"Ice-Audio-Info: ice-samplerate={AudioEngine.Rate};ice-bitrate={s.Bitrate};ice-channels={channels}\r\n");
            requestBuilder.Append("\r\n");
            await stream.WriteAsync(Encoding.UTF8.GetBytes(requestBuilder.ToString()), token);
            string answer = await ReadAnswerAsync(stream, false, token);
            string firstLine = answer.Split('\n')[0].Trim();
            Log.Write("Server answered: " + firstLine);
            var parts = firstLine.Split(' ', 3);
            // From "HTTP/1.0 200 OK", parts[1] is "200". A line with no number gives 0.
            int status = parts.Length >= 2 && int.TryParse(parts[1], out var code) ? code : 0;
            if (status == 200 || firstLine.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return client;
            // 401 and 404 are permanent. 403 is retried, since the mount may free up once another
            // source leaves.
            throw status switch
            {
                401 => new ServerRefusedException("The server refused the username or password.", true),
                403 => new ServerRefusedException("The server refused: someone may already be live on that mount point, or it isn't allowed. " + (parts.Length > 2 ? parts[2] : ""), false),
                404 => new ServerRefusedException("The server said that mount point doesn't exist.", true),
                0 when answer.Length == 0 => new ServerRefusedException("The server closed the connection without answering. Check the port and the password.", false),
                _ => new ServerRefusedException("The server answered: " + firstLine, false),
            };
        }
        catch
        {
            // The caller owns the client only on success, so it's closed on every failure.
            client.Dispose();
            throw;
        }
    }

    /// <summary>SHOUTcast login: the password on its own line, an "OK" answer, then a block of "name:value"
    /// headers ending in a blank line.</summary>
    private static async Task ShoutcastLoginAsync(NetworkStream stream, BroadcastSettings s, CancellationToken token)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(s.Password + "\r\n"), token);
        string answer = (await ReadAnswerAsync(stream, true, token)).Trim();
        Log.Write("SHOUTcast server answered: " + answer);
        if (!answer.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
            throw answer.Length == 0 ? new ServerRefusedException("The server closed the connection without answering. Check the port and the password.", false)
                : answer.Contains("password", StringComparison.OrdinalIgnoreCase) ? new ServerRefusedException("The server refused the password.", true)
                : new ServerRefusedException("The server answered: " + answer, false);
        var b = new StringBuilder();
        b.Append($"content-type:{s.ContentType}\r\n");
        b.Append($"icy-name:{Clean(s.StationName)}\r\n");
        b.Append($"icy-genre:{Clean(s.Genre)}\r\n");
        b.Append($"icy-url:{Clean(s.Url)}\r\n");
        b.Append($"icy-pub:{(s.Public ? 1 : 0)}\r\n");
        b.Append($"icy-br:{s.Bitrate}\r\n");
        b.Append("\r\n"); // end of headers
        await stream.WriteAsync(Encoding.UTF8.GetBytes(b.ToString()), token);
    }

    /// <summary>Reads the server's answer until a blank line (the standard HTTP/Icecast login reply), capped so a silent
    /// server can't feed us forever. SHOUTcast's answer is one line, so it stops there instead (firstLineOnly).</summary>
    private static async Task<string> ReadAnswerAsync(NetworkStream stream, bool firstLineOnly, CancellationToken token)
    {
        var answer = new StringBuilder();
        // Reads one byte at a time, so nothing past the answer is taken off the stream.
        var one = new byte[1];
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(10000);
        while (answer.Length < 8192)
        {
            int n;
            try { n = await stream.ReadAsync(one, timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { throw new ServerRefusedException("The server didn't answer the login.", false); }
            // Some servers reset the connection the instant they refuse, without sending the answer.
            catch (IOException) when (answer.Length == 0)
            { break; }
            if (n == 0) break;
            // Each byte becomes one char. That's enough to read the status line.
            answer.Append((char)one[0]);
            if (firstLineOnly && one[0] == (byte)'\n') break;
            string text = answer.ToString();
            if (text.EndsWith("\r\n\r\n") || text.EndsWith("\n\n")) break;
        }
        return answer.ToString();
    }

    /// <summary>Whether the server accepts the login: connect and say who you are, then stop.</summary>
    public static async Task<(bool ok, string message)> TestAsync(BroadcastSettings s)
    {
        try
        {
            // Disposing right after the login ends the test connection. The 10 s timeouts bound
            // the wait.
            using var client = await ConnectAsync(s, CancellationToken.None);
            return (true, "The server at " + s.Where + " accepted the login. You're ready to go on the air.");
        }
        catch (Exception ex)
        { return (false, ex is SocketException or IOException ? $"Could not reach {s.Host} on port {s.SourcePort}: {ex.Message}" : ex.Message); }
    }

    /// <summary>Tell the server what's playing. Icecast: /admin/metadata on this mount (same login as the source);
    /// SHOUTcast: admin.cgi with mode=updinfo. Best effort.</summary>
    public void SetTitle(string title)
    {
        // Remembered even off the air, so the next connection sends it.
        _lastTitle = title;
        if (_state == StreamState.OnAir) _ = SendTitleAsync(title);
    }

    private async Task SendTitleAsync(string title)
    {
        // Takes a copy of _settings first, so a concurrent Start doesn't change it mid-request.
        var s = _settings; if (s is null || !s.SendTitles) return;
        try
        {
            // Goes to the public Port, not SourcePort. SHOUTcast carries the password in the query
            // string; Icecast uses Basic auth.
            using var req = s.IsShoutcast
                ? new HttpRequestMessage(HttpMethod.Get, $"http://{s.Host.Trim()}:{s.Port}/admin.cgi?pass={Uri.EscapeDataString(s.Password)}&mode=updinfo&song={Uri.EscapeDataString(title)}")
                : new HttpRequestMessage(HttpMethod.Get, $"http://{s.Host.Trim()}:{s.Port}/admin/metadata?mount={Uri.EscapeDataString(s.MountPath)}&mode=updinfo&song={Uri.EscapeDataString(title)}");
            if (s.IsShoutcast) req.Headers.UserAgent.ParseAdd("Mozilla/5.0 (compatible; TalkCaster)");
            else
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Auth(s)); // same account as the source
                req.Headers.UserAgent.ParseAdd("TalkCaster");
            }
            using var response = await Http.SendAsync(req);
            if (!response.IsSuccessStatusCode) Log.Write($"Song title not accepted by {s.Name}: {(int)response.StatusCode}");
        }
        catch (Exception ex) { Log.Write("Song title could not be sent to " + s.Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Cancels the send loop without posting a message.
    /// </summary>
    public void Dispose() => Stop(say: false);
}
