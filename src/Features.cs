namespace TalkCaster;

/// <summary>
/// Optional features the installed build may simply lack. features.txt next to the executable says
/// what this build has, one identifier per line; no file means everything, so a hand-copied build
/// still works whole.
/// </summary>
public static class Features
{
    /// <summary>
    /// Ids must stay lower case, because lines in the features file are lower-cased before
    /// matching. Ids also key saved choices in Settings.Features, so renaming one drops the
    /// presenter's choice.
    /// </summary>
    public const string DeadAir = "deadair";
    public const string Meters = "meters";
    public const string MicFx = "micfx";
    public const string Licensing = "licensing";

    /// <param name="Description">What the feature does, plain and specific, for Help and controls</param>
    /// <param name="Since">The version the feature arrived in</param>
    public sealed record Feature(string Id, string Name, string Description, string Since);

    /// <summary>Every optional feature, once, in one place.</summary>
    public static readonly Feature[] All =
    [
        new(DeadAir, "Dead air protection",
            "If the on-air sound goes silent or every encoder drops off the air, TalkCaster starts the next song or the backup music at once, says so, and can email you.",
            "2.0"),
        new(Meters, "Spoken level meters and sound check",
            "Control+Shift+K says the music, microphone and on-air levels. Warns when the sound is clipping or the microphone is too quiet. Broadcast, Sound check tests your microphone before you go live.",
            "2.0"),
        new(MicFx, "Microphone processing",
            "Noise gate, compressor, equalizer and de-esser for your microphone, with ready-made presets such as Warm voice.", "2.0"),
        new(Licensing, "Licensing reports",
            "SoundExchange report of use, and a performing rights report for ASCAP, BMI, SESAC and GMR, made from the played-song log and listener counts.",
            "2.0"),
    ];

    /// <summary>What the installed build has; absent (null) when there is no features file and
    /// everything is on.</summary>
    private static readonly HashSet<string>? Installed = ReadInstalled();

    /// <summary>
    /// Read once, when the type first loads. A changed features.txt takes effect only on restart.
    /// </summary>
    private static HashSet<string>? ReadInstalled()
    {
        // Any read failure is logged and treated like a missing file, so every feature stays on.
        try
        {
            // The executable's folder, not the working directory, so the file is found however the
            // program was started.
            var path = Path.Combine(AppContext.BaseDirectory, "features.txt");
            // Blank and '#' lines are skipped. Repeated ids collapse in the set.
            return !File.Exists(path) ? null
                : [.. File.ReadAllLines(path).Select(l => l.Trim().ToLowerInvariant()).Where(l => l.Length > 0 && !l.StartsWith('#'))];
        }
        catch (Exception e) { Log.Write("features.txt: " + e.Message); return null; }
    }

    /// <summary>Whether the feature is on, as <see cref="Chosen"/> says.</summary>
    public static bool On(Settings s, string id) => Chosen(s, id);

    /// <summary>Whether the person wants it: what is checked in the features window, else whether the
    /// installed build has it, else on when there is no features file.</summary>
    public static bool Chosen(Settings s, string id) =>
        s.Features.TryGetValue(id, out var wanted) ? wanted : Installed == null || Installed.Contains(id);
}
