/*
 * A deck reads its file through AudioFileReader, up-mixes mono and resamples to the mixer's 44100 Hz
 * stereo float. Read multiplies each frame by Gain, the level (ramping toward LevelTarget), the
 * fade-out and, for music decks, the shared music level (also ramped). The window's thread only
 * writes the volatile fields; the ramps and fade are kept by the audio thread.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TalkCaster;

/// <summary>
/// The level every music deck follows: lowered while a jingle that ducks the music plays.
/// </summary>
public class MusicLevel
{
    public volatile float Target = 1f;
}

/// <summary>
/// Plays one track into the engine's mixer. Finished is raised once, from the audio thread: true at
/// the end of the file, false when a fade-out is complete. After that Read gives nothing.
/// </summary>
public sealed class Deck : ISampleProvider, IDisposable
{
    /// <summary>Level change per frame: the whole range from 0 to 1 in 0.3 seconds.</summary>
    const float Slew = 1 / (AudioEngine.Rate * 0.3f);

    readonly AudioFileReader _reader;
    readonly ISampleProvider _source;
    readonly MusicLevel? _music;
    volatile float _gain = 1f, _levelTarget, _fadeStep;
    volatile bool _done;
    float _level, _musicLevel, _fade = 1f;

    public Deck(Track track, MusicLevel? music, TimeSpan startAt = default, float initialLevel = 1f, bool extra = false)
    {
        Track = track;
        Extra = extra;
        _music = music;
        _level = _levelTarget = initialLevel;
        _musicLevel = music?.Target ?? 1f;
        _reader = new AudioFileReader(track.Path);
        if (startAt > TimeSpan.Zero) _reader.CurrentTime = startAt;
        ISampleProvider s = _reader;
        if (s.WaveFormat.Channels == 1) s = new MonoToStereoSampleProvider(s);
        if (s.WaveFormat.SampleRate != AudioEngine.Rate) s = new WdlResamplingSampleProvider(s, AudioEngine.Rate);
        _source = s;
    }

    public Track Track { get; }
    public bool Extra { get; }
    public bool Done => _done;
    public bool FadingOut => _fadeStep > 0;
    public float Gain { get => _gain; set => _gain = value; }
    public float LevelTarget { set => _levelTarget = value; }
    public TimeSpan Length => _reader.TotalTime;
    public TimeSpan Left => Length > _reader.CurrentTime ? Length - _reader.CurrentTime : TimeSpan.Zero;
    public WaveFormat WaveFormat => _source.WaveFormat;

    public event Action<Deck, bool>? Finished;

    /// <summary>Fades to silence over the given seconds (0 stops at once), then raises Finished(false).</summary>
    public void FadeOut(double seconds) => _fadeStep = 1f / (float)Math.Max(1, seconds * AudioEngine.Rate);

    public int Read(float[] buffer, int offset, int count)
    {
        if (_done) return 0;
        // The resampler may give a little less than asked before the end, so only 0 means the end.
        int n = 0, got;
        while (n < count && (got = _source.Read(buffer, offset + n, count - n)) > 0) n += got;
        float gain = _gain, target = _levelTarget, music = _music?.Target ?? 1f, step = _fadeStep;
        for (int i = offset; i + 1 < offset + n; i += 2)
        {
            _level = Toward(_level, target);
            _musicLevel = Toward(_musicLevel, music);
            if (step > 0 && (_fade -= step) <= 0)
            {
                // The fade is over: the rest of the block is silence and the deck is finished.
                Array.Clear(buffer, i, offset + count - i);
                Finish(false);
                return count;
            }
            float g = gain * _level * _fade * _musicLevel;
            buffer[i] *= g;
            buffer[i + 1] *= g;
        }
        if (n < count) Finish(true);
        return n;
    }

    static float Toward(float value, float target) =>
        value < target ? Math.Min(target, value + Slew) : Math.Max(target, value - Slew);

    void Finish(bool natural)
    {
        _done = true;
        Finished?.Invoke(this, natural);
    }

    public void Dispose()
    {
        _done = true;
        _reader.Dispose();
    }
}
