/*
 * Shapes stereo float audio in place, one frame at a time: three equaliser stages, then a
 * compressor, then a lookahead limiter that delays the output. All filter, envelope, gain and
 * delay state lives in the instance and carries over between Process calls, so each call continues
 * the stream from the last one. Output runs Look frames behind input, and the first Look frames
 * from a new instance are silence.
 */
namespace TalkCaster;

/// <summary>
/// The audio processor: a 3-band equaliser, a compressor with separate attack and release smoothing, and a limiter
/// that never lets the signal pass the ceiling. It works on float samples, stereo interleaved, at 44100 a second.
/// </summary>
public sealed class Processor
{
    private const int Rate = 44100;
    private const int Look = 220; // five milliseconds of lookahead, for the limiter

    private readonly Biquad[] _eq;
    private readonly double _thresh, _slope, _attack, _release, _makeup, _ceiling;
    private readonly double _limRelease;
    private readonly float[] _delay = new float[Look * 2];
    private readonly Queue<double> _peaks = new();
    private double _env = 1e-6, _gr = 1;
    private double _limGain = 1;
    private int _pos;

    public Processor(ProcessorSettings s)
    {
        _eq = [Biquad.LowShelf(Rate, 100, s.Bass), Biquad.Peak(Rate, 3000, 1, s.Presence), Biquad.HighShelf(Rate, 10000, s.Treble)];
        _thresh = s.Threshold;
        // Ratio 3 gives a slope of 2/3, so each decibel over the threshold is cut by 2/3 dB. A
        // ratio of 1 or less gives a slope of 0, which means no compression.
        _slope = 1 - 1 / Math.Max(1, s.Ratio);
        // One-pole smoothing coefficient: 15 ms is 661.5 samples, which gives about 0.9985 per
        // sample.
        _attack = Math.Exp(-1 / (Math.Max(0.1, s.AttackMs) / 1000 * Rate));
        _release = Math.Exp(-1 / (Math.Max(1, s.ReleaseMs) / 1000 * Rate));
        _makeup = Math.Pow(10, s.Makeup / 20);
        // Decibels to a linear value: Makeup 5 gives about 1.78 and Ceiling -1 about 0.891; a
        // ceiling above 0 dB is held at 1.0.
        _ceiling = Math.Pow(10, Math.Min(0, s.Ceiling) / 20);
        _limRelease = Math.Exp(-1 / (0.08 * Rate));
    }

    public void Process(float[] buf, int offset, int count)
    {
        // count is in floats, not frames; the i + 1 test leaves an odd last float untouched.
        for (var i = offset; i + 1 < offset + count; i += 2)
        {
            double l = buf[i], r = buf[i + 1];
            foreach (var f in _eq) f.Run(ref l, ref r);
            var d = Math.Max(l * l, r * r);
            // The level is the power of the louder channel. The envelope rises at the attack rate
            // and falls at the release rate.
            _env = d > _env ? _attack * _env + (1 - _attack) * d : _release * _env + (1 - _release) * d;
            var over = 10 * Math.Log10(_env + 1e-12) - _thresh;
            // Example: an envelope of 0.1 is -10 dB, which is 10 dB over a -20 threshold; with a
            // slope of 2/3 the wanted gain is 10^(-6.67/20), about 0.46.
            var want = over > 0 ? Math.Pow(10, -over * _slope / 20) : 1;
            // Gain reduction deepens at once and recovers at the release rate.
            _gr = want < _gr ? want : _release * _gr + (1 - _release) * want;
            l *= _gr * _makeup;
            r *= _gr * _makeup;

            // The limiter looks five milliseconds ahead and delays the signal by the same five milliseconds, so the
            // gain is already down when a peak comes out.
            var peak = Math.Max(Math.Abs(l), Math.Abs(r));
            _peaks.Enqueue(peak);
            if (_peaks.Count > Look) _peaks.Dequeue();
            var max = 0.0;
            foreach (var p in _peaks) if (p > max) max = p;
            // The queue holds the last Look peaks, this one included. The target gain brings the
            // largest of them down to the ceiling; it drops at once and recovers over a fixed 80
            // ms.
            var target = max > _ceiling ? _ceiling / max : 1;
            _limGain = target < _limGain ? target : _limRelease * _limGain + (1 - _limRelease) * target;
            // Ring buffer of Look frames: each slot is read before it is overwritten, so the frame
            // that comes out was written Look calls earlier.
            var l0 = _delay[_pos * 2];
            var r0 = _delay[_pos * 2 + 1];
            _delay[_pos * 2] = (float)l;
            _delay[_pos * 2 + 1] = (float)r;
            _pos = (_pos + 1) % Look;
            // The clamp keeps every output sample within the ceiling, whatever the gain.
            buf[i] = (float)Math.Clamp(l0 * _limGain, -_ceiling, _ceiling);
            buf[i + 1] = (float)Math.Clamp(r0 * _limGain, -_ceiling, _ceiling);
        }
    }

