namespace TalkCaster;

/// <summary>Thread-safe level tracker. The audio thread pushes samples; the UI
/// takes a snapshot. Readings hold dBFS, where 0 dB means clipping.</summary>
public sealed class LevelMeter {
    readonly object _gate = new();
    double _peak, _sum; long _count; int _clips;

    public void Measure(float[] buf, int offset, int count) {
        double peak = 0, sum = 0;
        int clips = 0;
        for (int i = offset; i < offset + count; i++) {
            float s = MathF.Abs(buf[i]);
            if (s > peak) peak = s;
            // 0.989 is about -0.1 dBFS; every sample at or above it counts as a clip.
            if (s >= 0.989f) clips++;
            sum += s * s;
        }
        // Summing happens before the lock, so the audio thread holds it only briefly.
        lock (_gate) {
            if (peak > _peak) _peak = peak;
            _sum += sum;
            _count += count;
            _clips += clips;
        }
    }

    /// <summary>
    /// A reading covers the samples since the previous Take; all totals reset.
    /// </summary>
    public Reading Take() {
        lock (_gate) {
            // RMS dB is 10·log10 of the mean square, and 1e-12 keeps the log finite on silence. A
            // mean square of 0.01 gives -20.
            var r = new Reading(ToDb(_peak), _count == 0 ? -90 : Math.Max(-90, 10 * Math.Log10(_sum / _count + 1e-12)), _clips, _count > 0);
            _peak = _sum = 0; _count = 0; _clips = 0;
            return r;
        }
    }

    static double ToDb(double x) => x <= 0 ? -90 : Math.Max(-90, 20 * Math.Log10(x));

    /// <summary>Speech for dBFS: "minus 18", or "silent" at the floor.</summary>
    public static string Say(double db) => db <= -89 ? "silent" : $"minus {Math.Max(0, (int)Math.Round(-db))}";

    public readonly record struct Reading(double PeakDb, double RmsDb, int Clips, bool HadSound) {
        /// <summary>True when nothing was measured or the average level stayed
        /// below the given dB.</summary>
        public bool Silent(double belowDb) => !HadSound || (RmsDb < belowDb);
    }
}
