using NAudio.Wave;

namespace TalkCaster;

/// <summary>
/// Broadcast microphone processing: high-pass to remove rumble, EQ, a
/// de-esser, a noise gate, a leveller, and a compressor with makeup gain.
/// </summary>
public sealed class MicProcessor
{
    private readonly Filter? _hp;
    private readonly Filter[] _eq = new Filter[3];
    private readonly Filter _ess;
    private double _essFull = 1e-9;
    private double _essEnv;
    private double _essGain = 1;
    private readonly double _essAtt, _essRel;

    // Noise gate with hold and a slower release: it only opens for real
    // speech, and once open stays open through the brief drops between words
    // so it never chops a sentence into pieces.
    private readonly double _gateFloor, _gateEnvRel;
    private readonly double _gateLin;
    private readonly double _gateHoldFrames;
    private double _gateHold;
    private double _gateEnv;

    // Gain-riding leveller: a slow envelope follower that measures how loud
    // the speaker has been over the last second or two, and nudges the gain
    // toward a steady target. Unlike the compressor, which flattens each
    // syllable, this changes the level slowly enough to sound like a person
    // adjusting their own microphone: it tames "this part was quiet, that
    // part wasn't" without choking the dynamics. Gain updates only while the
    // gate is open, so silence is never boosted, and a max cap keeps a very
    // quiet word from becoming a roar.
    private readonly bool _leveler;
    private readonly double _lvRms, _lvMax, _lvRel;
    private double _lvEnv = 0.006;
    private double _lvGain = 1;

    // Compressor as a downward gain computer: it reduces gain only when the
    // level is above the threshold, and otherwise stays at unity.
    private readonly double _thresh, _slope, _makeup, _deEss;
    private readonly double _att, _rel, _gateRel;
    private readonly double _fast;
    private double _env = 1e-6;
    private double _gr = 1;
    private double _gate = 1;

    public MicProcessor(MicFxSettings s)
    {
        int rate = AudioEngine.Rate;
        // Converts a time constant in seconds into a one-pole smoothing coefficient at 44100 Hz.
        // For example, 0.010 s gives exp(-1/441), about 0.9977. Every time constant below assumes
        // the buffers arrive at this rate.
        double Coef(double seconds) => Math.Exp(-1 / (seconds * rate));

        // Left null when the high-pass is off; Process calls it with ?. so the stage is simply
        // skipped.
        _hp = s.HighPass ? Filter.HighPass(rate, Math.Clamp(s.HighPassHz, 40, 200)) : null;
        _eq[0] = Filter.LowShelf(rate, Math.Clamp(s.BassHz, 60, 400), s.Bass);
        _eq[1] = Filter.Peak(rate, Math.Clamp(s.PresenceHz, 1000, 8000), 1.0, s.Presence);
        _eq[2] = Filter.HighShelf(rate, Math.Clamp(s.TrebleHz, 4000, 16000), s.Treble);
        _ess = Filter.HighPass(rate, 4500);
        _essAtt = Coef(0.001);
        _essRel = Coef(0.05);
        // This is the gain applied while the gate is closed. A range of 20 dB gives 0.1, and the
        // range is held between 6 and 80 dB.
        _gateFloor = Math.Pow(10, -Math.Clamp(s.GateRangeDb, 6, 80) / 20);
        _gateEnvRel = Coef(0.010);
        // The hold is counted in stereo frames, one per loop pass: 0.040 × 44100 = 1764 frames.
        _gateHoldFrames = 0.040 * rate;
        // At -89 dB or lower the threshold is 0. The envelope is never negative, so the hold is
        // refreshed on every frame and the gate never closes.
        _gateLin = s.GateThreshold <= -89 ? 0 : Math.Pow(10, s.GateThreshold / 20);
        _thresh = s.Threshold;
        // A ratio of 4 gives a slope of 0.75. A ratio below 1 is treated as 1, which gives slope 0
        // and no gain reduction.
        _slope = 1 - 1 / Math.Max(1, s.Ratio);
        // Converts dB to linear gain: 6 dB is about 2.0.
        _makeup = Math.Pow(10, s.Makeup / 20);
        _deEss = Math.Max(0, s.DeEss);
        _att = Coef(0.010);
        _rel = Coef(0.200);
        _gateRel = Coef(Math.Clamp(s.GateReleaseMs, 20, 1000) / 1000);
        _fast = Coef(0.002);
        _leveler = s.Leveler;
        // The leveller's largest boost. For example, 12 dB gives about 3.98.
        _lvMax = Math.Pow(10, Math.Clamp(s.LevelerMaxDb, 0, 30) / 20);
        // The target RMS, about 0.063, which is -24 dBFS. It is compared with the square root of
        // the mean-square envelope.
        _lvRms = Math.Pow(10, -1.2);
        // With a 1.5 s time constant, the envelope and the gain follow the speaker over seconds
        // rather than syllables.
        _lvRel = Coef(1.5);
    }

