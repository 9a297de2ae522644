using System;
using System.Linq;

namespace TalkCaster;

/// <summary>
/// The FM radio station sound. Five compressors on frequency bands, each band
/// steered slowly toward the profile's tonal balance; an exciter on the presence
/// band, a "sparkle" high shelf, a soft clipper and a lookahead limiter at -1 dBFS;
/// optional stereo widening; and an auto-gain in front. The targets come from the
/// profile for the chosen <see cref="FmSettings"/>, with Bass and Brightness shifting them.
/// While the microphone is on, the bass and air bands are eased, the width and the
/// exciter back off, and the balance and sparkle steering hold still.
/// </summary>
public sealed class FmProcessor
{
    /// <summary>
    /// Every coefficient in this class is computed for 44100 Hz. Audio at another rate moves all
    /// corner frequencies and time constants by the ratio of the rates.
    /// </summary>
    private const int Rate = 44100;

    // the bands: 0 bass (<100), 1 low-mid (100-400), 2 body (400 Hz-2 kHz),
    // 3 presence (2-6 kHz), 4 air (>6 kHz)
    private static readonly double[] Crossovers = { 100, 400, 2000, 6000 };

    private readonly BandCompressor[] _bands;
    private readonly double[] _target = new double[5];     // band trim target, dB
    private readonly Biquad _shelfL;
    private readonly Biquad _shelfR;
    private readonly double _exciter, _clipDrive, _ceiling, _wide;
    // Auto-gain
    private readonly double _agcTarget, _agcAtt, _agcRel, _agcGate, _agcRange, _micBassCut;
    private double _agcEnv = 1e-4, _agcDb;
    private double _mic;                 // mic-open factor 0..1
    private readonly double _micStep;    // per-sample step of the mic factor (~0.3 s ramp)
    /// <summary>
    /// A 30 Hz Butterworth high-pass (Q = 1/√2) keeps subsonic content out of the auto-gain
    /// measurement and out of everything after it.
    /// </summary>
    private readonly Biquad _subL = Biquad.HighPass(30, 0.70710678);
    private readonly Biquad _subR = Biquad.HighPass(30, 0.70710678);
    // Band splitting
    private readonly BandSplitter _splitL = new BandSplitter();
    private readonly BandSplitter _splitR = new BandSplitter();
    // Exciter
    private readonly Biquad _exHp1L = Biquad.HighPass(7000), _exHp2L = Biquad.HighPass(7000);
    private readonly Biquad _exHp1R = Biquad.HighPass(7000), _exHp2R = Biquad.HighPass(7000);
    // Lookahead limiter
    private const int Look = 220;
    private readonly double[] _delay = new double[Look * 2];
    private int _pos;
    private readonly double _limRelease;
    private double _limGain = 1;
    private readonly double[] _peaks = new double[Look];
    private int _peakPos;
    // Band balance
    private readonly double _powerCoef, _corrStep;
    private readonly double[] _bandPower = { 1e-6, 1e-6, 1e-6, 1e-6, 1e-6 };
    private readonly double[] _corrDb = new double[5];
    private readonly double[] _corrLin = { 1, 1, 1, 1, 1 };
    private int _balanceTick;
    private const double ShelfHz = 10000;
    // Top end
    private readonly Biquad _topL, _topR;
    // "Sparkle": a 10 kHz high shelf steered so the power above 9 kHz sits at a
    // set ratio to the power between 400 Hz and 2 kHz.
    private readonly Biquad _spHp1 = Biquad.HighPass(9000), _spHp2 = Biquad.HighPass(9000);
    private readonly Biquad _spMidL1 = Biquad.HighPass(400), _spMidL2 = Biquad.HighPass(400);
    private readonly Biquad _spMidL3 = Biquad.LowPass(2000), _spMidL4 = Biquad.LowPass(2000);
    private readonly Biquad _spMidR1 = Biquad.HighPass(400), _spMidR2 = Biquad.HighPass(400);
    private readonly Biquad _spMidR3 = Biquad.LowPass(2000), _spMidR4 = Biquad.LowPass(2000);
    private double _spTop = 1e-9, _spMid = 1e-6;
    private readonly double _sparkleTarget;
    private double _shelfDb, _shelfApplied;
    public FmSettings Settings { get; }

