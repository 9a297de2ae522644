using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using System.Text.Json.Serialization;
namespace TalkCaster;

/// <summary>Everything TalkCaster remembers between runs.</summary>
public class Settings
{
    internal static string FilePath => Path.Combine(DataFolder, "settings.json");

    /// <summary>How long to fade into the next track.</summary>
    public double CrossfadeSeconds { get; set; } = 3;

    /// <summary>Automation is on or off.</summary>
    public bool Automation { get; set; }

    /// <summary>Run the schedule.</summary>
    public bool RunSchedule { get; set; }

    public ListEndAction WhenListEnds { get; set; } = ListEndAction.LoopFromTop;
    public bool SayEndWarning { get; set; }
    public int EndWarningSeconds { get; set; } = 20;
    public bool SayNewSong { get; set; } = true;

    public string? MainDevice { get; set; }

    /// <summary>How loud this PC is, so the programme can be heard over the speakers.</summary>
    public int MonitorVolume { get; set; } = 80;

    public bool MonitorMuted { get; set; }

    /// <summary>Where cue previews play.</summary>
    public string? CueDevice { get; set; }

    public List<string> MusicFolders { get; set; } = new();
    public List<ScheduledEvent> Schedule { get; set; } = new();

    /// <summary>Every server TalkCaster feeds.</summary>
    public List<BroadcastSettings> Encoders { get; set; } = new();

