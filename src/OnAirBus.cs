/*
 * Reads each block from the music mixer, then in one pass ramps the music, mic and line gains and
 * builds the on-air mix in _air, leaving only ducked music in the device buffer. _air is gated,
 * run through at most one processor, metered and handed to OnAir. The device then plays either
 * that mix or the ducked music plus the line input. The settings are volatile fields written from
 * other threads; Read copies each one once per block.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TalkCaster;

/// <summary>
/// Mixes the music with the microphone and the line input into the on-air signal, lowering the
/// music while either is live, and runs the result through the chosen processing.
/// </summary>
public sealed class OnAirBus : ISampleProvider
{
    ISampleProvider _music;
    volatile ISampleProvider? _micInput;
    volatile ISampleProvider? _lineInput;
    volatile bool _micOn, _lineOn;
    /// <summary>
    /// Work buffers, grown together and never shrunk, so the audio thread allocates only when a
    /// larger block arrives.
    /// </summary>
    float[] _mic = [], _air = [], _line = [];
    float _musicGain = 1f, _micGain;

    public volatile NoiseGate? MicGate, LineGate, AirGate;
    public volatile float MonitorGain = 1f;
    public volatile DspChain? Dsp;
    public volatile Processor? BuiltInProcessor;
    public volatile FmProcessor? Fm;
    public volatile MicProcessor? MicFx;
    public readonly LevelMeter MusicMeter = new(), MicMeter = new(), AirMeter = new();

    public OnAirBus(ISampleProvider music)
    {
        _music = music;
    }

    public float DuckLevel { get; set; } = 0.3f;    // music level while the mic talks
    public float LineDuckLevel { get; set; } = 0.3f; // music level while a line input plays
    float _lineGain;
    public bool LineOn => _lineOn;

    public WaveFormat WaveFormat => _music.WaveFormat;

    /// <summary>
    /// Everything that goes out to listeners (music + mic + line input, after processing).
    /// Called from the audio thread with the same block that's about to be mixed, so the
    /// implementation must be allocation-free and hand the data off quickly.
    /// </summary>
    public Action<float[], int, int>? OnAir { get; set; }

    /// <summary>Monitor the mic ourselves (headphones useful). Off by default — the mic goes on-air
    /// without being echoed back to the presenter's ears.</summary>
    public bool HearMic { get; set; }

    /// <summary>Whether the microphone is live.</summary>
    public bool MicOn => _micOn;

    public void SetMic(ISampleProvider input, bool on) { _micInput = input; _micOn = on && input is not null; }

    public void SetLineIn(ISampleProvider input, bool on) { _lineInput = input; _lineOn = on && input is not null; }

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _music.Read(buffer, offset, count);
        var mic = _micInput;
        // Gain change per stereo frame: music crosses the full 0 to 1 range in 0.3 s (13230 frames
        // at 44100), while mic and line move three times faster. Dropping music from 1 to a
        // DuckLevel of 0.3 takes 0.7 × 13230 ≈ 9261 frames, about 0.21 s.
        const float slew = 1 / (AudioEngine.Rate * 0.3f);
        const float micSlew = slew * 3;
        float micTarget = _micOn ? 1 : 0;
        float lineTarget = _lineOn ? 1 : 0;
        // When both are live, music ducks to the lower level: a mic at 0.3 and a line at 0.5 give
        // 0.3.
        float musicTarget = Math.Min(_micOn ? DuckLevel : 1, _lineOn ? LineDuckLevel : 1);
        // A source is still read while its gain ramps down after being switched off, so it fades
        // out instead of cutting.
        bool wantMic = mic is not null && (_micOn || _micGain > 0);
        var lineSrc = _lineInput;
        bool wantLine = lineSrc is not null && (_lineOn || _lineGain > 0);
        if (_air.Length < n) { _air = new float[n]; _mic = new float[n]; _line = new float[n]; }
        if (wantMic)
        {
            mic!.Read(_mic, 0, n);
            MicFx?.Process(_mic, 0, n);
            MicGate?.Process(_mic, 0, n);
            MicMeter.Measure(_mic, 0, n);
        }
        if (wantLine)
        {
            lineSrc!.Read(_line, 0, n);
            LineGate?.Process(_line, 0, n);
        }
        // One pass over the block for ducking and mixing.
        for (int i = 0; i + 1 < n; i += 2)
        {
            if (_musicGain != musicTarget)
                _musicGain = _musicGain < musicTarget
                    ? Math.Min(musicTarget, _musicGain + slew)
                    : Math.Max(musicTarget, _musicGain - slew);
            if (_micGain != micTarget)
                _micGain = _micGain < micTarget
                    ? Math.Min(micTarget, _micGain + micSlew)
                    : Math.Max(micTarget, _micGain - micSlew);
            if (_lineGain != lineTarget)
                _lineGain = _lineGain < lineTarget
                    ? Math.Min(lineTarget, _lineGain + micSlew)
                    : Math.Max(lineTarget, _lineGain - micSlew);
            // The device buffer keeps only the ducked music; mic and line are added only to _air.
            float l = buffer[offset+i] * _musicGain;
            float r = buffer[offset+i+1] * _musicGain;
            buffer[offset+i] = l;
            buffer[offset+i+1] = r;  // duck music
            if (wantMic) { l += _mic[i] * _micGain; r += _mic[i+1] * _micGain; }
            if (wantLine)
            {
                // The line is scaled in place, so the copy added to the device buffer further down
                // already carries the ramped gain.
                _line[i] *= _lineGain;
                _line[i+1] *= _lineGain;
                l += _line[i];
                r += _line[i+1];
            }
            _air[i] = l;       // the on-air mix: ducked music + mic + line input
            _air[i+1] = r;
        }
        MusicMeter.Measure(buffer, offset, n);
        AirGate?.Process(_air, 0, n);
        var dsp = Dsp;
        var builtIn = BuiltInProcessor;
        var fm = Fm;
        bool processed = builtIn is not null || fm is not null;
        // Only one processor runs. FM takes priority, then the built-in processor, then the DSP
        // chain, which alone reports whether it processed.
        if (fm is not null)
        {
            fm.MicOn = _micOn || _lineOn;
            fm.Process(_air, 0, n);
        }
        else if (builtIn is not null)
            builtIn.Process(_air, 0, n);
        else if (dsp is not null) processed = dsp.Process(_air, 0, n);
        bool presenterVoice = wantMic && (_micOn || _micGain > 0);
        // The device plays the full on-air mix when HearMic is set, or when processing is active
        // and no mic is live or fading. Otherwise it keeps the ducked music with the line added,
        // so the presenter does not hear their own mic.
        if (HearMic || (processed && !presenterVoice))
        {
            for (int i = 0; i < n; i++) buffer[offset+i] = _air[i];
        }
        else if (wantLine)
        {
            // Put line-in on top if it's not already going out processed.
            for (int i=0;i<n;i++) buffer[offset+i] += _line[i];
        }
        AirMeter.Measure(_air, 0, n);
        OnAir?.Invoke(_air, 0, n);
        // MonitorGain scales only what the device plays, after OnAir has taken the mix, so the
        // on-air level is unchanged.
        float mon = MonitorGain;
        if (mon != 1f) for (int i = 0; i < n; i++) buffer[offset+i] *= mon;
        return n;
    }
}
