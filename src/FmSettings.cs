namespace TalkCaster;

/// <summary>The settings of the on-air sound: the built-in style, its tone controls and the FM station
/// sound, if one is picked.</summary>
public class FmSettings
{
    public static readonly string[] Styles = ["Clean", "Classic FM", "Loud"];

    /// <summary>
    /// Must be one of Styles.
    /// </summary>
    public string Style { get; set; } = "Classic FM";

    public int Brightness { get; set; } = 6;
    public int Bass { get; set; } = 5;

    /// <summary>Mid/side widening.</summary>
    public bool Wide { get; set; } = true;

    public bool RadioGate { get; set; } = true;

    /// <summary>An FM station's sound, by <see cref="FmStations"/> id; blank for the built-in
    /// style.</summary>
    public string Station { get; set; } = "";

    /// <summary>The picked FM station's sound; null when none is picked.</summary>
    public FmStation? StationSound => FmStations.Find(Station);

    /// <summary>The station by name for display: the picked sound's own name when one is picked, else
    /// the built-in style's.</summary>
    public string DisplayName => StationSound is { } chosen ? chosen.Short : Style;

    public bool DryVoice { get; set; } = true;

    /// <summary>
    /// The copy is shallow. It is independent only while every member is a value or string; a list
    /// or object added later would be shared with the original.
    /// </summary>
    public FmSettings Copy() => (FmSettings)MemberwiseClone();
}
