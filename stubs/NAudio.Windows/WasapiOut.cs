/*
 * Stands in for NAudio.Wasapi's WasapiOut, whose Core Audio is Windows COM and not present here.
 * Each made-up output device mixes the outputs playing on it at 44.1 kHz stereo float on its own
 * thread, reading 10 ms blocks as the wall clock asks for them, so the main output is the clock of
 * the on-air chain. When TALKCASTER_SOUND names a folder, the device writes what it plays to
 * <folder>/<device>.wav, keeping the header up to date so the file can be read while it grows.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

/// <summary>
/// Plays a provider of any rate and channel count on a made-up output device. PlaybackStopped
/// comes through the SynchronizationContext it was made on, if any.
/// </summary>
public sealed class WasapiOut : IWavePlayer
{
    readonly OutputDevice _device;
    readonly SynchronizationContext? _context = SynchronizationContext.Current;
    internal ISampleProvider? Source;
    internal volatile PlaybackState State;

    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) =>
        _device = OutputDevice.For(device.FriendlyName);

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    public PlaybackState PlaybackState => State;
    public float Volume { get; set; } = 1f;
    public WaveFormat OutputWaveFormat => OutputDevice.Format;

    public void Init(IWaveProvider waveProvider)
    {
        var p = waveProvider as ISampleProvider ?? waveProvider.ToSampleProvider();
        if (p.WaveFormat.Channels != 2) p = new MultiplexingSampleProvider([p], 2);
        if (p.WaveFormat.SampleRate != OutputDevice.Format.SampleRate) p = new WdlResamplingSampleProvider(p, OutputDevice.Format.SampleRate);
        Source = p;
    }

    public void Play() => _device.Play(this);

    public void Pause()
    {
        if (State == PlaybackState.Playing) State = PlaybackState.Paused;
    }

    public void Stop()
    {
        if (_device.Remove(this)) Stopped(null);
    }

    public void Dispose() => Stop();

    internal void Stopped(Exception? e)
    {
        var args = new StoppedEventArgs(e);
        if (_context is null) PlaybackStopped?.Invoke(this, args);
        else _context.Post(_ => PlaybackStopped?.Invoke(this, args), null);
    }
}

/// <summary>
/// One made-up output device. Its thread sleeps while nothing plays on it. A provider that returns
/// nothing, or throws, stops its output.
/// </summary>
sealed class OutputDevice
{
    internal static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
    static readonly Dictionary<string, OutputDevice> All = [];
    const int Block = 441;   // 10 ms
    readonly string _name;
    readonly List<WasapiOut> _outputs = [], _playing = [];
    readonly List<(WasapiOut, Exception?)> _ended = [];
    readonly float[] _mix = new float[Block * 2], _read = new float[Block * 2];
    WaveFileWriter? _wav;
    Thread? _thread;

    OutputDevice(string name) => _name = name;

    internal static OutputDevice For(string name)
    {
        lock (All) return All.TryGetValue(name, out var d) ? d : All[name] = new OutputDevice(name);
    }

    internal void Play(WasapiOut output)
    {
        lock (this)
        {
            // The file follows TALKCASTER_SOUND as it is when playing starts.
            var folder = Environment.GetEnvironmentVariable("TALKCASTER_SOUND");
            var path = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, _name + ".wav");
            if (path != _wav?.Filename)
            {
                _wav?.Dispose();
                _wav = path is null ? null : new WaveFileWriter(path, Format);
            }
            if (!_outputs.Contains(output)) _outputs.Add(output);
            output.State = PlaybackState.Playing;
            if (_thread is null) (_thread = new Thread(Run) { IsBackground = true, Name = _name }).Start();
            Monitor.PulseAll(this);
        }
    }

    internal bool Remove(WasapiOut output)
    {
        lock (this)
        {
            output.State = PlaybackState.Stopped;
            return _outputs.Remove(output);
        }
    }

    void Run()
    {
        var clock = Stopwatch.StartNew();
        long frames = 0;
        while (true)
        {
            // One block is read ahead of the wall clock.
            if (frames > clock.Elapsed.TotalSeconds * Format.SampleRate) { Thread.Sleep(2); continue; }
            lock (this)
            {
                _playing.Clear();
                foreach (var o in _outputs) if (o.State == PlaybackState.Playing) _playing.Add(o);
                if (_playing.Count == 0)
                {
                    Monitor.Wait(this);
                    clock.Restart();
                    frames = 0;
                    continue;
                }
                Array.Clear(_mix, 0, _mix.Length);
                foreach (var o in _playing)
                {
                    if (o.State != PlaybackState.Playing) continue;
                    int n = 0;
                    Exception? error = null;
                    try { n = o.Source!.Read(_read, 0, _read.Length); }
                    catch (Exception e) { error = e; }
                    if (n == 0)
                    {
                        o.State = PlaybackState.Stopped;
                        _outputs.Remove(o);
                        _ended.Add((o, error));
                    }
                    float volume = o.Volume;
                    for (int i = 0; i < n; i++) _mix[i] += _read[i] * volume;
                }
                _wav?.WriteSamples(_mix, 0, _mix.Length);
                _wav?.Flush();
            }
            frames += Block;
            foreach (var (o, e) in _ended) o.Stopped(e);
            _ended.Clear();
        }
    }
}
