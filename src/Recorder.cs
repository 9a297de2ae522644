using System.Collections.Concurrent;
using NAudio.Lame;
using NAudio.Wave;

namespace TalkCaster;

/// <summary>
/// Feed runs on the audio thread and only queues samples; a background task encodes them into one
/// MP3 at a time.
/// </summary>
public sealed class Recorder : IDisposable
{
    private readonly ConcurrentQueue<float[]> _queue = new();
    private readonly SemaphoreSlim _ready = new(0);
    private volatile bool _on;
    private CancellationTokenSource? _cts;
    private Task? _writer;

    public bool Recording => _on;
    public bool Automatic { get; private set; }
    public DateTime Since { get; private set; }
    public string FilePath { get; private set; } = "";
    public string ShowName { get; private set; } = "";
    public string LastError { get; private set; } = "";
    public event Action<string>? Failed;

    /// <summary>Where shows are kept when nothing else is chosen.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TalkCaster", "Shows");

    /// <summary>A show name usable as part of a file name.</summary>
    public static string SafeName(string name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        string s = new(name.Select(c => bad.Contains(c) ? ' ' : c).ToArray());
        s = s.Trim().TrimEnd('.');
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // An empty result falls back to "My show". Cutting at 80 characters can leave a trailing
        // space, hence the second Trim.
        return s.Length == 0 ? "My show" : s.Length > 80 ? s[..80].Trim() : s;
    }

    /// <summary>A file that does not exist yet, named after the show and the time its recording began.</summary>
    public static string MakePath(string root, string showName, DateTime start)
    {
        string safe = SafeName(showName);
        string folder = Path.Combine(string.IsNullOrWhiteSpace(root) ? DefaultFolder : root, safe);
        Directory.CreateDirectory(folder);
        // The invariant culture keeps AM/PM in English. A dot replaces the colon, which file names
        // cannot contain, so 9:05 PM becomes "9.05 PM".
        string stamp = $"{safe} - {start:yyyy-MM-dd} {start.ToString("h.mm tt", System.Globalization.CultureInfo.InvariantCulture)}";
        string path = Path.Combine(folder, stamp + ".mp3");
        // The unnumbered name counts as the first, so numbering starts at (2).
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stamp} ({n}).mp3");
        return path;
    }

    public void Start(string root, string showName, int bitrate, bool automatic, string station = "")
    {
        if (_on) return;
        DateTime now = DateTime.Now;
        string path = MakePath(root, showName, now);
        // The details travel inside the file: any player shows the show's name and who it was by.
        var tags = new ID3TagData
        {
            Title = $"{showName} - {now:dddd, MMMM d, yyyy}",
            Artist = station.Length > 0 ? station : showName,
            Album = showName,
            Year = now.Year.ToString(),
            Comment = "Recorded with TalkCaster",
            Genre = "Radio",
        };
        // CreateNew fails rather than overwrite if the file appears after MakePath checked. Other
        // programs may read it while recording.
        var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        LameMP3FileWriter mp3;
        try
        {
            // This format must match Write: 16-bit stereo at 44100 Hz, so the samples fed in are
            // read as interleaved stereo at that rate.
            mp3 = new LameMP3FileWriter(file, new WaveFormat(AudioEngine.Rate, 16, 2), bitrate, tags);
        }
        catch
        {
            // Write never starts here, so nothing else would close the stream.
            file.Dispose();
            throw;
        }
        // A new file never starts with audio queued for an earlier one.
        while (_queue.TryDequeue(out _)) { }
        FilePath = path;
        ShowName = showName;
        Since = now;
        Automatic = automatic;
        LastError = "";
        // The writer keeps its own token, so clearing _cts in Stop cannot swap it.
        var cts = _cts = new CancellationTokenSource();
        _on = true;
        _writer = Task.Run(() => Write(mp3, file, cts.Token));
    }

    /// <summary>Called from the audio thread, so it must not block: it copies and queues the samples.</summary>
    public void Feed(float[] buffer, int offset, int count)
    {
        if (!_on || count <= 0) return;
        if (_queue.Count > 300) return;          // a stalled disk drops audio rather than filling memory
        var copy = new float[count];
        Array.Copy(buffer, offset, copy, 0, count);
        _queue.Enqueue(copy);
        // One release per queued buffer wakes the writer.
        _ready.Release();
    }

    private void Write(LameMP3FileWriter mp3, FileStream file, CancellationToken token)
    {
        var bytes = Array.Empty<byte>();
        try
        {
            while (true)
            {
                // The queue is drained before cancellation is honoured, so Stop still writes what
                // was queued. The timed wait makes the loop recheck.
                if (!_queue.TryDequeue(out var samples))
                {
                    if (token.IsCancellationRequested) break;
                    try { _ready.Wait(500, token); }
                    catch (OperationCanceledException) { }
                    continue;
                }
                int need = samples.Length * 2;
                if (bytes.Length < need) bytes = new byte[need];
                int n = 0;
                foreach (float f in samples)
                {
                    // Samples past ±1.0 are clamped: 1.2 gives 39320, stored as 32767. The low
                    // byte goes first, little-endian.
                    short v = (short)Math.Clamp((int)(f * 32767), short.MinValue, short.MaxValue);
                    bytes[n++] = (byte)v;
                    bytes[n++] = (byte)(v >> 8);
                }
                mp3.Write(bytes, 0, need);
            }
        }
        catch (Exception ex)
        {
            // Failed is raised on the writer thread, not the UI thread.
            _on = false;
            LastError = ex.Message;
            Log.Write($"Recording to {FilePath} failed: {ex}");
            Failed?.Invoke(ex.Message);
        }
        finally
        {
            // The encoder is disposed first so its last frames reach the stream before the stream
            // closes.
            // A failure to write the last frames is reported like one while recording.
            string? lost = null;
            try { mp3.Dispose(); } catch (Exception ex) { lost = ex.Message; }
            try { file.Dispose(); } catch (Exception ex) { lost ??= ex.Message; }
            if (lost != null && LastError.Length == 0) { LastError = lost; Log.Write($"Recording to {FilePath} failed at the end: {lost}"); Failed?.Invoke(lost); }
        }
    }

    /// <summary>Stops, flushes the last of the audio, finishes the file, and returns its path, or "" when writing it failed.</summary>
    public string Stop()
    {
        var cts = _cts;
        if (cts == null) return "";
        _on = false;
        _cts = null;
        cts.Cancel();
        // After 10 seconds Stop returns even if the writer has not finished.
        try { _writer?.Wait(10000); } catch (Exception) { }
        _writer = null;
        return LastError.Length > 0 ? "" : FilePath;
    }

    public void Dispose() => Stop();
}
