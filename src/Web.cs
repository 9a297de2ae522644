namespace TalkCaster;

/// <summary>The fixed web addresses the program uses (MusicBrainz, the charts, OpenDrive, the update feed).</summary>
public static class Web
{
    /// <summary>
    /// With TALKCASTER_WEB set (for example http://127.0.0.1:8088), https://host/path?q becomes
    /// $TALKCASTER_WEB/host/path?q, so the stand-in servers answer; unset, the address is unchanged.
    /// </summary>
    public static string Address(string url)
        => Environment.GetEnvironmentVariable("TALKCASTER_WEB") is { Length: > 0 } web ? web.TrimEnd('/') + "/" + url[(url.IndexOf("://") + 3)..] : url;
}