    // Set from the UI thread; the audio thread ramps toward it
    public volatile bool MicOn;

    public FmProcessor(FmSettings s)
    {
        Settings = s.Copy();
        FmProfile p = FmProfiles.For(s);
        // Both values are clamped to 0..10. Bass 5 and Brightness 6 leave the profile's targets
        // unchanged.
        int bass = Math.Clamp(s.Bass, 0, 10);
        int bright = Math.Clamp(s.Brightness, 0, 10);
        // Each band gets its own copy of the profile's settings
        _bands = p.Bands.Select(b => new FmBand(b.Threshold, b.Ratio, b.AttackMs,
            b.ReleaseMs, b.Makeup)).Select(b => new BandCompressor(b)).ToArray();
        // Band balance targets, relative to the body band
        _target[0] = p.BassTarget + 0.8 * (bass - 5);
        _target[1] = p.LowMidTarget;
        // The body band is the reference, so it is never corrected and its _corrLin stays 1.
        _target[2] = 0;
        _target[3] = p.PresenceTarget + 0.25 * (bright - 6);
        _target[4] = p.AirTarget + (bright - 6);
        _powerCoef = Math.Exp(-1.0 / (3.0 * Rate));  // 3 s band power average
        // Errors are clamped to ±6 dB and steps come every 32 samples, so correction moves at most
        // 6 × 8 / 32 = 1.5 dB per second.
        _corrStep = 8.0 / Rate;                       // balance step per dB of error
        // Brightness 0 makes this zero, and the exciter branch is then skipped entirely.
        _exciter = p.Exciter * bright / 6;
        _clipDrive = Math.Pow(10, p.ClipDb / 20);
        _ceiling = Math.Pow(10, -1.0 / 20);           // -1 dBFS
        _wide = s.Wide ? p.Width : 0;
        _micBassCut = p.MicBassCut;
        _topL = Biquad.LowPass(p.TopHz, 0.6);
        _topR = Biquad.LowPass(p.TopHz, 0.6);
        // A 0 dB shelf passes audio unchanged until the sparkle steer moves it.
        _shelfL = Biquad.HighShelf(ShelfHz, 0);
        _shelfR = Biquad.HighShelf(ShelfHz, 0);
        _sparkleTarget = p.SparkleTarget + (bright - 6);
        // Auto-gain
        _agcTarget = p.AgcTarget;
        _agcRange = p.AgcRangeDb;
        _agcAtt = Math.Exp(-1.0 / (p.AgcAttackS * Rate));
        _agcRel = Math.Exp(-1.0 / (p.AgcReleaseS * Rate));
        _agcGate = Math.Pow(10, p.AgcGateDb / 20);
        // 0.3 × 44100 = 13230 samples from mic closed to fully open.
        _micStep = 1.0 / (0.3 * Rate);
        // Lookahead limiter
        _limRelease = Math.Exp(-1.0 / (0.06 * Rate));    // 60 ms
    }

    // Gain reduction per band, dB
    public double[] Reduction => _bands.Select(b => b.ReductionDb).ToArray();
    public double SparkleDb => _shelfDb;
    // Balance correction per band, dB
    public double[] Balance => (double[])_corrDb.Clone();

