using System.Net.Http.Json;
using System.Text.Json;

namespace TalkCaster;

/// <summary>Talks to OpenDrive's web API.
/// https://dev.opendrive.com/api/v1/
///
/// The session is started with the email and password from Settings,
/// and started again when OpenDrive answers that it is no longer valid.
///
/// The first time a song is played it is downloaded into the cache
/// folder and played from there; a copy of the right size already
/// there is used as it is.</summary>
public sealed class OpenDriveClient : IDisposable
{
    private string _user, _password;
    private const string Api = "https://dev.opendrive.com/api/v1";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private string _session = "";

    /// <summary>Where the songs are kept for playing.</summary>
    public static string CacheFolder { get; set; } =
        Path.Combine(Settings.DataFolder, "OpenDrive cache");

    public OpenDriveClient(string user, string password)
    { _user = user; _password = password; }

    // ---- a shared folder -----------------------------------------------

    /// <summary>The query ending every request that is done for a folder someone
    /// shared with the account — whichever of `?` and `&` the request
    /// has before it.</summary>
    private static string SharingQuery(string sharing, char join) =>
        sharing.Length == 0 ? "" : $"{join}sharing_id={Uri.EscapeDataString(sharing)}";

    /// <summary>
    /// Anything other than an object, or a missing property, gives "". For a JSON number, ToString
    /// gives its text, which is why Size can go through long.TryParse.
    /// </summary>
    private static string Str(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object &&
        e.TryGetProperty(n, out var v) ? v.ToString() : "";

    /// <summary>Who has shared something with the signed-in account — pairs of
    /// SharingID and Name.</summary>
    public async Task<List<(string Id, string Name)>> SharedUsersAsync(
        CancellationToken cancel = default)
    {
        using var r = await GetAsync(
            session => $"{Api}/sharing/listsharedusers.json/{session}", cancel);
        r.EnsureSuccessStatusCode();
        var root = await r.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: cancel);
        var users = new List<(string, string)>();
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("SharedUsers", out var list) &&
            list.ValueKind == JsonValueKind.Array)
            foreach (var u in list.EnumerateArray())
                users.Add((Str(u, "SharingID"), Str(u, "Name")));
        return users;
    }

    /// <summary>The folders one account has shared — top level. A folder
    /// without a SharingID of its own keeps the one asked for.
    /// `/api/v1/sharing/listsharedfolders.json/{session}/{sharingId}`.</summary>
    public async Task<List<SharedFolder>> SharedFoldersAsync(
        string sharingId, CancellationToken cancel = default)
    {
        using var r = await GetAsync(
            session => $"{Api}/sharing/listsharedfolders.json/{session}/{sharingId}", cancel);
        r.EnsureSuccessStatusCode();
        var root = await r.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: cancel);
        var folders = new List<SharedFolder>();
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("SharedFolders", out var list) &&
            list.ValueKind == JsonValueKind.Array)
            foreach (var f in list.EnumerateArray())
            {
                string id = Str(f, "FolderID"), name = Str(f, "Name");
                string sharing = Str(f, "SharingID");
                // A folder that has no SharingID of its own keeps the one that was asked for, so
                // later requests still go through the share.
                folders.Add(new(id, name, sharing.Length > 0 ? sharing : sharingId));
            }
        return folders;
    }

    // ---- the session, by email and password -----------------------------

    public async Task SignInAsync(CancellationToken cancel = default)
    {
        using var r = await _http.PostAsJsonAsync(
            $"{Api}/session/login.json",
            new
            {
                username = _user,
                passwd   = _password,
            }, cancel);
        if (!r.IsSuccessStatusCode)
            throw new InvalidOperationException(
                "OpenDrive didn't accept the email and password.");
        var reply = await r.Content.ReadFromJsonAsync<LoginReply>(
                        cancellationToken: cancel);
        // A null reply leaves the session empty, so the next request signs in again instead of
        // sending an empty session.
        _session = reply?.SessionID ?? "";
        if (_session.Length == 0)
            throw new InvalidOperationException(
                "OpenDrive didn't start a session.");
    }

    /// <summary>A GET relative to the OpenDrive service, carrying the session.
    /// Signs in first when there is no session yet; answered
    /// Unauthorized, it signs in again and does the same once more.</summary>
    private async Task<HttpResponseMessage> GetAsync(
        Func<string, string> url, CancellationToken cancel)
    {
        if (_session.Length == 0)
            await SignInAsync(cancel);
        // The URL is built from a function so that the retry below uses the session that the fresh
        // sign-in set, not the one that was refused. Headers only: the body is read by the caller,
        // which must dispose the response.
        var r = await _http.GetAsync(url(_session),
                                     HttpCompletionOption.ResponseHeadersRead,
                                     cancel);
        if (r.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            return r;
        // Only one retry is made. A second Unauthorized goes back to the caller, whose
        // EnsureSuccessStatusCode then throws.
        r.Dispose();
        await SignInAsync(cancel);
        return await _http.GetAsync(url(_session),
                                    HttpCompletionOption.ResponseHeadersRead,
                                    cancel);
    }

    public async Task<(List<Folder> Folders, List<FileItem> Files)> ListAsync(
        string folderId, CancellationToken cancel = default)
    {
        var (folders, files, _) = await ListAllAsync(folderId, cancel);
        return (folders, files);
    }

    public async Task<(List<Folder> Folders, List<FileItem> Files, List<FileItem> Zips)> ListAllAsync(
        string folderId, CancellationToken cancel = default, string sharing = "")
    {
        // api/v1/folder/list.json/{session_id}/{folder_id}
        using var r = await GetAsync(
            session => $"{Api}/folder/list.json/{session}/{folderId}{SharingQuery(sharing, '?')}",
            cancel);
        r.EnsureSuccessStatusCode();
        var root = await r.Content.ReadFromJsonAsync<ListReply>(cancellationToken: cancel)
                   ?? new ListReply();
        var folders = root.Folders
            .Select(f => new Folder(Str(f, "FolderID"), Str(f, "Name")))
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var allFiles = root.Files
            .Select(f => new FileItem(
                Str(f, "FileId"), Str(f, "Name"),
                long.TryParse(Str(f, "Size"), out var size) ? size : 0, sharing))
            .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Audio files and zip archives are picked out of the same sorted list, so each keeps the
        // name order.
        var files = allFiles.Where(f => Track.IsAudio(f.Name)).ToList();
        var zips  = allFiles.Where(f => f.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)).ToList();
        return (folders, files, zips);
    }

    // ---- the cache folder, under whichever drive is being played -------

    public static string CacheFolderFor(Settings s) =>
        s.OpenDriveFolder.Trim() is { Length: > 0 } d
            ? Path.Combine(d, "OpenDrive songs")
            : Path.Combine(Settings.DataFolder, "OpenDrive cache");

    /// <summary>A song's file in the cache: its id, the sharing id after an
    /// `@` when it comes from a share, then `~~` and its own name, all
    /// without characters a file name cannot hold.</summary>
    public static string CachePath(string id, string name, string sharing = "") => Path.Combine(CacheFolder,
        id + (sharing.Length > 0
            ? "@" + string.Concat(sharing.Split(Path.GetInvalidFileNameChars()))
            : "")
           + "~~" + string.Concat(name.Split(Path.GetInvalidFileNameChars())));

    /// <summary>What a cached file stands for, read back from its name; null
    /// for a file outside the cache folder or one whose name does not
    /// carry an id.</summary>
    public static FileItem? FromCachePath(string path)
    {
        // The separator is appended so that a sibling folder whose name only starts with the cache
        // folder's name does not match.
        if (!path.StartsWith(CacheFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        string file = Path.GetFileName(path);
        int i = file.IndexOf("~~", StringComparison.Ordinal);
        // This rejects names without "~~" as well as names where "~~" comes first, which would
        // leave an empty id.
        if (i <= 0) return null;
        string id = file[..i];
        int at = id.IndexOf('@');
        // For example, "123@abc~~Song.mp3" gives id 123, sharing abc and name Song.mp3. The size
        // is not kept in the name, so it comes back as 0.
        return at > 0
            ? new FileItem(id[..at], file[(i + 2)..], 0, id[(at + 1)..])
            : new FileItem(id, file[(i + 2)..], 0, "");
    }

    /// <summary>Downloads a song into the cache folder, from
    /// download/file.json/{file_id}?session_id={session}, unless a copy of
    /// the right size is already there.</summary>
    public async Task<string> DownloadAsync(FileItem f, CancellationToken cancel = default)
    {
        Directory.CreateDirectory(CacheFolder);
        string path = CachePath(f.Id, f.Name, f.Sharing);
        // A size of 0 means the size is unknown, such as an unparsable listing entry or a file
        // read back by FromCachePath. In that case any copy already there is accepted.
        if (File.Exists(path) &&
            (f.Size == 0 || new FileInfo(path).Length == f.Size))
            return path;
        using var r = await GetAsync(
            session => $"{Api}/download/file.json/{f.Id}?session_id={session}{SharingQuery(f.Sharing, '&')}",
            cancel);
        r.EnsureSuccessStatusCode();
        // The download is written to a side file and moved into place only once it has completed.
        // An interrupted download therefore never leaves a file at the cache path that the size
        // check could take for a finished song.
        string temp = path + ".part";
        using (var dst = File.Create(temp))
            await r.Content.CopyToAsync(dst, cancel);
        File.Move(temp, path, true);
        return path;
    }

    private sealed class LoginReply { public string SessionID { get; set; } = ""; }
    private sealed class ListReply
    {
        public List<JsonElement> Folders { get; set; } = [];
        public List<JsonElement> Files { get; set; } = [];
    }

    public record Folder(string Id, string Name);
    public record FileItem(string Id, string Name, long Size, string Sharing = "");
    public record SharedFolder(string Id, string Name, string SharingId);
    public void Dispose() => _http.Dispose();
}
