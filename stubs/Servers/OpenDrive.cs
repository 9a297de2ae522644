// Stand-in for OpenDrive's web API (dev.opendrive.com/api/v1): the account's drive is <data>/opendrive (folder id 0),
// and <data>/opendrive-shared/<person>/<folder> are the folders that person shares with it. The user and password are
// the opendrive=<user>:<password> setting.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace TalkCaster;

/// <summary>Signs in, lists folders and shares, and downloads files. An id is its path under the data folder in
/// base64url, so ids stay the same from one run to the next.</summary>
public static class OpenDrive
{
    public static (string User, string Password) Account { get; set; }
    private static readonly ConcurrentDictionary<string, bool> Sessions = new();

    /// <summary>path is what follows api/v1: session/login.json, folder/list.json/{session}/{id},
    /// sharing/listsharedusers.json/{session}, sharing/listsharedfolders.json/{session}/{sharing id} or
    /// download/file.json/{id}?session_id=. Files in a share need its sharing_id.</summary>
    public static async Task Handle(HttpListenerContext c, string[] path)
    {
        string call = string.Join('/', path.Take(2));
        if (call == "session/login.json")
        {
            using JsonDocument login = JsonDocument.Parse(await Program.Body(c));
            string user = login.RootElement.GetProperty("username").GetString() ?? "", password = login.RootElement.GetProperty("passwd").GetString() ?? "";
            if ((user, password) != Account) { await Error(c, 401, "Incorrect username or password."); return; }
            string session = Guid.NewGuid().ToString("N");
            Sessions[session] = true;
            await Program.Json(c, new { SessionID = session });
            return;
        }
        string? sessionId = call == "download/file.json" ? c.Request.QueryString["session_id"] : path.ElementAtOrDefault(2);
        if (sessionId is null || !Sessions.ContainsKey(sessionId)) { await Error(c, 401, "Invalid session."); return; }
        string shared = Path.Combine(Program.Data, "opendrive-shared");
        string? id = call == "download/file.json" ? path[2] : path.ElementAtOrDefault(3);
        string? at = id is null ? null : Find(id, c.Request.QueryString["sharing_id"]);
        switch (call)
        {
            case "sharing/listsharedusers.json":
                await Program.Json(c, new { SharedUsers = Folders(shared).Select(d => new { SharingID = Id(d), Name = Path.GetFileName(d) }) });
                break;
            case "sharing/listsharedfolders.json" when at is not null && Directory.Exists(at):
                await Program.Json(c, new { SharedFolders = Folders(at).Select(d => new { FolderID = Id(d), Name = Path.GetFileName(d), SharingID = id }) });
                break;
            case "folder/list.json" when at is not null && Directory.Exists(at):
                await Program.Json(c, new
                {
                    Folders = Folders(at).Select(d => new { FolderID = Id(d), Name = Path.GetFileName(d) }),
                    Files = Directory.GetFiles(at).Order().Select(f => new { FileId = Id(f), Name = Path.GetFileName(f), Size = new FileInfo(f).Length.ToString() }),
                });
                break;
            case "download/file.json" when at is not null && File.Exists(at):
                await Program.SendFile(c, at);
                break;
            default:
                await Error(c, 404, "Not found.");
                break;
        }
    }

    private static IEnumerable<string> Folders(string folder) => Directory.Exists(folder) ? Directory.GetDirectories(folder).Order() : [];

    private static string Id(string path) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetRelativePath(Program.Data, path).Replace('\\', '/')))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The path an id stands for, or null when it is outside the drive and the shares, or in someone's
    /// share without that share's sharing id. The sharing id of a person is their folder's id.</summary>
    private static string? Find(string id, string? sharing)
    {
        if (id == "0") return Path.Combine(Program.Data, "opendrive");
        string b64 = id.Replace('-', '+').Replace('_', '/');
        string rel = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
        string[] parts = rel.Split('/');
        if (parts.Contains("..")) return null;
        if (parts[0] == "opendrive") return Path.Combine(Program.Data, rel);
        if (parts[0] != "opendrive-shared" || parts.Length < 2) return null;
        string person = Path.Combine(Program.Data, parts[0], parts[1]);
        return parts.Length == 2 || sharing == Id(person) ? Path.Combine(Program.Data, rel) : null;
    }

    private static Task Error(HttpListenerContext c, int status, string message)
        => Program.Json(c, new { error = new { code = status, message } }, status);
}