    /// <summary>Processes interleaved stereo <paramref name="buf"/> in place.</summary>
    public void Process(float[] buf, int offset, int count)
    {
        // MicOn is read once per call, so the whole buffer ramps toward one target.
        double micTarget = MicOn ? 1.0 : 0.0;
        Span<double> bandsL = stackalloc double[5], bandsR = stackalloc double[5];

        // count is in floats. With an odd count, the last float is left untouched.
        for (int i = offset; i + 1 < offset + count; i += 2)
        {
            // Mic open/close
            if (_mic != micTarget)
                _mic = _mic < micTarget ? Math.Min(micTarget, _mic + _micStep) : Math.Max(micTarget, _mic - _micStep);

            // Auto gain
            double L = _subL.Run(buf[i]), R = _subR.Run(buf[i + 1]);
            double e = 0.5 * (L * L + R * R);
            _agcEnv = e > _agcEnv ? _agcAtt * _agcEnv + (1 - _agcAtt) * e
                                  : _agcRel * _agcEnv + (1 - _agcRel) * e;
            // This is a linear RMS value, and it is compared with the linear _agcGate.
            double rms = Math.Sqrt(_agcEnv);
            // Below the gate the auto-gain holds its last value instead of chasing silence.
            if (rms > _agcGate)
            {
                // Adjust gain
                double wanted = Math.Clamp(_agcTarget - 20 * Math.Log10(rms + 1e-12), -_agcRange, _agcRange);
                // Falling gain uses the attack coefficient and rising gain the release one. The
                // factor 4 makes the gain move four times faster than that coefficient alone.
                double k = wanted < _agcDb ? 1 - _agcAtt : 1 - _agcRel;
                _agcDb += (wanted - _agcDb) * k * 4;
            }
            double g = Math.Pow(10, _agcDb / 20);
            L *= g; R *= g;

            // Width
            double wide = _wide * (1 - _mic);
            // With the mic fully open the width is zero. Centred content has no side signal and
            // passes unchanged in any case.
            if (wide > 0)
            {
                double m = 0.5 * (L + R), sd = 0.5 * (L - R) * (1 + wide);
                L = m + sd; R = m - sd;
            }

            // Bands
            _splitL.Run(L, bandsL);
            _splitR.Run(R, bandsR);

            double L2 = 0, R2 = 0, gainMid = 1;
            for (int k = 0; k < 5; k++)
            {
                // With the mic on, the bass and air bands are eased
                double mc = k == 0 ? -_micBassCut * _mic
                          : k == 4 ? -1.0 * _mic : 0;
                double gk = _bands[k].Gain(bandsL[k], bandsR[k], mc) * _corrLin[k];
                if (k == 3) gainMid = gk;
                double a = bandsL[k] * gk, b = bandsR[k] * gk;
                // Power is measured after gain and correction, so the balance steering works on
                // its own result.
                _bandPower[k] = _powerCoef * _bandPower[k] + (1 - _powerCoef) * (a * a + b * b);
                L2 += a; R2 += b;
            }

            // Balance: steer every 32 samples
            if (++_balanceTick >= 32)
            {
                _balanceTick = 0;
                // ...only while the microphone is off and the auto-gain isn't gated
                if (rms > _agcGate && _mic < 0.5)
                {
                    double refDb = 10 * Math.Log10(_bandPower[2] + 1e-15);
                    for (int k = 0; k < 5; k++)
                    {
                        if (k == 2) continue;
                        double err = _target[k] - (10 * Math.Log10(_bandPower[k] + 1e-15) - refDb);
                        // Corrections are limited to ±10 dB, with the air band allowed up to +12
                        // dB.
                        _corrDb[k] = Math.Clamp(_corrDb[k] + Math.Clamp(err, -6, 6) * _corrStep, -10, k == 4 ? 12 : 10);
                        _corrLin[k] = Math.Pow(10, _corrDb[k] / 20);
                    }
                }
            }

            // Exciter
            if (_exciter > 0)
            {
                // Saturated presence band, high-passed at 7 kHz; half as much with the mic on
                double exAmount = _exciter * (1.0 - 0.5 * _mic);
                // tanh(3x)/3 is close to x for small x and never exceeds 1/3, so peaks add
                // harmonics. The two 7 kHz high-passes keep only the top of them.
                double exL = _exHp2L.Run(_exHp1L.Run(Math.Tanh(3 * bandsL[3] * gainMid) / 3d));
                double exR = _exHp2R.Run(_exHp1R.Run(Math.Tanh(3 * bandsR[3] * gainMid) / 3d));
                L2 += exL * exAmount; R2 += exR * exAmount;
            }

            // Top
            L2 = _topL.Run(_shelfL.Run(L2)); R2 = _topR.Run(_shelfR.Run(R2));
            // Sparkle measurement: power above 9 kHz against 400 Hz-2 kHz
            double ss = 0.5 * (L2 + R2);
            double sHp = _spHp2.Run(_spHp1.Run(ss));
            double sMidL = _spMidL4.Run(_spMidL3.Run(_spMidL2.Run(_spMidL1.Run(L2))));
            double sMidR = _spMidR4.Run(_spMidR3.Run(_spMidR2.Run(_spMidR1.Run(R2))));
            _spTop = _powerCoef * _spTop + (1 - _powerCoef) * 2 * sHp * sHp;
            _spMid = _powerCoef * _spMid + (1 - _powerCoef) * (sMidL * sMidL + sMidR * sMidR);
            // Sparkle steer, on the balance tick, only while the mic is off
            if (_balanceTick == 0 && rms > _agcGate && _mic < 0.5)
            {
                double ratio = 10 * Math.Log10((_spTop + 1e-15) / (_spMid + 1e-15));
                double wanted = _sparkleTarget - ratio;
                _shelfDb = Math.Clamp(_shelfDb + Math.Clamp(wanted, -6, 6) * _corrStep, -6, 8);
                // Redesign the shelf only once it has moved noticeably
                if (Math.Abs(_shelfDb - _shelfApplied) >= 0.05)
                {
                    _shelfApplied = _shelfDb;
                    _shelfL.MakeHighShelf(ShelfHz, _shelfDb); _shelfR.MakeHighShelf(ShelfHz, _shelfDb);
                }
            }
            // Example: ClipDb 3 gives a drive of about 1.413.
            L2 = SoftClip(L2 * _clipDrive);
            R2 = SoftClip(R2 * _clipDrive);

            // Lookahead limiter: the gain follows the highest peak in the window
            double peak = Math.Max(Math.Abs(L2), Math.Abs(R2));
            // The gain follows the largest peak among the last Look samples.
            _peaks[_peakPos] = peak;
            _peakPos = (_peakPos + 1) % Look;
            double neededPeak = 0;
            for (int k = 0; k < Look; k++) if (_peaks[k] > neededPeak) neededPeak = _peaks[k];
            double wantG = neededPeak > _ceiling ? _ceiling / neededPeak : 1.0;
            // Gain drops at once and recovers with the 60 ms release.
            _limGain = wantG < _limGain ? wantG : _limRelease * _limGain + (1 - _limRelease) * wantG;

            // Read before write: this slot returns the frame stored Look samples earlier.
            double outL = _delay[_pos * 2], outR = _delay[_pos * 2 + 1];
            _delay[_pos * 2] = L2;
            _delay[_pos * 2 + 1] = R2;
            _pos = (_pos + 1) % Look;

            // Whatever the limiter gain, output never exceeds the -1 dBFS ceiling (about 0.891).
            buf[i] = (float)Math.Clamp(outL * _limGain, -_ceiling, _ceiling);
            buf[i + 1] = (float)Math.Clamp(outR * _limGain, -_ceiling, _ceiling);
        }
    }