    /// <summary>
    /// Throws if the file cannot be read or is not valid JSON. It returns false when any of these
    /// lists is written as an explicit null, which replaces the empty-list initializers.
    /// </summary>
    internal static bool ValidateBackup(string file)
    {
        var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), Options);
        return loaded is not null && loaded.Encoders is not null
            && loaded.MusicFolders is not null && loaded.DspPlugins is not null;
    }

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding just the JSON literal null deserializes to null and falls back to
                // defaults here.
                var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Options) ?? new Settings();

                // HearMic was the first version of this setting and could only mean "the main player".
                // Keep anyone who had it on hearing their PC when they next press play.
                if (loaded.HearMic && loaded.MicMonitor == MicMonitor.Off) loaded.MicMonitor = MicMonitor.MainDevice;
                // HearMic is cleared once migrated. Otherwise a user who later turns MicMonitor
                // back to Off would have it switched on again at every load.
                loaded.HearMic = false;

                // Older settings kept one server in its own place, singular. Promote it once.
                if (loaded.Encoders.Count == 0 && loaded.Broadcast is { IsSetUp: true } b) loaded.Encoders.Add(b);
                // Nulling it means the WhenWritingNull rule drops Broadcast from the next save, so
                // the promotion happens only once.
                loaded.Broadcast = null;

                return loaded;
            }
        }
        catch (Exception e)
        {
            Log.Write("Settings could not be read: " + e.Message);
        }
        // A missing file and an unreadable file both give a fresh Settings, so callers never get
        // null. Only the unreadable case is logged.
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            // The new file is written beside the old one and then moved over it, so a failure
            // part-way through leaves the previous settings.json whole.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e)
        {
            Log.Write("Settings could not be saved: " + e.Message);
        }
    }
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // Read once, migrated into Encoders on load, never written back.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public BroadcastSettings? Broadcast { get; set; }

    /// <summary>
    /// Resolved once, when the type is first used; changing TALKCASTER_DATA after that has no
    /// effect in this process.
    /// </summary>
    public static string DataFolder { get; } = ResolveDataFolder();

    private static string ResolveDataFolder()
    {
        // An override is for carrying a whole setup around and for tests.
        var over = Environment.GetEnvironmentVariable("TALKCASTER_DATA");
        // An empty variable counts as unset.
        if (!string.IsNullOrEmpty(over)) return over;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkCaster");
    }

    public List<string> CartKeyFolders { get; set; } = new();
    public Dictionary<string, bool> Features { get; set; } = new()
    {
        [FeatureIds.FmServers] = true,
        [FeatureIds.Automation] = true,
        [FeatureIds.LineIn] = true,
    };

    /// <summary>Effects on the microphone.</summary>
    public MicFxSettings MicFx { get; set; } = new();
    public FmSettings Fm { get; set; } = new();

    /// <summary>Dead air detection.</summary>
    public DeadAirSettings DeadAir { get; set; } = new();

    public bool StartFresh { get; set; }

    /// <summary>Input to play alongside the music.</summary>
    public string? LineInDevice { get; set; }

    /// <summary>How loud music plays while Line in is sounding.</summary>
    public int MusicLevelWithLineIn { get; set; } = 50;

    /// <summary>How live talk gets through.</summary>
    public TalkStyle TalkStyle { get; set; } = TalkStyle.Professional;
    public bool AutoUnzip { get; set; }
    public NoiseGateSettings Gate { get; set; } = new();

    public SourceSet? AutomationSources { get; set; }

    // Saved lists of sources the user has given a name, so a whole pairing of playlists can be switched in one click.
    public List<SourceSet> SavedSets { get; set; } = new();
    public int ArtistGapMinutes { get; set; } = 60;

    // A song is not repeated within this many hours.
    public int SongGapHours { get; set; } = 0;
    public List<HourPlan> HourPlans { get; set; } = new();
    public List<PlanTime> PlanTimes { get; set; } = new();
    public bool UseHourPlans { get; set; }
    public List<Cart> Carts { get; set; } = new();
    public bool SmartTransitions { get; set; }
    public bool EvenLoudness { get; set; }
    public double TargetLoudness { get; set; } = -14;
    public double VoiceTrackOverlap { get; set; } = 6;
    public double VoiceTrackIntroOverlap { get; set; } = 10;
    public bool RemoteEnabled { get; set; }
    public int RemotePort { get; set; } = 8000;

    // Passwords are stored protected, so only this user on this PC can read them back.
    public string RemotePasswordProtected { get; set; } = "";

    [JsonIgnore]
    public string RemotePassword
    {
        // Decrypted on every read; the plain text is never kept in a field or serialized.
        get => Unprotect(RemotePasswordProtected);
        set => RemotePasswordProtected = Protect(value);
    }

    public string? OpenDriveUser { get; set; }
    public string OpenDrivePasswordProtected { get; set; } = "";

    [JsonIgnore]
    public string OpenDrivePassword
    {
        get => Unprotect(OpenDrivePasswordProtected);
        set => OpenDrivePasswordProtected = Protect(value);
    }

    public int OpenDriveCacheGB { get; set; }
    public string? OpenDriveFolder { get; set; }
    public bool OpenDriveKeep { get; set; }
    public int OpenDriveAlbumDays { get; set; } = 30;
    public bool RequestsEnabled { get; set; }
    public bool RequestsAutoAdd { get; set; } = true;
    public int RequestListenerMinutes { get; set; }
    public int RequestSongHours { get; set; }
    public bool RequestsFromSourcesOnly { get; set; }
    public int RequestPlaceAt { get; set; }
    public bool OnlineRequests { get; set; }
    public string? OnlineRequestServer { get; set; }
    public bool RequestsNeedName { get; set; }
    public int RequestNameField { get; set; }
    public int RequestLocationField { get; set; }
    public int RequestMessageField { get; set; }
    public int RequestsPerHour { get; set; }
    public int RequestsPerDay { get; set; }
    public string? RequestWelcome { get; set; }
    public string? RequestHomeLink { get; set; }
    public bool RequestsClearBlocks { get; set; }
    public bool RequestsUnlimited { get; set; }
    public bool AutoTagNew { get; set; }
    public int CountdownTop { get; set; }
    public string? LastChart { get; set; }
    public string? OnlineStation { get; set; }
    public string? OnlineStationName { get; set; }
    public string OnlineSecretProtected { get; set; } = "";

    [JsonIgnore]
    public string OnlineSecret
    {
        get => Unprotect(OnlineSecretProtected);
        set => OnlineSecretProtected = Protect(value);
    }

    public string? MicDevice { get; set; }
    public int MusicLevelWithMic { get; set; } = 30;
    public bool HearMic { get; set; }
    public MicMonitor MicMonitor { get; set; }
    public string? ExtraOutputDevice { get; set; }

    // Winamp DSP plug-ins applied to the output.
    public List<DspPlugin> DspPlugins { get; set; } = new();
    public bool UseDsp { get; set; }

    // The processing to use while going out. Null keeps whatever UseDsp has always meant, so a
    // settings file from an older version keeps its behaviour.
    public ProcessingMode? OnAirProcessing { get; set; }

    /// <summary>What is actually applied while on air.</summary>
    public ProcessingMode EffectiveProcessing =>
        OnAirProcessing ?? (UseDsp ? ProcessingMode.Winamp : ProcessingMode.Off);

    public string? RecordingFolder { get; set; }
    public bool RecordWhenOnAir { get; set; }
    public int RecordBitrate { get; set; }
    public string? LastShowName { get; set; }

    /// <summary>Where recordings go.</summary>
    public string RecordingRoot =>
        !string.IsNullOrWhiteSpace(RecordingFolder) ? RecordingFolder! : Recorder.DefaultFolder;

    private static string Unprotect(string protectedText)
    {
        // Empty stored text means no password was set, and it reads back as empty without calling
        // ProtectedData.
        if (protectedText.Length == 0) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception)
        {
            // Text that is not Base64, or was protected by another Windows user or on another PC,
            // reads back as empty instead of throwing.
            return "";
        }
    }

    /// <summary>
    /// An empty password is stored as empty, so clearing it leaves nothing protected on disk.
    /// </summary>
    private static string Protect(string value) =>
        value.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
}

