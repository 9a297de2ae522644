/*
 * Captures the chosen microphone, or the default communications mic, into a two-second buffer and
 * presents it as 44.1 kHz stereo float. Channels are converted and the signal is resampled as
 * needed. The capture callback also copies each block into an optional monitor buffer, which a
 * separate low-latency output plays at the mic's own format. Both readers clear their buffer once
 * too much is queued, trading a brief glitch for a bounded delay.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TalkCaster;

/// <summary>
/// The chosen microphone, or the Windows default communications recording device,
/// converted to the engine's 44.1k stereo float format.
/// </summary>
public sealed class MicInput : ISampleProvider, IDisposable
{
    readonly WasapiCapture _capture;
    readonly BufferedWaveProvider _buffer;
    volatile BufferedWaveProvider? _monitor;
    WasapiOut? _monitorOut;
    readonly ISampleProvider _out;
    readonly int _bytesPerSecond;

    /// <summary>Hear the microphone through another device (the headphones, by default).</summary>
    public void StartMonitor(string deviceId)
    {
        StopMonitor();
        var dev = AudioEngine.OpenDevice(deviceId) ?? throw new InvalidOperationException("No sound device for hearing the microphone.");
        // The monitor is fed its own copy of the signal at the microphone's own format, so the only
        // thing it adds is the device's output latency.
        var buf = new BufferedWaveProvider(_capture.WaveFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1), ReadFully = true };
        ISampleProvider p = buf.ToSampleProvider();
        if (p.WaveFormat.Channels == 1) p = new MonoToStereoSampleProvider(p);
        var w = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 40);
        // The monitor delay is capped at a tenth of a second of capture data. At 48 kHz stereo
        // float (384000 bytes per second), that is 38400 bytes.
        w.Init(new DelayLimiter(p, buf, _capture.WaveFormat.AverageBytesPerSecond / 10));
        _monitor = buf; _monitorOut = w;
        w.Play();
    }

    public void StopMonitor()
    {
        // Nulled first so the capture callback stops copying into the monitor before its output is
        // stopped.
        _monitor = null;
        try { _monitorOut?.Stop(); } catch (Exception) { }
        _monitorOut?.Dispose(); _monitorOut = null;
    }

    public WaveFormat WaveFormat => _out.WaveFormat;

    public MicInput(string deviceId)
    {
        MMDevice? dev = null;
        using (var en = new MMDeviceEnumerator())
        {
            if (!string.IsNullOrEmpty(deviceId))
                try { dev = en.GetDevice(deviceId); if (dev.State != DeviceState.Active) dev = null; }
                catch (Exception) { dev = null; }
            // An unknown or inactive id falls back to the default communications capture device.
            dev ??= en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        // Shared-mode, event-driven capture with a 20 ms buffer.
        _capture = new WasapiCapture(dev, true, 20);
        _buffer = new BufferedWaveProvider(_capture.WaveFormat) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(2), ReadFully = true };
        _bytesPerSecond = _capture.WaveFormat.AverageBytesPerSecond;
        _capture.DataAvailable += (_, e) =>
        {
            _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            _monitor?.AddSamples(e.Buffer, 0, e.BytesRecorded);
        };
        ISampleProvider p = _buffer.ToSampleProvider();
        if (p.WaveFormat.Channels == 1) p = new MonoToStereoSampleProvider(p);
        else if (p.WaveFormat.Channels > 2) p = new FirstTwoChannels(p);
        if (p.WaveFormat.SampleRate != AudioEngine.Rate) p = new WdlResamplingSampleProvider(p, AudioEngine.Rate);
        _out = p;
        _capture.StartRecording();
    }

    /// <summary>The monitor runs off its own device, which is never exactly the same speed as the
    /// capture. Once more than <c>maxBytes</c> are buffered, the buffer is cleared, so the only
    /// thing a presenter ever hears from this is a brief glitch instead of their own voice coming
    /// back late.</summary>
    sealed class DelayLimiter : ISampleProvider
    {
        ISampleProvider src;
        readonly BufferedWaveProvider buf;
        readonly int maxBytes;
        public DelayLimiter(ISampleProvider src, BufferedWaveProvider buf, int maxBytes) { this.src = src; this.buf = buf; this.maxBytes = maxBytes; }
        public WaveFormat WaveFormat => src.WaveFormat;
        public int Read(float[] buffer, int offset, int count)
        {
            if (buf.BufferedBytes > maxBytes) buf.ClearBuffer();
            return src.Read(buffer, offset, count);
        }
    }

    /// <summary>
    /// The quarter-second limit is in capture bytes. At 48 kHz stereo float, that is 96000 bytes.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        // If the mixer ever falls behind, never play back more than a split second.
        if (_buffer.BufferedBytes > _bytesPerSecond / 4) _buffer.ClearBuffer();
        return _out.Read(buffer, offset, count);
    }

    sealed class FirstTwoChannels : ISampleProvider
    {
        public WaveFormat WaveFormat { get; }
        ISampleProvider src;
        readonly int _ch;
        float[] _buf = [];
        public FirstTwoChannels(ISampleProvider src)
        { this.src = src; _ch = src.WaveFormat.Channels; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(src.WaveFormat.SampleRate, 2); }
        public int Read(float[] buffer, int offset, int count)
        {
            // count is in output samples, so each frame consumes _ch source samples and yields one
            // stereo pair. With 4 channels and a count of 512, 256 frames read 1024 samples and
            // return 512.
            int frames = count / 2;
            if (_buf.Length < frames * _ch) _buf = new float[frames * _ch];
            int r = src.Read(_buf, 0, frames * _ch) / _ch;
            for (int i = 0; i < r; i++) { buffer[offset+i*2] = _buf[i*_ch]; buffer[offset+i*2+1] = _buf[i*_ch+1]; }
            return r * 2;
        }
    }

    public void Dispose()
    {
        // The monitor output stops first, then capture stops and is released.
        StopMonitor();
        try { _capture.StopRecording(); } catch (Exception) { }
        _capture.Dispose();
    }
}
