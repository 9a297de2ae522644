/*
 * Stands in for NAudio.Wasapi's device list and capture, whose Core Audio is Windows COM and not
 * present here. The devices are made up: outputs "Speakers", "Headphones" and "Cable", inputs
 * "Microphone" and "Line in", each id being its name. An input plays <name>.wav from the folder
 * named by TALKCASTER_SOUND in real time, looping, or gives silence when there is no such file.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>Playback or recording devices.</summary>
public enum DataFlow { Render, Capture }

/// <summary>Every made-up device is active.</summary>
public enum DeviceState { Active = 1 }

/// <summary>What a default device is for; the made-up defaults are the same for each.</summary>
public enum Role { Multimedia = 1, Communications = 2 }

/// <summary>Outputs share their device with the others playing on it.</summary>
public enum AudioClientShareMode { Shared }

/// <summary>
/// Lists the made-up devices. The first of each kind is the default for every role.
/// </summary>
public sealed class MMDeviceEnumerator : IDisposable
{
    static readonly string[] Outputs = ["Speakers", "Headphones", "Cable"], Inputs = ["Microphone", "Line in"];

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
        (dataFlow == DataFlow.Render ? Outputs : Inputs).Select(name => new MMDevice(name)).ToList();

    public MMDevice GetDevice(string id) => Outputs.Contains(id) || Inputs.Contains(id)
        ? new MMDevice(id)
        : throw new ArgumentException("There is no sound device with the id \"" + id + "\".");

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        new((dataFlow == DataFlow.Render ? Outputs : Inputs)[0]);

    public void Dispose() { }
}

/// <summary>
/// One made-up device. It is always active.
/// </summary>
public sealed class MMDevice : IDisposable
{
    internal MMDevice(string name) => FriendlyName = name;

    public string ID => FriendlyName;
    public string FriendlyName { get; }
    public DeviceState State => DeviceState.Active;

    public void Dispose() { }
}

/// <summary>
/// Records from a made-up input: its WAV file (as IEEE float at the file's rate and channels),
/// or 48 kHz stereo silence, handed over in blocks of the given length as the wall clock reaches
/// each block's end.
/// </summary>
public sealed class WasapiCapture : IDisposable
{
    readonly WaveFileReader? _file;
    readonly ISampleProvider? _samples;
    readonly int _frames;
    volatile bool _recording;
    Thread? _thread;

    public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
    {
        var folder = Environment.GetEnvironmentVariable("TALKCASTER_SOUND");
        var path = string.IsNullOrEmpty(folder) ? "" : Path.Combine(folder, captureDevice.FriendlyName + ".wav");
        if (File.Exists(path))
        {
            _file = new WaveFileReader(path);
            _samples = _file.ToSampleProvider();
        }
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_file?.WaveFormat.SampleRate ?? 48000, _file?.WaveFormat.Channels ?? 2);
        _frames = WaveFormat.SampleRate * audioBufferMillisecondsLength / 1000;
    }

    public WaveFormat WaveFormat { get; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        if (_recording) return;
        _recording = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "Capture" };
        _thread.Start();
    }

    public void StopRecording()
    {
        _recording = false;
        if (_thread != Thread.CurrentThread) _thread?.Join();
    }

    void Run()
    {
        var floats = new float[_frames * WaveFormat.Channels];
        var bytes = new byte[floats.Length * 4];
        var clock = Stopwatch.StartNew();
        for (long block = 1; _recording; block++)
        {
            var wait = TimeSpan.FromSeconds((double)block * _frames / WaveFormat.SampleRate) - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            int n = 0;
            while (_samples != null && n < floats.Length)
            {
                int read = _samples.Read(floats, n, floats.Length - n);
                // At the end the file starts again; an empty file gives silence.
                if (read == 0) { if (_file!.Position == 0) break; _file.Position = 0; }
                n += read;
            }
            Array.Clear(floats, n, floats.Length - n);
            Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
        }
    }

    public void Dispose()
    {
        StopRecording();
        _file?.Dispose();
    }
}