/// <summary>Writes a text file somewhere obvious, so "it didn't work" has something to read.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string text)
    {
        try
        {
            // Write and Played share one lock, so lines from different threads are appended whole.
            lock (Gate)
            {
                // DataFolder can be an override path that does not exist yet.
                Directory.CreateDirectory(Settings.DataFolder);

                File.AppendAllText(Path.Combine(Settings.DataFolder, "log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // The log is also where this would be reported; nothing useful to do with the failure.
        }
    }

    // What the station played, one CSV file per month.
    public static void Played(Track t)
    {
        // Titles get commas in them. Quote rather than argue.
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.DataFolder);
                var file = Path.Combine(Settings.DataFolder, $"played-{DateTime.Now:yyyy-MM}.csv");
                // The header goes in only when the month's file is first created. The first play
                // in a new month starts a new file with its own header.
                if (!File.Exists(file))
                    File.WriteAllText(file, "Date,Time,Artist,Title,Album,Length,File" + Environment.NewLine);

                File.AppendAllText(file, string.Join(",",
                    DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.ToString("HH:mm:ss"),
                    Q(t.Artist), Q(t.Title), Q(t.Album), Q(Track.FormatTime(t.Duration)), Q(t.Path))
                    + Environment.NewLine);
            }
        }
        catch (Exception) { }
    }
}

// Station Playlist keeps its encoders as numbered plug-in config files. They are only read here --
// nothing in that folder is edited, moved or deleted.
/// <summary>Reads the encoders Station Playlist Studio is already sending with, so the work is not done twice.</summary>
public static class SplImport
{
    public sealed class Found
    {
        public int Number { get; init; }
        public BroadcastSettings Settings { get; init; } = new();
        public List<string> Notes { get; } = new();

        public string Describe(IEnumerable<BroadcastSettings> existing)
        {
            var s = Settings;
            var kind = s.IsShoutcast ? "SHOUTcast" : "Icecast";
            var where = s.IsShoutcast ? $"{s.Host} port {s.Port}" : $"{s.Host} port {s.Port}, mount {s.MountPath}";
            var line = $"Studio encoder {Number}: {s.Name}. {kind}, {where}, MP3 {s.Bitrate} kbps {(s.Mono ? "mono" : "stereo")}";
            // The same SameServer test that Apply uses, so the text matches what Apply will do.
            if (existing.Any(e => e.SameServer(s))) line += ". Already in TalkCaster, will be updated";
            return line;
        }
    }

    private static readonly int[] Bitrates = { 32, 48, 64, 96, 112, 128, 160, 192, 256, 320 };

