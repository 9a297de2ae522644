/*
 * Holds the settings for a voice-processing chain and builds them from named presets. The chain
 * has a high-pass filter, gate, three EQ bands, compressor, de-esser and leveler. For returns a
 * fresh instance each time, and Copy gives an independent duplicate for editing.
 */
namespace TalkCaster;

public class MicFxSettings {
    /// <summary>
    /// These names are matched exactly and case-sensitively by the switch in For. Natural has no
    /// arm of its own and falls through to the default case.
    /// </summary>
    public static readonly string[] PresetNames = { "Natural", "Warm voice", "Bright voice", "Broadcast", "Noisy room", "FM dry radio voice" };
    public string Preset { get; set; } = "Natural";
    /// <summary>
    /// Enabled defaults to false for a plain new instance, but every preset built by For sets it to
    /// true.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Presets that don't set a property keep these defaults. For example, Warm voice keeps
    /// HighPass on at 80 Hz, GateRangeDb at 30 and Leveler off.
    /// </summary>
    public bool HighPass { get; set; } = true;
    public double GateThreshold { get; set; } = -50;
    public double Bass { get; set; }
    public double Presence { get; set; } = 2;
    public double Treble { get; set; } = 1;
    public double Threshold { get; set; } = -24;
    public double Ratio { get; set; } = 3;
    public double Makeup { get; set; } = 6;
    public double DeEss { get; set; } = 4;
    public double GateReleaseMs { get; set; } = 150;
    public double LevelerMaxDb { get; set; } = 15;
    /// <summary>High-pass cutoff, and how deep the gate ducks when closed.</summary>
    public double HighPassHz { get; set; } = 80;
    public double GateRangeDb { get; set; } = 30;
    public bool Leveler { get; set; }
    /// <summary>Centre frequencies of the Bass, Presence and Treble bands.</summary>
    public double BassHz { get; set; } = 150;
    public double PresenceHz { get; set; } = 3000;
    public double TrebleHz { get; set; } = 9000;

    /// <summary>Builds new settings for the named preset; unknown names give
    /// the Natural preset.</summary>
    public static MicFxSettings For(string preset) => preset switch {
        "Warm voice" => new() { Preset = preset, Enabled = true, Bass = 3, Presence = 1, Treble = -1, Threshold = -24, Ratio = 3, Makeup = 6, DeEss = 4, GateThreshold = -50 },
        "Bright voice" => new() { Preset = preset, Enabled = true, Bass = -1, Presence = 3, Treble = 3, Threshold = -24, Ratio = 3, Makeup = 6, DeEss = 6, GateThreshold = -50 },
        "Broadcast" => new() { Preset = preset, Enabled = true, Bass = 4, Presence = 3, Treble = 2, Threshold = -30, Ratio = 5, Makeup = 10, DeEss = 6, GateThreshold = -46 },
        "Noisy room" => new() { Preset = preset, Enabled = true, Bass = -2, Presence = 3, Treble = 0, Threshold = -24, Ratio = 4, Makeup = 7, DeEss = 4, GateThreshold = -40 },
        "FM dry radio voice" => new() { Preset = preset, Enabled = true, HighPassHz = 90, Bass = 7, Presence = 3, Treble = 6.5, Threshold = -30, Ratio = 6, Makeup = 11, DeEss = 3, GateThreshold = -45, GateRangeDb = 45, GateReleaseMs = 60, Leveler = true, LevelerMaxDb = 20 },
        _ => new() { Preset = "Natural", Enabled = true },
    };

    /// <summary>
    /// MemberwiseClone copies fields shallowly. Every property here is a number, a bool or an
    /// immutable string, so the copy shares nothing that can be changed.
    /// </summary>
    public MicFxSettings Copy() => (MicFxSettings)MemberwiseClone();
}
