/*
 * Stands in for the NAudio package's AudioFileReader, which needs Windows codecs. WAV and AIFF are
 * read with NAudio.Core's readers and MP3 is decoded with NLayer; all come out as IEEE float at the
 * file's own rate and channel count.
 */
using NLayer;

namespace NAudio.Wave;

/// <summary>
/// Reads a WAV, AIFF or MP3 file as float samples. Positions are in bytes of that float output.
/// </summary>
public sealed class AudioFileReader : WaveStream, ISampleProvider
{
    readonly WaveStream? _source;
    readonly ISampleProvider? _samples;
    readonly MpegFile? _mp3;
    readonly object _lock = new();
    float[] _floats = [];

    public AudioFileReader(string fileName)
    {
        switch (Path.GetExtension(fileName).ToLowerInvariant())
        {
            case ".wav": _source = new WaveFileReader(fileName); break;
            case ".aif": case ".aiff": _source = new AiffFileReader(fileName); break;
            case ".mp3": _mp3 = new MpegFile(fileName); break;
            default: throw new NotSupportedException("The format of " + Path.GetFileName(fileName) + " is not supported. WAV, AIFF and MP3 files can be played.");
        }
        _samples = _source?.ToSampleProvider();
        WaveFormat = _samples?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(_mp3!.SampleRate, _mp3.Channels);
    }

    public override WaveFormat WaveFormat { get; }

    public override long Length => _mp3?.Length ?? _source!.Length / _source.BlockAlign * BlockAlign;

    public override long Position
    {
        get => _mp3?.Position ?? _source!.Position / _source.BlockAlign * BlockAlign;
        set
        {
            lock (_lock)
            {
                // Past the end reads nothing, as NAudio's readers do.
                value = Math.Min(value, Length);
                value -= value % BlockAlign;
                if (_mp3 != null) _mp3.Position = value;
                else _source!.Position = value / BlockAlign * _source.BlockAlign;
            }
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock) return _mp3?.ReadSamples(buffer, offset, count) ?? _samples!.Read(buffer, offset, count);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_floats.Length < count / 4) _floats = new float[count / 4];
        int n = Read(_floats, 0, count / 4);
        Buffer.BlockCopy(_floats, 0, buffer, offset, n * 4);
        return n * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _source?.Dispose(); _mp3?.Dispose(); }
        base.Dispose(disposing);
    }
}