    public static string? FindFolder()
    {
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var p = Path.Combine(Environment.GetFolderPath(pf), "StationPlaylist", "Engine", "Plugins");
            // Unlike PluginFolder, a folder only counts here if it holds at least one encoder
            // file.
            if (HasEncoders(p)) return p;
        }
        return null;
    }

    public static bool HasEncoders(string dir) =>
        Directory.Exists(dir) && Directory.EnumerateFiles(dir, "dsp_splencoder_*.cfg").Any();
    public static string? PluginFolder()
    {
        // Station Playlist Studio installs 32-bit under Program Files (x86) on a 64-bit system.
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var p = Path.Combine(Environment.GetFolderPath(pf), "StationPlaylist", "Engine", "Plugins");
            // Takes the first folder that exists, even with no encoder files in it.
            if (Directory.Exists(p)) return p;
        }
        return null;
    }

    private static Dictionary<string, string> ReadCfg(string file)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Latin1 maps every byte to a character, so any config file decodes without errors.
        foreach (var raw in File.ReadAllLines(file, Encoding.Latin1))
        {
            var line = raw.Trim();
            // Comment and blank lines are skipped. A line with no '=' or starting with '=' is
            // ignored, and a repeated key keeps its last value.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var i = line.IndexOf('=');
            if (i > 0) d[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        return d;
    }

    public static List<Found> Read(string dir)
    {
        var found = new List<Found>();

        // Settings shared by every encoder live in number zero.
        var shared = File.Exists(Path.Combine(dir, "dsp_splencoder_0.cfg"))
            ? ReadCfg(Path.Combine(dir, "dsp_splencoder_0.cfg"))
            : new Dictionary<string, string>();
        var autoReconnect = shared.GetValueOrDefault("AutomaticReconnect", "1") != "0";
        // With NumEncoders missing or not a number, every numbered file is taken.
        var count = int.TryParse(shared.GetValueOrDefault("NumEncoders", ""), out var n) ? n : int.MaxValue;

        // Files whose suffix is not a number become -1 and are dropped, as is 0, the shared file.
        // Ordering is numeric, so 10 comes after 9.
        foreach (var (file, number) in Directory.EnumerateFiles(dir, "dsp_splencoder_*.cfg")
            .Select(f => (f, number: int.TryParse(Path.GetFileNameWithoutExtension(f)["dsp_splencoder_".Length..], out var v) ? v : -1))
            .Where(x => x.number >= 1 && x.number <= count)
            .OrderBy(x => x.number))
        {
            Dictionary<string, string> c;
            // One unreadable file skips only that encoder.
            try { c = ReadCfg(file); }
            catch (Exception e) { Log.Write($"Studio encoder {number} could not be read: {e.Message}"); continue; }

            string V(string key) => c.GetValueOrDefault(key, "");

            // No server at all means an encoder slot that was set up and left empty.
            var server = V("Server");
            if (server.Length == 0) continue;

            var f = new Found { Number = number };
            var s = f.Settings;

            var type = V("ServerType");
            // Any type other than Shoutcast, including an empty one, is treated as Icecast.
            s.ServerType = type.Equals("Shoutcast", StringComparison.OrdinalIgnoreCase) ? ServerKind.Shoutcast : ServerKind.Icecast;
            if (type.Equals("Icecast", StringComparison.OrdinalIgnoreCase))
                f.Notes.Add($"Studio encoder {number} uses the old Icecast 1 type; TalkCaster connects to it as Icecast 2.");

            // The box stores a bare host. Older forms stored a full URL, so detangle both.
            s.Host = server.Contains("://") && Uri.TryCreate(server, UriKind.Absolute, out var u)
                ? u.Host : server.TrimEnd('/');
            // A missing, non-numeric or out-of-range port becomes 8000.
            s.Port = int.TryParse(V("Port"), out var p) && p is > 0 and < 65536 ? p : 8000;
            s.Mount = V("ServerMountpoint").Length > 0 ? V("ServerMountpoint") : "/";
            s.Username = V("ServerUsername").Length > 0 ? V("ServerUsername") : "source";
            s.Password = V("ServerPassword");

            var name = V("ServerName");
            s.StationName = name == "This is my server name" ? "" : name;  // Studio's own placeholder
            var desc = V("ServerDescription");
            s.Description = desc == "This is my server description" ? "" : desc;
            s.Genre = V("ServerGenre");
            var url = V("ServerStreamURL");
            // Studio's unfinished URL prefixes, with or without a trailing slash, count as no URL.
            s.Url = url.TrimEnd('/') is "http://www." or "http://www" or "http:" or "http://" ? "" : url;
            s.Public = V("ServerPublic") == "1";

            // The encoder's own AutoConnect wins over the shared one. Off unless one of them is
            // exactly "1".
            s.ConnectAtStart = (c.TryGetValue("AutoConnect", out var ac) ? ac : shared.GetValueOrDefault("AutoConnect", "0")) == "1";
            s.Reconnect = autoReconnect;
            s.SendTitles = true;
            s.UseWithF9 = true;

            var rate = int.TryParse(V("BitrateNominal"), out var r) ? r : 128;
            // Picks the nearest supported rate: 100 gives 96 (4 away against 12 for 112). On a tie
            // the lower rate wins because OrderBy is stable, so 120 gives 112, not 128.
            s.Bitrate = Bitrates.OrderBy(b => Math.Abs(b - rate)).First();
            // Only "1" means mono; any other value, including none, is stereo.
            s.Mono = V("NumberChannels") == "1";

            var format = V("Encode");
            if (format.Length > 0 && !format.Equals("MP3", StringComparison.OrdinalIgnoreCase))
                f.Notes.Add($"Studio encoder {number} uses {format}; TalkCaster sends MP3 at {s.Bitrate} kbps instead.");
            var sampleRate = V("Samplerate");
            // For example "48000" adds a note; an empty value adds none.
            if (sampleRate is { Length: > 0 } and not "44100")
                f.Notes.Add($"Studio encoder {number} uses a {sampleRate} Hz sample rate; TalkCaster sends 44100 Hz.");

            // Falls back to "host mount" for Icecast or "host port N" for SHOUTcast when no
            // station name is given.
            s.Label = s.StationName.Length > 0 ? s.StationName
                : !s.IsShoutcast ? s.Host + " " + s.MountPath : $"{s.Host} port {s.Port}";

            found.Add(f);
        }
        return found;
    }

    /// <summary>
    /// Added to what is there already, so feeds set up only in TalkCaster are kept.
    /// Matches on server, so importing twice updates the entry instead of duplicating it.
    /// </summary>
    public static (int added, int updated) Apply(List<BroadcastSettings> encoders, IEnumerable<Found> chosen)
    {
        int added = 0, updated = 0;
        foreach (var f in chosen)
        {
            var s = f.Settings;
            var existing = encoders.FirstOrDefault(e => e.SameServer(s));
            if (existing is null) { encoders.Add(s.Clone()); added++; continue; }

            // Keep the programme identity the person has typed; take the connection from Studio.
            existing.Host = s.Host; existing.Port = s.Port; existing.Mount = s.Mount;
            if (!s.IsShoutcast) existing.Username = s.Username;
            // Copies the protected form directly, so the password is not decrypted on the way.
            existing.PasswordProtected = s.PasswordProtected;
            existing.Bitrate = s.Bitrate; existing.Mono = s.Mono; existing.Reconnect = s.Reconnect;
            // Blank or whitespace-only fields are filled from Studio; anything typed is left
            // alone.
            if (existing.Label.Trim().Length == 0) existing.Label = s.Label;
            if (existing.StationName.Trim().Length == 0) existing.StationName = s.StationName;
            if (existing.Genre.Trim().Length == 0) existing.Genre = s.Genre;
            if (existing.Description.Trim().Length == 0) existing.Description = s.Description;
            if (existing.Url.Trim().Length == 0) existing.Url = s.Url;
            updated++;
        }
        return (added, updated);
    }

    /// <summary>
    /// A per-plug-in ini only takes effect if it is named after the plug-in, so mirror TalkCaster's.
    /// Copied, never moved: Station Playlist Studio keeps working exactly as it was.
    /// </summary>
    public static List<string> CopyPluginSettings(string pluginPath)
    {
        var copied = new List<string>();
        var dir = Path.GetDirectoryName(pluginPath);
        if (dir is null || !Directory.Exists(dir)) return copied;

        // The leading space and lower-case give names such as "<host> <helper>.ini", matching the
        // "<host> splengine.ini" pattern below.
        var wanted = " " + Path.GetFileNameWithoutExtension(DspChain.HelperPath).ToLowerInvariant() + ".ini";
        var loaded = Path.GetFileNameWithoutExtension(pluginPath);

        foreach (var src in Directory.EnumerateFiles(dir, "* splengine.ini"))
        {
            var name = Path.GetFileName(src);
            // "dsp_x splengine.ini" gives the host part "dsp_x".
            var host = name[..^" splengine.ini".Length];
            // A file named just " splengine.ini" has no host part. Only ini files whose host part
            // appears in the loaded plug-in's file name are mirrored.
            if (host.Length == 0 || loaded.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0) continue;

            var dest = Path.Combine(dir, host + wanted);
            // An existing copy is never overwritten, so changes made to it are kept.
            if (File.Exists(dest)) continue;
            try { File.Copy(src, dest); copied.Add(Path.GetFileName(dest)); }
            catch (Exception e) { Log.Write("Could not copy " + name + ": " + e.Message); }
        }
        return copied;
    }
}