    /// <summary>Soft clipper: straight up to 0.5, then a tanh curve that
    /// approaches 1.0.</summary>
    private static double SoftClip(double x)
    {
        // Slope is 1 on both sides of 0.5, so there is no kink. Example: x = 1 gives 0.881, and
        // |output| stays below 1.
        double a = Math.Abs(x);
        if (a <= 0.5) return x;
        double eased = 0.5 + 0.5 * Math.Tanh((a - 0.5) / 0.5);
        return Math.Sign(x) * eased;
    }

    // --- DSP blocks -------------------------------------------------------

    /// <summary>Soft-knee compressor on one band, with a gate below which the
    /// gain holds.</summary>
    private sealed class BandCompressor
    {
        public double Threshold;
        public double Ratio;
        public double Makeup;
        private readonly double _attEnv, _relEnv;   // envelope smoothing
        private readonly double _attGain, _relGain; // gain smoothing
        private readonly double _gateLin;           // below this envelope the gain holds
        private double _env, _grDb;

        public BandCompressor(FmBand s)
        {
            Threshold = s.Threshold; Ratio = s.Ratio; Makeup = s.Makeup;
            // The envelope attack is never faster than 4 ms.
            _attEnv = Coef(Math.Max(0.004, s.AttackMs / 1000.0));
            _relEnv = _attEnv;                              // envelope rides at attack speed, gain decides the speed
            // Gain attack uses twice the configured attack time, and release three times the
            // configured release time.
            _attGain = Coef(s.AttackMs / 1000.0 * 2);
            _relGain = Coef(s.ReleaseMs / 1000.0 * 3);
            // About -61 dB of power. Below it the reduction holds, but makeup still applies.
            _gateLin = Math.Pow(10, -5.8) / 2;
        }

