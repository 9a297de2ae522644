/*
 * One background thread analyses songs with AudioFileReader: first those asked for Soon, then the
 * Later queue. Each result is added to analysis.csv in the data folder as soon as it is made. The
 * Later queue is written whole to analysis-queue.txt when it is given and deleted once it is empty,
 * so the next start carries on with whatever in it is not analysed yet. Files that are missing are
 * passed over; files that cannot be read are kept as unknown, so they are not tried again.
 */
using System.Globalization;
using NAudio.Wave;

namespace TalkCaster;

/// <summary>
/// What the analyzer found in a song, in seconds from the start of the file: the first audible
/// sound (CueIn), the last (End, 0 or below when unknown) and where the closing fade begins
/// (FadeStart). Loudness is in dB (LUFS), like Settings.TargetLoudness; -60 or below is unknown.
/// </summary>
public sealed record Analysis(double CueIn, double Loudness, double End, double FadeStart);

/// <summary>
/// Finds where songs start, end and fade, and how loud they are, in the background. Get only looks
/// up what is already known.
/// </summary>
public sealed class Analyzer
{
    /// <summary>About -48 dBFS: a sample above this is audible.</summary>
    const float Audible = 0.004f;

    readonly object _gate = new();
    readonly Dictionary<string, Analysis> _results = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> _soon = [];
    readonly Queue<string> _later = new();
    readonly string _folder, _resultsPath, _queuePath;

