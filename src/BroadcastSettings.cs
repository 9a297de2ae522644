namespace TalkCaster;

/// <summary>One output: a streaming server where TalkCaster puts your voice on the air.</summary>
public class BroadcastSettings
{
    /// <summary>The server model: Icecast or SHOUTcast.</summary>
    public ServerKind ServerType { get; set; }
    /// <summary>
    /// Aac and Opus get their own content types; any other codec is announced as audio/mpeg.
    /// </summary>
    public AudioCodec Codec { get; set; }

    /// <summary>The HTTP content type that matches the codec, sent in the source login.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ContentType => Codec switch
    {
        AudioCodec.Aac => "audio/aac",
        AudioCodec.Opus => "audio/ogg",
        _ => "audio/mpeg",
    };

    /// <summary>
    /// When set, the streamer averages left and right into one channel before encoding.
    /// </summary>
    public bool Mono { get; set; }

    /// <summary>False sends a public flag of 0, so the server keeps the station off its public directory.</summary>
    public bool Public { get; set; }

    /// <summary>Connect to this server automatically when TalkCaster starts.</summary>
    public bool ConnectAtStart { get; set; } = false;

    public bool LiveModeOnAir { get; set; } = false;

    /// <summary>Where you're broadcasting to: shown only so you can tell profiles apart.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Where => IsShoutcast ? $"{Host} port {Port} (SHOUTcast)"
        : $"{Host} port {Port}{(MountPath == "/" ? "" : ", mount " + MountPath)}";

    /// <summary>True only when there's enough to broadcast to: a server and a port.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSetUp => Host.Trim().Length > 0 && Port > 0;

    // ----- SHOUTcast -----
    // SHOUTcast v1 has no mount points and no usernames:
    // you log in with one password on its own port, and the source port is the public port plus 1.

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsShoutcast => ServerType == ServerKind.Shoutcast;

    /// <summary>
    /// SHOUTcast takes the source on the next port up: a public port of 8000 means logging in on
    /// 8001.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int SourcePort => IsShoutcast ? Port + 1 : Port;

    /// <summary>This profile's name: the Label if you gave one, otherwise the station name,
    /// otherwise where it broadcasts to.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Name => Label.Trim().Length > 0 ? Label.Trim()
        : StationName.Trim().Length > 0 ? StationName.Trim()
        : Where;

    /// <summary>Profile label; leave it empty to be named after the station automatically.</summary>
    public string Label { get; set; } = "";

    public bool UseWithF9 { get; set; } = true;

    /// <summary>
    /// Trimmed wherever it's used, so surrounding spaces never reach a connection.
    /// </summary>
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8000;

    /// <summary>Where you're going on the air. Leave it as it is unless you know why you'd change it.</summary>
    public string Mount { get; set; } = "/stream";

    /// <summary>The mount point with the leading slash that server URLs need.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string MountPath => Mount.StartsWith('/') ? Mount : "/" + Mount;
    /// <summary>
    /// Only Icecast uses the username: in the source login and the title update. SHOUTcast sends
    /// the password alone.
    /// </summary>
    public string Username { get; set; } = "source";

    /// <summary>The password, stored encrypted for the current Windows user (DPAPI).</summary>
    public string PasswordProtected { get; set; } = "";

    /// <summary>
    /// Encrypted for the current Windows user, so only that account can read it back.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Password
    {
        // Any failure to decrypt, such as bad base64 or a file from another Windows account, reads
        // as an empty password instead of throwing.
        get { if (PasswordProtected.Length == 0) return ""; try { return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(PasswordProtected), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)); } catch { return ""; } }
        // An empty password is stored as an empty string, not as an encrypted blob.
        set => PasswordProtected = value.Length == 0 ? "" : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Goes as-is to the MP3 encoder and into the Icecast and SHOUTcast login headers.
    /// </summary>
    public int Bitrate { get; set; } = 128;

    public string FfmpegPath { get; set; } = "";
    /// <summary>
    /// When off, the first failure ends the broadcast. Permanent refusals end it even when on.
    /// </summary>
    public bool Reconnect { get; set; } = true;

    /// <summary>What the server's stream directory lists the station as.</summary>
    public string StationName { get; set; } = "";
    /// <summary>
    /// Icecast leaves empty fields out of the login; SHOUTcast sends them blank.
    /// </summary>
    public string Genre { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>The station's website, as the server's stream directory lists it.</summary>
    public string Url { get; set; } = "";

    /// <summary>Tell the server the song being played, so listeners see it in their player. On by default.</summary>
    public bool SendTitles { get; set; } = true;

    public string ListenersFrom { get; set; } = "";

    /// <summary>
    /// Every property is a value or an immutable string, so this shallow copy doesn't share
    /// anything mutable with the original.
    /// </summary>
    public BroadcastSettings Clone() => (BroadcastSettings)MemberwiseClone();

    /// <summary>The same server as another profile, ignoring who's logged in and what to call it.</summary>
    public bool SameServer(BroadcastSettings o) => ServerType == o.ServerType
        && string.Equals(Host.Trim(), o.Host.Trim(), StringComparison.OrdinalIgnoreCase)
        && Port == o.Port && (IsShoutcast || MountPath == o.MountPath);
}
