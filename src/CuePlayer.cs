/*
 * Plays one file on a headphone device through its own WASAPI output, apart from the on-air
 * engine; each Play replaces whatever was playing before.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TalkCaster;

/// <summary>
/// Plays a single file through the headphone output. Nothing else (no mic, no playlist) comes
/// through here.
/// </summary>
public sealed class CuePlayer : IDisposable
{
    WasapiOut? _out;
    AudioFileReader? _reader;

    public bool Playing => _out?.PlaybackState == PlaybackState.Playing;

    /// <summary>Begin at <paramref name="startAt"/> rather than the start of the file.</summary>
    public void Play(string path, string deviceId, TimeSpan startAt = default)
    {
        Stop();
        var dev = AudioEngine.OpenDevice(deviceId)
            ?? throw new InvalidOperationException("No headphone sound device was found.");
        _reader = new AudioFileReader(path);
        // A start point at or past the end of the file is ignored, and playback begins at the
        // start.
        if (startAt > TimeSpan.Zero && startAt < _reader.TotalTime) _reader.CurrentTime = startAt;
        _out = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 150);
        _out.Init(_reader);
        _out.Play();
    }

    public void Stop()
    {
        // Can be called repeatedly; both fields are nulled, so Playing then reports false.
        try { _out?.Stop(); } catch (Exception) { }
        _out?.Dispose();
        _reader?.Dispose();
        _out = null;
        _reader = null;
    }

    public void Dispose() => Stop();
}