    public Analyzer(string folder)
    {
        _folder = folder;
        _resultsPath = Path.Combine(folder, "analysis.csv");
        _queuePath = Path.Combine(folder, "analysis-queue.txt");
        try
        {
            if (File.Exists(_resultsPath))
                foreach (var line in File.ReadLines(_resultsPath))
                {
                    var f = Csv.Split(line);
                    // A line cut short by a crash is left out.
                    if (f.Count == 5)
                        _results[f[0]] = new Analysis(Number(f[1]), Number(f[2]), Number(f[3]), Number(f[4]));
                }
            if (File.Exists(_queuePath))
                foreach (var path in File.ReadLines(_queuePath))
                    if (!_results.ContainsKey(path)) _later.Enqueue(path);
        }
        catch (Exception e) { Log.Write("Song analysis could not be read: " + e.Message); }
        new Thread(Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Analyzer" }.Start();
    }

    static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>How many songs are analysed.</summary>
    public int Count { get { lock (_gate) return _results.Count; } }

    /// <summary>How many songs of the whole-library queue are still waiting.</summary>
    public int LaterLeft { get { lock (_gate) return _later.Count; } }

    public Analysis? Get(string path)
    {
        lock (_gate) return _results.TryGetValue(path, out var a) ? a : null;
    }

    /// <summary>Analyses these before anything else, in this order.</summary>
    public void Soon(IEnumerable<string> paths)
    {
        lock (_gate)
        {
            var first = paths.Where(p => !_results.ContainsKey(p)).Distinct().ToList();
            _soon.RemoveAll(first.Contains);
            _soon.InsertRange(0, first);
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Adds songs to the whole-library queue, which is kept for the next start.</summary>
    public void Later(IEnumerable<string> paths)
    {
        lock (_gate)
        {
            foreach (var path in paths) _later.Enqueue(path);
            Keep(() => { Directory.CreateDirectory(_folder); File.WriteAllLines(_queuePath, _later); });
            Monitor.PulseAll(_gate);
        }
    }

    public void ClearLater()
    {
        lock (_gate)
        {
            _later.Clear();
            Keep(() => File.Delete(_queuePath));
        }
    }

    static void Keep(Action write)
    {
        try { write(); }
        catch (Exception e) { Log.Write("Song analysis could not be saved: " + e.Message); }
    }

    void Run()
    {
        while (true)
        {
            string path;
            lock (_gate)
            {
                while (_soon.Count == 0 && _later.Count == 0) Monitor.Wait(_gate);
                if (_soon.Count > 0) { path = _soon[0]; _soon.RemoveAt(0); }
                else
                {
                    path = _later.Dequeue();
                    if (_later.Count == 0) Keep(() => File.Delete(_queuePath));
                }
                if (_results.ContainsKey(path)) continue;
            }
            if (!File.Exists(path)) continue;
            Analysis a;
            try { a = Measure(path); }
            catch (Exception e)
            {
                Log.Write("Can't analyse " + path + ": " + e.Message);
                a = new Analysis(0, -70, 0, 0);
            }
            lock (_gate)
            {
                _results[path] = a;
                Keep(() =>
                {
                    Directory.CreateDirectory(_folder);
                    File.AppendAllText(_resultsPath, Csv.Q(path) + FormattableString.Invariant(
                        $",{a.CueIn:R},{a.Loudness:R},{a.End:R},{a.FadeStart:R}") + Environment.NewLine);
                });
            }
        }
    }

    /// <summary>
    /// Reads the whole file once. Loudness is measured as in ITU-R BS.1770: K-weighted, in 400 ms
    /// blocks every 100 ms, gated at -70 and then 10 below the average. The closing fade begins in
    /// the middle of the last block that is within half a dB of the song's median block.
    /// </summary>
    static Analysis Measure(string path)
    {
        using var reader = new AudioFileReader(path);
        int rate = reader.WaveFormat.SampleRate, channels = reader.WaveFormat.Channels;
        var filters = Enumerable.Range(0, channels).Select(_ => new KWeighting(rate)).ToArray();
        // The mean square of each 100 ms, summed over the channels. Mono counts twice, as it is
        // played on both sides.
        var parts = new List<double>();
        var buffer = new float[rate / 10 * channels];
        long frames = 0, first = -1, last = -1;
        while (true)
        {
            int n = 0, got;
            while (n < buffer.Length && (got = reader.Read(buffer, n, buffer.Length - n)) > 0) n += got;
            if (n == 0) break;
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                if (Math.Abs(buffer[i]) > Audible)
                {
                    last = frames + i / channels;
                    if (first < 0) first = last;
                }
                double y = filters[i % channels].Process(buffer[i]);
                sum += y * y;
            }
            parts.Add(sum / (n / channels) * (channels == 1 ? 2 : 1));
            frames += n / channels;
        }
        static double Lufs(double power) => -0.691 + 10 * Math.Log10(power);
        var blocks = Enumerable.Range(0, Math.Max(0, parts.Count - 3))
            .Select(i => (parts[i] + parts[i + 1] + parts[i + 2] + parts[i + 3]) / 4).ToList();
        var loud = blocks.Where(b => Lufs(b) > -70).ToList();
        if (first < 0 || loud.Count == 0) return new Analysis(0, -70, 0, 0);
        double mean = loud.Average(), median = loud.OrderBy(b => b).ElementAt(loud.Count / 2);
        double cueIn = (double)first / rate, end = (last + 1.0) / rate;
        int k = blocks.FindLastIndex(b => b >= median * Math.Pow(10, -0.05));
        return new Analysis(cueIn, Lufs(loud.Where(b => b > mean / 10).Average()), end,
            Math.Max(cueIn, Math.Min(end, k * 0.1 + 0.2)));
    }

    /// <summary>The K-weighting of BS.1770 at any rate: a high shelf, then a high-pass.</summary>
    sealed class KWeighting
    {
        readonly double[] _shelf, _highPass;   // b0, b1, b2, a1, a2
        double _s1, _s2, _h1, _h2;

        public KWeighting(int rate)
        {
            double k = Math.Tan(Math.PI * 1681.974450955533 / rate), q = 0.7071752369554196;
            double vh = Math.Pow(10, 3.999843853973347 / 20), vb = Math.Pow(vh, 0.4996667741545416);
            double a0 = 1 + k / q + k * k;
            _shelf = [(vh + vb * k / q + k * k) / a0, 2 * (k * k - vh) / a0, (vh - vb * k / q + k * k) / a0,
                2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0];
            k = Math.Tan(Math.PI * 38.13547087602444 / rate);
            q = 0.5003270373238773;
            a0 = 1 + k / q + k * k;
            _highPass = [1, -2, 1, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0];
        }

        public double Process(double x) => Step(_highPass, Step(_shelf, x, ref _s1, ref _s2), ref _h1, ref _h2);

        static double Step(double[] c, double x, ref double z1, ref double z2)
        {
            double y = c[0] * x + z1;
            z1 = c[1] * x - c[3] * y + z2;
            z2 = c[2] * x - c[4] * y;
            return y;
        }
    }
}