        /// <summary>
        /// Times are floored at 0.2 ms.
        /// </summary>
        private static double Coef(double seconds) => Math.Exp(-1.0 / (Math.Max(0.0002, seconds) * Rate));

        /// <summary>
        /// Linear gain for the band, including makeup and <paramref name="extraMakeupDb"/>.
        /// The knee spans 6 dB around the threshold.
        /// </summary>
        public double Gain(double l, double r, double extraMakeupDb)
        {
            double x = 0.5 * (l * l + r * r);
            _env = x > _env ? _attEnv * _env + (1 - _attEnv) * x : _relEnv * _env + (1 - _relEnv) * x;
            if (_env > _gateLin)
            {
                double overDb = 10 * Math.Log10(_env + 1e-24) + 3 - Threshold;
                // At overDb = -3 the knee meets 0, and at +3 it meets the straight line. Example:
                // ratio 4 at overDb 0 gives about -0.56 dB.
                double wantedGr = overDb <= -3 ? 0
                    : overDb >= 3 ? -overDb * (1 - 1 / Ratio)
                    : -(1 - 1 / Ratio) * (overDb + 3) * (overDb + 3) / 12.0;   // soft knee
                // Moving toward more reduction uses the attack coefficient.
                _grDb = wantedGr < _grDb ? _attGain * _grDb + (1 - _attGain) * wantedGr
                                         : _relGain * _grDb + (1 - _relGain) * wantedGr;
            }
            return Math.Pow(10, (_grDb + Makeup + extraMakeupDb) / 20);
        }

        /// <summary>Current reduction amount in dB.</summary>
        public double ReductionDb => -_grDb;
    }

    /// <summary>
    /// Two-way crossover: the low and high halves, each twice low- or
    /// high-passed Butterworth.
    /// </summary>
    private sealed class Split
    {
        private readonly Biquad _lp1, _lp2, _hp1, _hp2;
        public Split(double f)
        {
            _lp1 = Biquad.LowPass(f); _lp2 = Biquad.LowPass(f);
            _hp1 = Biquad.HighPass(f); _hp2 = Biquad.HighPass(f);
        }
        /// <summary>
        /// Two Butterworth stages in cascade give 24 dB/octave halves whose sum has flat magnitude.
        /// </summary>
        public (double low, double high) Run(double x) =>
            (_lp2.Run(_lp1.Run(x)), _hp2.Run(_hp1.Run(x)));
    }

