using System.Globalization;

namespace TalkCaster;

/// <summary>A suggested set of tags for one file, with how sure it is and what the tags said before.</summary>
public sealed class TagMatch
{
    /// <summary>
    /// Year and TrackNumber of 0 and empty strings mean unknown, and ToString leaves them out.
    /// </summary>
    public required string Path;
    public string Artist = "";
    public string Title = "";
    public string Album = "";
    public uint Year;
    public uint TrackNumber;
    public string Genre = "";
    public int Confidence;
    public string Before = "";

    /// <summary>
    /// Example output: "A - B, album C, 1999, track 3, Rock (85% sure). Was: …".
    /// </summary>
    public override string ToString()
    {
        List<string> parts = [Artist + " - " + Title];
        if (Album.Length > 0) parts.Add("album " + Album);
        if (Year > 0) parts.Add(Year.ToString(CultureInfo.InvariantCulture));
        if (TrackNumber > 0) parts.Add("track " + TrackNumber.ToString());
        if (Genre.Length > 0) parts.Add(Genre);
        return string.Join(", ", parts) + $" ({Confidence}% sure). Was: {Before}";
    }
}
