namespace TalkCaster;

/// <summary>Settings for the noise gate: when the announcer's microphone is up but he is
/// saying nothing, the gate pulls the level down so the hiss between sentences goes away.</summary>
public class NoiseGateSettings
{
    public bool OnAir { get; set; }

    /// <summary>Whether the gate is on at all.</summary>
    public bool On { get; set; } = true;

    /// <summary>Whether the gate is in the announcer's microphone.</summary>
    public bool OnMic { get; set; } = true;

    /// <summary>Whether the gate is in the line-in.</summary>
    public bool OnLineIn { get; set; } = true;

    public double ThresholdDb { get; set; } = -50;

    public double RangeDb { get; set; } = 20;

    public int ReleaseMs { get; set; } = 250;
}

public sealed class NoiseGate
{
    float _env, _gain = 1, _open;
    int _hold;
    readonly float _floor, _envFall, _attack, _release;
    readonly int _holdFrames;

    public NoiseGate(double thresholdDb, double rangeDb, int releaseMs)
    {
        // At -50 dB the opening level is 10^(-50/20), about 0.00316. A 20 dB range gives a floor
        // of 0.1.
        _open = (float)Math.Pow(10, Math.Clamp(thresholdDb, -90, -10) / 20);
        _floor = (float)Math.Pow(10, -Math.Clamp(rangeDb, 0, 80) / 20);
        _envFall = MathF.Exp(-1f / 2205);      // about 50 ms envelope
        _attack = 1 - MathF.Exp(-1f / 88.2f);    // about 2 ms attack
        // The time constant is releaseMs/3000 of a second at 44.1 kHz. For example 250 ms gives
        // 3675 frames, about 83 ms.
        _release = 1 - MathF.Exp(-1f / (Math.Clamp(releaseMs, 20, 3000) / 3000f * AudioEngine.Rate));
        _holdFrames = AudioEngine.Rate / 5; // a fifth of a second of hold
    }

    /// <summary>A gate for the given part, or null when the gate is off for it.</summary>
    public static NoiseGate? For(NoiseGateSettings s, bool part)
        => s.On && part ? new NoiseGate(s.ThresholdDb, s.RangeDb, s.ReleaseMs) : null;

    /// <summary>True while the gate is open.</summary>
    public bool Open => _gain > 0.7f;

    /// <summary>
    /// The buffer holds interleaved stereo: n samples from offset o. Both channels get the same
    /// gain, and an odd last sample is left untouched.
    /// </summary>
    public void Process(float[] b, int o, int n)
    {
        for (int i = 0; i + 1 < n; i += 2)
        {
            // The louder channel drives the envelope, which jumps up at once and falls slowly.
            float a = Math.Max(Math.Abs(b[o + i]), Math.Abs(b[o + i + 1]));
            _env = a > _env ? a : _env * _envFall;
            if (_env >= _open) _hold = _holdFrames;       // a sound above the threshold holds it open
            else if (_hold > 0) _hold--;
            float target = _hold > 0 ? 1 : _floor;
            // One-pole smoothing uses the fast attack while opening and the release while closing.
            _gain += (target - _gain) * (target > _gain ? _attack : _release);
            b[o + i] *= _gain;
            b[o + i + 1] *= _gain;
        }
    }
}