    /// <summary>
    /// Splits into 5 bands by a tree of <see cref="Split"/>s, from the top
    /// crossover down, and runs the upper bands through all-pass filters at
    /// the crossovers below them so all bands stay phase-aligned.
    /// </summary>
    private sealed class BandSplitter
    {
        /// <summary>
        /// Reversed, so _splits[0] is the 6 kHz split.
        /// </summary>
        private readonly Split[] _splits = Crossovers.Reverse().Select(f => new Split(f)).ToArray();
        /// <summary>
        /// Each upper band passes the all-passes of the crossovers it did not go through: air all
        /// three, presence 400 and 100, body only 100.
        /// </summary>
        private readonly Biquad[] _ap4 = { Biquad.AllPass(2000), Biquad.AllPass(400), Biquad.AllPass(100) };
        private readonly Biquad[] _ap3 = { Biquad.AllPass(400), Biquad.AllPass(100) };
        private readonly Biquad _ap2 = Biquad.AllPass(100);
        public void Run(double x, Span<double> bands)
        {
            var (low, air) = _splits[0].Run(x);
            var (low2, presence) = _splits[1].Run(low);
            var (low3, body) = _splits[2].Run(low2);
            var (bass, lowMid) = _splits[3].Run(low3);
            foreach (Biquad ap in _ap4) air = ap.Run(air);
            foreach (Biquad ap in _ap3) presence = ap.Run(presence);
            bands[0] = bass; bands[1] = lowMid; bands[2] = _ap2.Run(body); bands[3] = presence; bands[4] = air;
        }
    }

    /// <summary> One biquad. Normalized by a0, double precision.</summary>
    private sealed class Biquad
    {
        private double b0, b1, b2, a1, a2, x1, x2, y1, y2;

        /// <summary>
        /// Coefficients are divided by a0 once here, so Run needs no division.
        /// </summary>
        private Biquad(double b0, double b1, double b2, double a0, double a1, double a2) => Set(b0, b1, b2, a0, a1, a2);
        private void Set(double b0, double b1, double b2, double a0, double a1, double a2)
        { this.b0 = b0 / a0; this.b1 = b1 / a0; this.b2 = b2 / a0; this.a1 = a1 / a0; this.a2 = a2 / a0; }

        /// <summary>Retunes to a high shelf without resetting the filter state.</summary>
        public void MakeHighShelf(double f, double db)
        { Biquad h = HighShelf(f, db); b0 = h.b0; b1 = h.b1; b2 = h.b2; a1 = h.a1; a2 = h.a2; }

        private static (double w, double cos, double sin) W(double f)
        { double w = 2 * Math.PI * f / Rate; return (w, Math.Cos(w), Math.Sin(w)); }

        public static Biquad LowPass(double f, double q = 0.70710678)
        { var (_, c, s) = W(f); double al = s / (2 * q); return new Biquad((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + al, -2 * c, 1 - al); }
        public static Biquad HighPass(double f, double q = 0.70710678)
        { var (_, c, s) = W(f); double al = s / (2 * q); return new Biquad((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + al, -2 * c, 1 - al); }
        /// <summary>
        /// The numerator is the denominator reversed, which gives flat magnitude.
        /// </summary>
        public static Biquad AllPass(double f, double q = 0.70710678)
        { var (_, c, s) = W(f); double al = s / (2 * q); return new Biquad(1 - al, -2 * c, 1 + al, 1 + al, -2 * c, 1 - al); }

        /// <summary>
        /// RBJ high shelf with a slope of 1, gain in dB.
        /// </summary>
        public static Biquad HighShelf(double f, double db)
        {
            double a = Math.Pow(10, db / 40);
            var (_, c, sinw) = W(f);
            // This is alpha for a shelf slope of 1.
            double sn = sinw / 2 * Math.Sqrt(2);
            double b = 2 * Math.Sqrt(a) * sn;
            return new Biquad(a * (a + 1 + (a - 1) * c + b), -2 * a * (a - 1 + (a + 1) * c), a * (a + 1 + (a - 1) * c - b),
                a + 1 - (a - 1) * c + b, 2 * (a - 1 - (a + 1) * c), a + 1 - (a - 1) * c - b);
        }

        public double Run(double x)
        {
            // Direct form I, with two inputs and two outputs kept.
            double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            x2 = x1; x1 = x; y2 = y1; y1 = y;
            return y;
        }
    }
}