    /// <summary>Process one block of stereo float samples in place.</summary>
    public void Process(float[] buf, int offset, int count)
    {
        // Samples are interleaved left/right. A trailing odd sample in the block is left
        // untouched.
        for (int i = offset; i + 1 < offset + count; i += 2)
        {
            double l = buf[i], r = buf[i + 1];

            _hp?.Run(ref l, ref r);

            // Gate with hold and a slow release. The envelope attacks quickly
            // and releases slowly; the gain opens quickly when speech arrives
            // and closes gently; and there's a little hold between words so
            // the gate doesn't pump on and off through a sentence.
            double lvl = Math.Max(Math.Abs(l), Math.Abs(r));
            // The envelope jumps straight up to a new peak and falls back with a 10 ms time
            // constant.
            _gateEnv = lvl > _gateEnv ? lvl : _gateEnvRel * _gateEnv + (1 - _gateEnvRel) * lvl;
            if (_gateEnv >= _gateLin) _gateHold = _gateHoldFrames;
            else if (_gateHold > 0) _gateHold--;
            double want = _gateHold > 0 ? 1 : _gateFloor;
            // The gain rises toward open with the 2 ms coefficient and falls toward the floor at
            // the user's release time.
            _gate = want > _gate ? _fast * _gate + (1 - _fast) * want : _gateRel * _gate + (1 - _gateRel) * want;
            l *= _gate; r *= _gate;

            // Level the gain before the compressor. It holds still while the
            // gate is closed so it never boosts the noise floor.
            if (_leveler)
            {
                // The envelope is only fed while the gate is mostly open, so pauses don't drag the
                // average down and cause a boost afterwards.
                if (_gate > 0.7) _lvEnv = _lvRel * _lvEnv + (1 - _lvRel) * (l * l + r * r) / 2;
                // The 1e-12 avoids a divide by zero. For example, an RMS of 0.02 asks for about
                // 3.16 (10 dB), capped at _lvMax. The 0.5 bound means the leveller never cuts more
                // than about 6 dB.
                double tgt = Math.Clamp(_lvRms / Math.Sqrt(_lvEnv + 1e-12), 0.5, _lvMax);
                _lvGain = _lvRel * _lvGain + (1 - _lvRel) * tgt;
                l *= _lvGain; r *= _lvGain;
            }

            // The EQ runs after the leveller, so shelf and presence boosts are applied to an
            // already levelled voice.
            foreach (var f in _eq)
                f.Run(ref l, ref r);

            // Compressor: level follower, then downward gain computer.
            double lev = Math.Max(l * l, r * r);
            // The envelope rises with the 10 ms coefficient and falls with the 200 ms one.
            _env = lev > _env ? _att * _env + (1 - _att) * lev : _rel * _env + (1 - _rel) * lev;
            // Worked example: threshold -20 and envelope -10 dB give over = 10. At ratio 4 the
            // gain drops 7.5 dB, to about 0.42.
            double over = 10 * Math.Log10(_env + 1e-12) - _thresh;
            double want2 = over > 0 ? Math.Pow(10, -over * _slope / 20) : 1;
            // The gain falls with the attack coefficient and recovers with the release
            // coefficient.
            _gr = want2 < _gr ? _att * _gr + (1 - _att) * want2 : _rel * _gr + (1 - _rel) * want2;

            l *= _gr * _makeup;
            r *= _gr * _makeup;

            // De-esser: compare the high band with the whole signal and turn
            // individual sibilants down. Done after the compressor and makeup
            // gain so it's comparing the levels the listener will hear. Off
            // entirely when DeEss is zero.
            if (_deEss > 0)
            {
                // The band is filtered from copies because Run works in place, and l and r must
                // stay full-band.
                double hl = l, hr = r;
                _ess.Run(ref hl, ref hr);
                double he = (hl * hl + hr * hr) / 2, fe = (l * l + r * r) / 2;
                // Both envelopes share a 1 ms attack and a 50 ms release, so a sibilant and its
                // context are compared on the same timing.
                _essEnv = he > _essEnv ? _essAtt * _essEnv + (1 - _essAtt) * he : _essRel * _essEnv + (1 - _essRel) * he;
                _essFull = fe > _essFull ? _essAtt * _essFull + (1 - _essAtt) * fe : _essRel * _essFull + (1 - _essRel) * fe;
                // The floor and scale keep a soft S a little above the body of
                // the voice from being mistaken for a hissed one, and keep
                // noise in the pauses from making the de-esser duck the
                // silence between words.
                double essOver = 10 * Math.Log10((_essEnv + 1e-12) / (_essFull + 1e-12));
                // essOver is the high band's level relative to the whole signal. At 0 dB the cut
                // is (0+6)·1.5 = 9 dB, capped at DeEss. At -6 dB or lower there is no cut.
                double essTgt = Math.Clamp((essOver + 6) * 1.5, 0, _deEss);
                double wantG = Math.Pow(10, -essTgt / 20);
                _essGain = wantG < _essGain ? _essAtt * _essGain + (1 - _essAtt) * wantG : _essRel * _essGain + (1 - _essRel) * wantG;
                // Adding hl·(g-1) scales only the high-band part by g. The rest of the voice
                // passes at its original level.
                l += hl * (_essGain - 1);
                r += hr * (_essGain - 1);
            }

            // Safety ceiling. Clamping at 1.0 chops the top off every loud
            // sample, which is harsh distortion, and a makeup gain or shelf
            // boost can push the signal there on a hot microphone. Everything
            // up to 0.7 passes through untouched; above that the excess is
            // rolled into the next 0.19, so the output never goes past 0.89.
            buf[i] = SoftCeiling(l);
            buf[i + 1] = SoftCeiling(r);
        }
    }

