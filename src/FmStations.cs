namespace TalkCaster;

/// <summary>One band's compressor: threshold and makeup in dB, attack and release in milliseconds.</summary>
public sealed record FmBand(double Threshold, double Ratio, double AttackMs, double ReleaseMs, double Makeup);

/// <summary>What an FM sound is made of, for <see cref="FmProcessor"/>: five band compressors (bass
/// below 100 Hz, low-mid, body, presence 2-6 kHz, air above 6 kHz) and the targets it steers toward.
/// The band targets are in dB relative to the body band.</summary>
public sealed record FmProfile
{
    public FmBand[] Bands { get; init; } = [];
    public double BassTarget { get; init; }
    public double LowMidTarget { get; init; }
    public double PresenceTarget { get; init; }
    public double AirTarget { get; init; }
    /// <summary>How much of the saturated presence band is added back above 7 kHz.</summary>
    public double Exciter { get; init; }
    /// <summary>Drive into the soft clipper, dB.</summary>
    public double ClipDb { get; init; }
    /// <summary>Extra side signal for stereo width, 0.3 = 30 % more.</summary>
    public double Width { get; init; }
    /// <summary>How far the bass band is eased while the microphone is on, dB.</summary>
    public double MicBassCut { get; init; }
    /// <summary>The low-pass at the top of the audio, Hz.</summary>
    public double TopHz { get; init; }
    /// <summary>Power above 9 kHz against 400 Hz-2 kHz, dB.</summary>
    public double SparkleTarget { get; init; }
    /// <summary>The auto-gain: its level in dB RMS, how far it may move, how fast (seconds), and
    /// the level in dB below which it holds.</summary>
    public double AgcTarget { get; init; }
    public double AgcRangeDb { get; init; }
    public double AgcAttackS { get; init; }
    public double AgcReleaseS { get; init; }
    public double AgcGateDb { get; init; }
}

/// <summary>The profiles of the built-in styles, and the one that goes with FM settings.</summary>
public static class FmProfiles
{
    /// <summary>Five bands from one setting: the lower a band, the slower its attack and release.</summary>
    internal static FmBand[] Bands(double threshold, double ratio, double attackMs, double releaseMs, double makeup)
        => new[] { 2, 1.5, 1, 0.7, 0.5 }.Select(k => new FmBand(threshold, ratio, attackMs * k, releaseMs * k, makeup)).ToArray();

    public static readonly FmProfile ClassicFm = new()
    {
        Bands = Bands(-20, 3.5, 10, 200, 5),
        BassTarget = 2, LowMidTarget = 0, PresenceTarget = -5, AirTarget = -10,
        Exciter = 0.2, ClipDb = 2, Width = 0.25, MicBassCut = 4, TopHz = 15000, SparkleTarget = -18,
        AgcTarget = -16, AgcRangeDb = 10, AgcAttackS = 2, AgcReleaseS = 4, AgcGateDb = -42,
    };

    public static readonly FmProfile Clean = ClassicFm with
    {
        Bands = Bands(-14, 2, 20, 300, 2),
        BassTarget = 1, PresenceTarget = -6, AirTarget = -12,
        Exciter = 0.05, ClipDb = 0, Width = 0.1, MicBassCut = 2, TopHz = 19000, SparkleTarget = -22,
        AgcTarget = -18, AgcAttackS = 3, AgcReleaseS = 6, AgcGateDb = -45,
    };

    public static readonly FmProfile Loud = ClassicFm with
    {
        Bands = Bands(-24, 6, 5, 120, 8),
        BassTarget = 3, LowMidTarget = -1, PresenceTarget = -4, AirTarget = -8,
        Exciter = 0.3, ClipDb = 4, Width = 0.3, MicBassCut = 5, SparkleTarget = -15,
        AgcTarget = -14, AgcRangeDb = 12, AgcAttackS = 1.5, AgcReleaseS = 3, AgcGateDb = -40,
    };