    /// <summary>One stage of the equaliser: a biquad from the audio EQ cookbook formulas, state per channel.</summary>
    private sealed class Biquad
    {
        private readonly double b0, b1, b2, a1, a2;
        private double xl1, xl2, yl1, yl2, xr1, xr2, yr1, yr2;
        private readonly bool _flat;

        private Biquad(double b0, double b1, double b2, double a0, double a1, double a2, bool flat)
        {
            // Every coefficient is divided by a0, so Run can apply the difference equation without
            // it.
            this.b0 = b0 / a0; this.b1 = b1 / a0; this.b2 = b2 / a0; this.a1 = a1 / a0; this.a2 = a2 / a0;
            _flat = flat;
        }

        public static Biquad Peak(int rate, double f, double q, double db)
        {
            var a = Math.Pow(10, db / 40);
            var w = 2 * Math.PI * f / rate;
            var al = Math.Sin(w) / (2 * q);
            var c = Math.Cos(w);
            // A gain within 0.01 dB of zero marks the stage flat, and Run then passes samples
            // through unchanged.
            return new Biquad(1 + al * a, -2 * c, 1 - al * a, 1 + al / a, -2 * c, 1 - al / a, Math.Abs(db) < 0.01);
        }

        public static Biquad LowShelf(int rate, double f, double db)
        {
            var a = Math.Pow(10, db / 40);
            var w = 2 * Math.PI * f / rate;
            var c = Math.Cos(w);
            var al = Math.Sin(w) / 2 * Math.Sqrt(2);
            var s = 2 * Math.Sqrt(a) * al;
            return new Biquad(a * (a + 1 - (a - 1) * c + s), 2 * a * (a - 1 - (a + 1) * c), a * (a + 1 - (a - 1) * c - s), a + 1 + (a - 1) * c + s, -2 * (a - 1 + (a + 1) * c), a + 1 + (a - 1) * c - s, Math.Abs(db) < 0.01);
        }

        public static Biquad HighShelf(int rate, double f, double db)
        {
            var a = Math.Pow(10, db / 40);
            var w = 2 * Math.PI * f / rate;
            var c = Math.Cos(w);
            var al = Math.Sin(w) / 2 * Math.Sqrt(2);
            var s = 2 * Math.Sqrt(a) * al;
            return new Biquad(a * (a + 1 + (a - 1) * c + s), -2 * a * (a - 1 + (a + 1) * c), a * (a + 1 + (a - 1) * c - s), a + 1 - (a - 1) * c + s, 2 * (a - 1 - (a + 1) * c), a + 1 - (a - 1) * c - s, Math.Abs(db) < 0.01);
        }

        public void Run(ref double l, ref double r)
        {
            if (_flat) return;
            // Direct form I: each channel keeps its own two past inputs and two past outputs.
            var yl = b0 * l + b1 * xl1 + b2 * xl2 - a1 * yl1 - a2 * yl2;
            xl2 = xl1; xl1 = l; yl2 = yl1; yl1 = yl;
            var yr = b0 * r + b1 * xr1 + b2 * xr2 - a1 * yr1 - a2 * yr2;
            xr2 = xr1; xr1 = r; yr2 = yr1; yr1 = yr;
            l = yl; r = yr;
        }
    }
}