    // The roll-off is continuous at 0.7 and only approaches 0.89 as x grows,
    // so the signal can never slam the clipper.
    private static float SoftCeiling(double x)
    {
        double a = Math.Abs(x);
        // At or below 0.7 the sample passes exactly, so normal speech is unaffected.
        if (a <= 0.7) return (float)x;
        const double span = 0.19;
        // Worked example: an input of 1.0 gives 0.7 + 0.19·tanh(1.579), which is about 0.874. The
        // slope at 0.7 is 1, so there is no kink.
        double y = 0.7 + span * Math.Tanh((a - 0.7) / span);
        return (float)(x < 0 ? -y : y);
    }

    /// <summary>Direct Form I stereo biquad.</summary>
    private sealed class Filter
    {
        private readonly double b0, b1, b2, a1, a2;
        private readonly bool _flat;
        private double xl1, xl2, yl1, yl2, xr1, xr2, yr1, yr2;

        /// <summary>
        /// Every coefficient is divided by a0 here, so Run needs no division per sample.
        /// </summary>
        private Filter(double b0, double b1, double b2, double a0, double a1, double a2, bool flat = false)
        {
            this.b0 = b0 / a0; this.b1 = b1 / a0; this.b2 = b2 / a0;
            this.a1 = a1 / a0; this.a2 = a2 / a0; _flat = flat;
        }

        public static Filter HighPass(int rate, double f)
        {
            // The 1.414 sets Q to about 0.707, a Butterworth response with no peak at the corner.
            double w = 2 * Math.PI * f / rate, c = Math.Cos(w), al = Math.Sin(w) / 1.414;
            return new Filter((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + al, -2 * c, 1 - al);
        }

        /// <summary>Band-pass with 0 dB gain at the centre frequency.</summary>
        public static Filter BandPass(int rate, double f, double q)
        {
            double w = 2 * Math.PI * f / rate, al = Math.Sin(w) / (2 * q), c = Math.Cos(w);
            return new Filter(al, 0, -al, 1 + al, -2 * c, 1 - al);
        }

        public static Filter Peak(int rate, double f, double q, double db)
        {
            double A = Math.Pow(10, db / 40), w = 2 * Math.PI * f / rate, al = Math.Sin(w) / (2 * q), c = Math.Cos(w);
            // Under 0.01 dB the filter is marked flat, and Run passes the samples through without
            // touching its state.
            return new Filter(1 + al * A, -2 * c, 1 - al * A, 1 + al / A, -2 * c, 1 - al / A, Math.Abs(db) < 0.01);
        }

        public static Filter LowShelf(int rate, double f, double db)
        {
            double A = Math.Pow(10, db / 40), w = 2 * Math.PI * f / rate, c = Math.Cos(w);
            double al = Math.Sin(w) / 2 * Math.Sqrt(2), t = 2 * Math.Sqrt(A) * al;
            return new Filter(A * (A + 1 - (A - 1) * c + t), 2 * A * (A - 1 - (A + 1) * c),
                A * (A + 1 - (A - 1) * c - t), A + 1 + (A - 1) * c + t, -2 * (A - 1 + (A + 1) * c),
                A + 1 + (A - 1) * c - t, Math.Abs(db) < 0.01);
        }

        public static Filter HighShelf(int rate, double f, double db)
        {
            double A = Math.Pow(10, db / 40), w = 2 * Math.PI * f / rate, c = Math.Cos(w);
            double al = Math.Sin(w) / 2 * Math.Sqrt(2), t = 2 * Math.Sqrt(A) * al;
            return new Filter(A * (A + 1 + (A - 1) * c + t), -2 * A * (A - 1 + (A + 1) * c),
                A * (A + 1 + (A - 1) * c - t), A + 1 - (A - 1) * c + t, 2 * (A - 1 - (A + 1) * c),
                A + 1 - (A - 1) * c - t, Math.Abs(db) < 0.01);
        }

        public void Run(ref double l, ref double r)
        {
            // A flat filter leaves its history at zero. Nothing is kept for it.
            if (_flat) return;
            double yL = b0 * l + b1 * xl1 + b2 * xl2 - a1 * yl1 - a2 * yl2;
            xl2 = xl1; xl1 = l; yl2 = yl1; yl1 = yL;
            double yR = b0 * r + b1 * xr1 + b2 * xr2 - a1 * yr1 - a2 * yr2;
            xr2 = xr1; xr1 = r; yr2 = yr1; yr1 = yR;
            l = yL; r = yR;
        }
    }
}