    /// <summary>The picked station's profile, else the style's; an unknown style sounds like Classic FM.</summary>
    public static FmProfile For(FmSettings s) => s.StationSound?.Profile ?? s.Style switch
    {
        "Clean" => Clean,
        "Loud" => Loud,
        _ => ClassicFm,
    };
}

/// <summary>The sound of one FM station: its <see cref="Profile"/>, the noise gate it puts on the
/// microphone and line in, and its radio voice. <see cref="Name"/> is the id kept in the settings.</summary>
public sealed record FmStation(string Name, string Short, string About, double GateDb, double GateRangeDb,
    int GateReleaseMs, MicFxSettings Mic, FmProfile Profile);

/// <summary>The station sounds to pick from, after classic Dallas-Fort Worth FM formats.</summary>
public static class FmStations
{
    public static readonly FmStation[] All =
    [
        new("Dallas rock: big and punchy", "Dallas rock",
            "Big, punchy rock radio: heavy bass, forward guitars and a hard, loud top.",
            -40, 20, 120,
            new MicFxSettings { Enabled = true, Bass = 5, BassHz = 120, Presence = 4, PresenceHz = 3500, Treble = 3, Threshold = -28, Ratio = 5, Makeup = 10 },
            FmProfiles.Loud with
            {
                Bands = FmProfiles.Bands(-22, 5, 8, 150, 7),
                BassTarget = 4, LowMidTarget = 1, PresenceTarget = -3, AirTarget = -10,
                Exciter = 0.25, ClipDb = 4.5, Width = 0.2, SparkleTarget = -17,
            }),
        new("Fort Worth country: warm and vocal", "Fort Worth country",
            "Warm country radio: the vocal up front, a round low end and a smooth, unforced top.",
            -45, 25, 150,
            new MicFxSettings { Enabled = true, Bass = 3, BassHz = 150, Presence = 3, PresenceHz = 2500, Treble = 2, Ratio = 4 },
            FmProfiles.ClassicFm with
            {
                Bands = FmProfiles.Bands(-20, 3, 12, 250, 5),
                BassTarget = 1, LowMidTarget = 0.5, PresenceTarget = -3, AirTarget = -11,
                Exciter = 0.15, Width = 0.2, SparkleTarget = -19,
            }),
        new("Metroplex hits: loud and bright", "Metroplex hits",
            "Top 40 hit radio, the loudest on the dial: dense, very bright and wide.",
            -38, 30, 80,
            new MicFxSettings { Enabled = true, Bass = 6, BassHz = 110, Presence = 4, PresenceHz = 4000, Treble = 5, Threshold = -32, Ratio = 6, Makeup = 12 },
            FmProfiles.Loud with
            {
                Bands = FmProfiles.Bands(-26, 8, 4, 100, 9),
                PresenceTarget = -3, AirTarget = -6,
                Exciter = 0.4, ClipDb = 5, Width = 0.35, SparkleTarget = -13, AgcTarget = -13, AgcRangeDb = 14,
            }),
        new("Smooth jazz: gentle and wide", "Smooth jazz",
            "Late-night smooth jazz: gentle and open, a warm low end, soft highs and a wide stereo picture.",
            -50, 15, 250,
            new MicFxSettings { Enabled = true, Bass = 4, BassHz = 180, Presence = 1, PresenceHz = 3000, Treble = -1, Ratio = 3 },
            FmProfiles.Clean with
            {
                Bands = FmProfiles.Bands(-16, 2.5, 25, 400, 3),
                BassTarget = 2, LowMidTarget = 1, PresenceTarget = -7, AirTarget = -13,
                ClipDb = 0.5, Width = 0.4, TopHz = 16000, SparkleTarget = -21,
            }),
    ];

    /// <summary>The station with this id; null for "" or one not in the list.</summary>
    public static FmStation? Find(string name) => All.FirstOrDefault(s => s.Name == name);
}
