namespace TalkCaster;

/// <summary>
/// How the radio processor shapes what it carries: the 3-band equaliser, the downward compressor that brings the loud
/// and the quiet closer together, and the limiter behind it that keeps the signal under the ceiling.
/// </summary>
public class ProcessorSettings
{
    public string Preset { get; set; } = "Radio";
    /// <summary>Low shelf below 100 Hz, in decibels.</summary>
    public double Bass { get; set; } = 2;
    /// <summary>Peak around 3 kHz, in decibels.</summary>
    public double Presence { get; set; } = 1;
    /// <summary>High shelf above 10 kHz.</summary>
    public double Treble { get; set; } = 1.5;
    /// <summary>
    /// In decibels. The compressor works on the level above this.
    /// </summary>
    public double Threshold { get; set; } = -20;
    /// <summary>
    /// Values below 1 count as 1, which means no compression.
    /// </summary>
    public double Ratio { get; set; } = 3;
    /// <summary>
    /// The processor uses at least 0.1 ms for attack and at least 1 ms for release.
    /// </summary>
    public double AttackMs { get; set; } = 15;
    public double ReleaseMs { get; set; } = 250;
    /// <summary>What the compressor puts back after turning the level down, in decibels.</summary>
    public double Makeup { get; set; } = 5;
    /// <summary>The most the signal may carry, in decibels; values above 0 count as 0.</summary>
    public double Ceiling { get; set; } = -1;

    public static readonly string[] PresetNames = { "Gentle", "Radio", "Loud", "Talk" };

    /// <summary>
    /// An unknown name gives the defaults, which are the Radio settings.
    /// </summary>
    public static ProcessorSettings For(string preset) => preset switch
    {
        "Gentle" => new ProcessorSettings { Preset = "Gentle", Bass = 1, Presence = 0, Treble = 0.5, Threshold = -16, Ratio = 2, AttackMs = 25, ReleaseMs = 400, Makeup = 3, Ceiling = -1 },
        "Loud" => new ProcessorSettings { Preset = "Loud", Bass = 3, Presence = 2, Treble = 2.5, Threshold = -24, Ratio = 5, AttackMs = 8, ReleaseMs = 150, Makeup = 9, Ceiling = -0.5 },
        "Talk" => new ProcessorSettings { Preset = "Talk", Bass = -1, Presence = 3, Treble = 1, Threshold = -22, Ratio = 4, AttackMs = 10, ReleaseMs = 200, Makeup = 6, Ceiling = -1 },
        _ => new ProcessorSettings(),
    };

    /// <summary>
    /// Every member is a number or a string, so the copy shares nothing that can change.
    /// </summary>
    public ProcessorSettings Copy() => (ProcessorSettings)MemberwiseClone();
}
