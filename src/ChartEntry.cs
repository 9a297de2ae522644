namespace TalkCaster;

/// <summary>One line of a chart, and the library track it was matched to, if any.</summary>
public sealed record ChartEntry(int Position, string Artist, string Title)
{
    /// <summary>
    /// Null until the entry is matched to a track. It can be set after the record is constructed.
    /// </summary>
    public Track? Song { get; set; }
}
