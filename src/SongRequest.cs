namespace TalkCaster;

/// <summary>
/// One listener request for a song file on this computer.
/// </summary>
public class SongRequest
{
    public int Id { get; set; }
    public string Path { get; set; } = "";      // file on this computer
    public string Display { get; set; } = "";   // artist - title: what the list shows
    public string From { get; set; } = "";      // who to thank when it plays
    public string Ip { get; set; } = "";        // where they sent it from
    /// <summary>
    /// Defaults to the local time the request object was made.
    /// </summary>
    public DateTime Time { get; set; } = DateTime.Now;
    public string Message { get; set; } = "";   // a note from the listener
    public string Location { get; set; } = "";  // where they sent it from
    public bool Online { get; set; }
    public long ServerId { get; set; }          // the request's number on the queue server

    /// <summary>
    /// Empty parts are left out, and an empty From reads as "a listener". The time uses the current
    /// culture's AM/PM.
    /// </summary>
    public override string ToString() =>
        $"{Display}, requested by {(From.Length > 0 ? From : "a listener")}"
        + $"{(Location.Length > 0 ? " in " + Location : "")} at {Time:h:mm tt}"
        + $"{(Message.Length > 0 ? ". Message: " + Message : "")}";
}
