/*
 * Plays a copy of the on-air mix on a second device. Feed, called on the audio thread, turns each
 * float block into bytes and queues it in a one-second buffer that this device's own output
 * drains.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace TalkCaster;

/// <summary>
/// A second sound device that carries the on-air mix as well. The buffer carries the engine's
/// 44.1k stereo float mix.
/// </summary>
public sealed class ExtraOutput : IDisposable
{
    readonly WasapiOut _out;
    readonly BufferedWaveProvider _buffer =
        new(WaveFormat.CreateIeeeFloatWaveFormat(AudioEngine.Rate, 2))
        { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1), ReadFully = true };
    float[] _tmp = [];
    byte[] _bytes = [];

    public ExtraOutput(string deviceId)
    {
        var dev = AudioEngine.OpenDevice(deviceId)
            ?? throw new InvalidOperationException("That sound device was not found.");
        _out = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 100);
        _out.Init(_buffer);
        _out.Play();
    }

    /// <summary>Called from the audio read loop with every block going on air.</summary>
    public void Feed(float[] buffer, int offset, int count)
    {
        if (count <= 0) return;
        // Scratch arrays grow to the largest block seen, at four bytes per float.
        if (_tmp.Length < count) { _tmp = new float[count]; _bytes = new byte[count * 4]; }
        for (int i = 0; i < count; i++) _tmp[i] = buffer[offset + i];
        Buffer.BlockCopy(_tmp, 0, _bytes, 0, count * 4);
        // More than 400 ms queued means this device is falling behind the feed. The backlog is
        // dropped so its delay stays bounded.
        if (_buffer.BufferedDuration > TimeSpan.FromMilliseconds(400)) _buffer.ClearBuffer();
        _buffer.AddSamples(_bytes, 0, count * 4);
    }

    public void Dispose()
    {
        try { _out.Stop(); } catch (Exception) { }
        _out.Dispose();
    }
}
