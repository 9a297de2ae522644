/*
 * A dialog for browsing the user's OpenDrive one folder at a time and passing chosen songs or zip
 * albums to the callbacks it was given. A stack of path entries holds where the user is, and
 * LoadAsync reads the top entry to fill the list box. List rows are laid out as an optional
 * "Shared with me" row, then folders, then songs, then zip files, and the other methods turn
 * selected row numbers back into items by counting past those groups. A search list is built once
 * per program on a background task and kept in static fields. Find swaps the rows for search
 * results, and while _results is not null, Enter, Backspace and the add and unzip actions work on
 * results instead of folders.
 */
using System.Net.Http;

namespace TalkCaster;

/// <summary>Take songs from your own OpenDrive into the playlist.</summary>
public sealed class OpenDriveBrowser : SimpleDialog
{
    readonly OpenDriveClient _client;
    /// <summary>
    /// Songs are handed over here with a shuffle flag. Song adds always pass false, and only
    /// AddFolder asks the user whether to shuffle.
    /// </summary>
    readonly Action<List<OpenDriveClient.FileItem>, bool> _add;               // bool = shuffle folders
    /// <summary>
    /// When this is null, the two unzip buttons are never added and UnzipSelected returns at once.
    /// </summary>
    readonly Func<IReadOnlyList<OpenDriveClient.FileItem>, bool, Task<string>>? _unzip;  // unzip the zip files, maybe add the songs
    /// <summary>
    /// _unzippingNow stops a second unzip from starting while one runs. _sharedRow is true only
    /// while the root folder is showing, and it moves every folder, song and zip row down by one.
    /// </summary>
    bool _unzippingNow, _sharedRow;
    readonly ListBox _list = new() { Width = 600, Height = 300, SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true };
    readonly Label _where = new() { AutoSize = true };
    /// <summary>
    /// The top of the stack is the folder now showing and the bottom is the root entry pushed in
    /// the constructor, so a count of 1 means the user is at the top.
    /// </summary>
    readonly Stack<(string Id, string Name, string Scope, string SharingId)> _path = new();   // scope "shared"/"user"; SharingId for other people's folders
    /// <summary>
    /// These three are static, so every dialog opened in the same run shares them. _madeSoFar is
    /// written from the background task through the progress callback.
    /// </summary>
    static OpenDriveIndex? _index;                  // one search list for the whole program
    static Task? _making;                           // making the search list in the background
    static int _madeSoFar;
    readonly string _user;
    /// <summary>
    /// When the scope is "user", _folders is built from this list in the same order, so a folder's
    /// row index also finds its SharingId here.
    /// </summary>
    List<OpenDriveClient.SharedFolder> _shared = new();   // SharingId for each folder other people share
    List<OpenDriveClient.Folder> _folders = new();
    List<OpenDriveClient.FileItem> _files = new();
    List<OpenDriveClient.FileItem> _zips = new();
    readonly TextBox _find = new() { Width = 420 };
    /// <summary>
    /// Not null only while search results are showing. Row i of the list is then _results[i], and
    /// LoadAsync sets it back to null.
    /// </summary>
    List<OpenDriveIndex.Entry>? _results;

    // Some folders have a zip file with every song in them; we handle the zip, not the songs inside it.
    // At the top, a "Shared with me" row comes before the folders.
    int Offset => _sharedRow ? 1 : 0;

    /// <summary>
    /// The constructor only lays out controls and wires keys. The first load waits for the Shown
    /// event.
    /// </summary>
    public OpenDriveBrowser(OpenDriveClient client, string user, Action<List<OpenDriveClient.FileItem>, bool> add,
        Func<IReadOnlyList<OpenDriveClient.FileItem>, bool, Task<string>>? unzip = null)
        : base("Add from OpenDrive", 680, 540)
    {
        _client = client;
        _user = user;
        _add = add;
        _unzip = unzip;
        Add("&Find on my OpenDrive (type part of an artist, album or song name, then Enter):", _find);
        Add("", _where);
        Add("&Folders and songs (Enter opens a folder, adds songs, or downloads a zip album and adds it to the playlist; Backspace goes up):", _list);
        AddButton("&Add the selected songs", DialogResult.None, AddSelected);
        AddButton("Add &every song in this folder...", DialogResult.None, AddFolder);
        if (unzip != null)
        {
            // The unzip buttons only appear when an unzip callback was given.
            AddButton("&Unzip the selected zip files", DialogResult.None, async () => await UnzipSelected(false));
            AddButton("Unzip and add to the &playlist", DialogResult.None, async () => await UnzipSelected(true));
        }
        // Passing true forces a rebuild even when the saved search list is fresh.
        AddButton("&Make the search list again", DialogResult.None, () => MakeIndex(true));
        Button close = AddButton("&Close", DialogResult.Cancel);
        CancelButton = close;
        _find.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Find(); } };
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await EnterAsync(); }
            else if (e.KeyCode == Keys.Back) { e.SuppressKeyPress = true; await UpAsync(); }
            else if (e.KeyCode == Keys.F && e.Modifiers == Keys.Control) { e.SuppressKeyPress = true; _find.Focus(); _find.SelectAll(); }
            else if (e.KeyCode == Keys.A && e.Modifiers == Keys.Control)
            {
                e.SuppressKeyPress = true;                          // otherwise the list box treats Ctrl+A as type-ahead for a song letter
                // BeginUpdate and EndUpdate stop the list from redrawing once for every row that
                // gets selected.
                _list.BeginUpdate();
                for (int i = 0; i < _list.Items.Count; i++) _list.SetSelected(i, true);
                _list.EndUpdate();
                ScreenReader.Speak(this, $"All {_list.Items.Count} selected.", interrupt: true);
            }
        };
        _list.DoubleClick += async (_, _) => await EnterAsync();
        // The root must be on the stack before the first LoadAsync, because LoadAsync and
        // EnterAsync both Peek it.
        _path.Push(("0", "OpenDrive", "", ""));
        // The search list starts building first, so it can run in the background while the root
        // folder loads.
        Shown += async (_, _) => { MakeIndex(); await LoadAsync(); };
    }

    /// <summary>The search list, made once on this computer: it knows every folder inside every
    /// folder, so finding works even inside nested folders. Enter on a found folder opens it
    /// and shows what is in it.</summary>
    void MakeIndex(bool again = false)
    {
        // Only one build runs at a time. A forced request during a build just reports how many
        // folders have been read.
        if (_making is not null && !_making.IsCompleted)
        {
            if (again) ScreenReader.Speak(this, $"The search list is still being made: {_madeSoFar:N0} folders read so far.", interrupt: true);
            return;
        }
        // The saved list is read from disk only when no list is in memory yet.
        _index ??= OpenDriveIndex.Load(_user);
        // Without a forced request, a loaded list that is not Old is kept. A missing or Old list
        // is rebuilt, and the Old case is rebuilt without a spoken message.
        if (!again && _index is not null && !_index.Old) return;
        if (again || _index is null) ScreenReader.Speak(this, "Making the search list of your OpenDrive in the background. You can keep browsing.");
        _madeSoFar = 0;
        // The background task uses this local copy of the client.
        var client = _client;
        _making = Task.Run(async () =>
        {
            try
            {
                // The progress callback stores the running folder count, which MakeIndex and Find
                // read back to report progress.
                var fresh = await OpenDriveIndex.MakeAsync(client, _user, n => _madeSoFar = n);
                fresh.Save();
                // The new list replaces the old one only after it has been saved, so until then
                // Find keeps using the previous list.
                _index = fresh;
                Log.Write($"OpenDrive search list made: {fresh.Entries.Count:N0} items in {_madeSoFar:N0} folders.");
                // This runs on the background task, so it reports through Tell rather than
                // speaking directly.
                Tell($"The search list is ready: {fresh.Entries.Count(e => e.Kind == "zip"):N0} zip albums, {fresh.Entries.Count(e => e.Kind == "song"):N0} songs and {fresh.Entries.Count(e => e.Kind == "folder"):N0} folders.");
            }
            catch (Exception ex) { Log.Write("OpenDrive search list: " + ex.Message); Tell("Couldn't make the search list: " + ex.Message); }
        });
    }

    /// <summary>
    /// The try around BeginInvoke drops the message if the dialog closes or loses its handle while
    /// the build is finishing.
    /// </summary>
    void Tell(string text)
    {
        // The search list finishes on a background thread: put the message on the screen thread.
        try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => { if (!IsDisposed) ScreenReader.Speak(this, text); })); } catch { }
    }
    /// <summary>
    /// Any kind other than "folder" or "zip" is read out as a song.
    /// </summary>
    static string KindText(string kind) => kind switch { "folder" => "Folder", "zip" => "Zip album", _ => "Song" };

    void Find()
    {
        string words = _find.Text.Trim();
        if (words.Length == 0) { ScreenReader.Speak(this, "Type what to find first.", interrupt: true); return; }
        if (_index is null)
        {
            ScreenReader.Speak(this,
                _making is not null && !_making.IsCompleted
                    ? $"The search list isn't ready yet: {_madeSoFar:N0} folders read so far. Try again in a minute."
                    : "There's no search list yet. Press Make the search list again.", interrupt: true);
            return;
        }
        // At most 500 entries come back.
        _results = _index.Find(words, 500);
        _list.BeginUpdate();
        _list.Items.Clear();
        // Rows are added in the same order as _results, so row i stands for _results[i].
        foreach (var r in _results) _list.Items.Add(KindText(r.Kind) + ": " + r.Name + (_index.WhereIs(r).Length > 0 ? ", in " + _index.WhereIs(r) : ""));
        // This placeholder row has index 0 while _results is empty, so SelectedResults never maps
        // it to an entry.
        if (_results.Count == 0) _list.Items.Add("(nothing found for " + words + ")");
        // There is always at least one row by this point, so index 0 is valid.
        _list.SelectedIndex = 0;
        _list.EndUpdate();
        // A count of 500 or more is reported as "the first 500". When the list is Old, its build
        // date is added to the message.
        _where.Text = _results.Count == 0 ? "Nothing found for " + words + "." :
            $"Found {_results.Count:N0}{(_results.Count >= 500 ? " (the first 500)" : "")} for {words}. Backspace goes back to the folders.{(_index.Old ? $" The search list is from {_index.MadeUtc.ToLocalTime():MMMM d}." : "")}";
        _list.AccessibleDescription = _where.Text;
        ScreenReader.Speak(this, _where.Text, interrupt: true);
        _list.Focus();
    }

    /// <summary>
    /// Keeps only the selected rows below the result count whose entry has the given kind. It
    /// returns an empty list when no search is showing.
    /// </summary>
    List<OpenDriveIndex.Entry> SelectedResults(string kind)
        => _results is null ? new() : _list.SelectedIndices.Cast<int>().Where(i => i < _results.Count).Select(i => _results[i]).Where(e => e.Kind == kind).ToList();

    /// <summary>Enter on a search result: move into a found folder, or add found songs.</summary>
    async Task EnterResultsAsync()
    {
        if (_results is null || _index is null) return;
        var folders = SelectedResults("folder");
        // Opening a found folder needs that folder to be the only selected row.
        if (folders.Count == 1 && _list.SelectedIndices.Count == 1)
        {
            // Take us there with one Backspace at a time working back up.
            var chain = _index.Chain(folders[0].Id);
            while (_path.Count > 1) _path.Pop();
            // The chain is pushed in order, so its last element ends up on top and is the folder
            // that loads. Every pushed entry has an empty scope and no SharingId.
            foreach (var (id, name) in chain) _path.Push((id, name, "", ""));
            await LoadAsync();
            return;
        }
        var songs = SelectedResults("song");
        if (songs.Count > 0)
        {
            // Found songs are added in their own order, with no shuffle.
            _add(songs.Select(Item).ToList(), false);
            ScreenReader.Speak(this, songs.Count == 1 ? "Added." : $"{songs.Count} added.", interrupt: true);
        }
        // A mixed selection does both steps: the songs are added here, then the zips are unzipped
        // and added.
        if (SelectedResults("zip").Count > 0) await UnzipSelected(true);
        else if (songs.Count == 0) ScreenReader.Speak(this, "Select songs, zip albums, or one folder.", interrupt: true);
    }

    /// <summary>
    /// Turns a search entry into a file item with an empty fourth value.
    /// </summary>
    static OpenDriveClient.FileItem Item(OpenDriveIndex.Entry e) => new(e.Id, e.Name, e.Size, "");

    /// <summary>
    /// A stack enumerates from the top, so Reverse puts the root name first.
    /// </summary>
    string Where => string.Join(" / ", _path.Reverse().Select(p => p.Name)); // OpenDrive / Artist / Album

    /// <summary>
    /// Fills the list for the top path entry. When select is given, it selects the folder with that
    /// name, which is used after going up a level.
    /// </summary>
    async Task LoadAsync(string? select = null)
    {
        UseWaitCursor = true;
        // Loading a folder always leaves search mode.
        _results = null;
        _list.Items.Clear();
        _list.Items.Add("Loading...");
        try
        {
            var here = _path.Peek();
            _sharedRow = false;
            // Inside "Shared with me", each person who shares with the user is shown as a folder,
            // with no songs or zips.
            if (here.Scope == "shared")
            {
                // Inside "Shared with me": the people who share with you.
                var users = await _client.SharedUsersAsync();
                _folders = users.Select(u => new OpenDriveClient.Folder(u.Id, u.Name)).ToList();
                _files = new();
                _zips = new();
            }
            else if (here.Scope == "user")
            {
                // Inside one other person's share: their folders, reached with their key.
                _shared = await _client.SharedFoldersAsync(here.Id);
                // Built in the same order as _shared, which EnterAsync depends on when it reads
                // _shared[at].SharingId.
                _folders = _shared.Select(f => new OpenDriveClient.Folder(f.Id, f.Name)).ToList();
                _files = new();
                _zips = new();
            }
            else
            {
                (_folders, _files, _zips) = await _client.ListAllAsync(here.Id, default, here.SharingId);
            }
            _list.Items.Clear();
            // The "Shared with me" row appears only at the root.
            if (here.Scope == "" && here.Id == "0")
            {
                _list.Items.Add("Folder: Shared with me (folders other people share with you)");
                _sharedRow = true;
            }
            foreach (var f in _folders) _list.Items.Add((here.Scope == "shared" ? "Shared by: " : "Folder: ") + f.Name);
            foreach (var f in _files) _list.Items.Add(f.Name);
            // The zip's id and size together make the key for the "already unzipped" check, so a
            // zip whose size has changed is not marked.
            foreach (var z in _zips) _list.Items.Add("Zip file: " + z.Name + (ZipMusic.Done("opendrive:" + z.Id + ":" + z.Size) ? ", already unzipped" : ""));
            // This placeholder maps to no item, because every index check stays inside the group
            // lengths.
            if (_list.Items.Count == 0) _list.Items.Add(here.Scope == "shared" ? "(nobody shares folders with you)" : "(no folders or songs here)");
            // For example, at the root with the shared row, a folder at index 2 lands on row 3. A
            // name that is not found gives -1 + Offset, and Math.Max clamps that to row 0.
            int at = select is null ? 0 : Math.Max(0, _folders.FindIndex(f => f.Name == select) + Offset);
            // Math.Min keeps the chosen row inside the list.
            _list.SelectedIndex = Math.Min(at, _list.Items.Count - 1);
            _where.Text = $"{Where}: {_folders.Count} folders, {_files.Count} songs" + (_zips.Count > 0 ? $", {_zips.Count} zip files" : "");
            _list.AccessibleDescription = _where.Text;
            ScreenReader.Speak(this, _where.Text, interrupt: true);
        }
        catch (Exception ex)
        {
            _list.Items.Clear();
            _list.Items.Add("Couldn't open this folder.");
            // Network failures get a plain message, and every other error shows its own message
            // text.
            Error(ex is HttpRequestException
                ? "Couldn't reach OpenDrive. Check the internet connection."
                : ex.Message);
        }
        finally { UseWaitCursor = false; _list.Focus(); }
    }

    async Task EnterAsync()
    {
        if (_results is not null) { await EnterResultsAsync(); return; }
        // At the root, -1 means the shared row. Elsewhere it means nothing is selected.
        int at = _list.SelectedIndex - Offset;              // the "Shared with me" row sits above the folders
        var here = _path.Peek();
        // "Shared with me" opens only when its row is the only selected row.
        if (at == -1 && _sharedRow && _list.SelectedIndices.Count == 1)   // "Shared with me"
        {
            _path.Push(("shared", "Shared with me", "shared", ""));
            await LoadAsync();
            return;
        }
        // Moving into a folder needs exactly one selected row. Otherwise Enter falls through to
        // the zip or add handling.
        if (at >= 0 && at < _folders.Count && _list.SelectedIndices.Count == 1)   // move into the folder
        {
            var chosen = _folders[at];
            if (here.Scope == "shared")
                _path.Push((chosen.Id, chosen.Name, "user", ""));                // inside a person: the key arrives with their share
            else if (here.Scope == "user")
                _path.Push((chosen.Id, chosen.Name, "", _shared[at].SharingId)); // inside their folder: the key is theirs
            else
                _path.Push((chosen.Id, chosen.Name, "", here.SharingId));        // deeper in, the same key carries on
            // A new path entry is always pushed before loading, so Backspace can return here.
            await LoadAsync();
        }
        else if (SelectedZips() is { Count: > 0 } zips && zips.Count == _list.SelectedIndices.Count)
        {
            // This branch runs only when every selected row is a zip file. Any other mix goes to
            // AddSelected, which adds just the songs.
            await UnzipSelected(true);                   // a zip file: download it, unpack it, add every song
        }
        else AddSelected();
    }

    /// <summary>The selected zip files, in whichever list is showing: Control+A and the Unzip buttons work on them.</summary>
    List<OpenDriveClient.FileItem> SelectedZips()
    {
        // During a search, the zips come from the selected results.
        if (_results is not null) return SelectedResults("zip").Select(Item).ToList();
        // For example, at the root with the shared row, 3 folders and 2 songs, the first zip row
        // is 1 + 3 + 2 = 6.
        int first = Offset + _folders.Count + _files.Count;   // zip files come after the folders and the songs
        return _list.SelectedIndices.Cast<int>().Where(i => i >= first && i - first < _zips.Count)
            .Select(i => _zips[i - first]).ToList();
    }

    async Task UnzipSelected(bool addToPlaylist)
    {
        // Without an unzip callback this does nothing.
        if (_unzip is null) return;
        var zips = SelectedZips();
        if (zips.Count == 0) { ScreenReader.Speak(this, "Select one or more zip files first.", interrupt: true); return; }
        // The flag covers both buttons and Enter, because they all come through here.
        if (_unzippingNow) { ScreenReader.Speak(this, "Already unzipping. Wait for it to finish.", interrupt: true); return; }
        _unzippingNow = true;
        UseWaitCursor = true;
        try
        {
            ScreenReader.Speak(this, $"Downloading and unzipping {zips.Count} zip {(zips.Count == 1 ? "file" : "files")} into {ZipMusic.FolderName}. This can take a while.", interrupt: true);
            var summary = await _unzip(zips, addToPlaylist);
            // The dialog may have closed while the unzip was awaited, and then it must not be
            // touched.
            if (IsDisposed) return;
            // An empty summary is read out as everything having already been unzipped.
            ScreenReader.Speak(this, summary.Trim().Length > 0 ? summary.Trim() : "Done. Those were already unzipped.", interrupt: true);
            await LoadAsync();                           // so they are marked as already unzipped
        }
        finally
        {
            // The finally block clears the flag even when the unzip throws, so unzipping can start
            // again.
            _unzippingNow = false;
            if (!IsDisposed) UseWaitCursor = false;
        }
    }

    async Task UpAsync()
    {
        // Backspace during a search reloads the same folder without popping the stack, which also
        // clears _results.
        if (_results is not null) { await LoadAsync(); return; }
        if (_path.Count <= 1) { ScreenReader.Speak(this, "This is the top of your OpenDrive.", interrupt: true); return; }
        var gone = _path.Pop();
        // The name of the folder just left is passed in, so that folder is selected again one
        // level up.
        await LoadAsync(gone.Name);
    }

    void AddSelected()
    {
        if (_results is not null)
        {
            var songs = SelectedResults("song");
            if (songs.Count == 0) { ScreenReader.Speak(this, "Select one or more songs first.", interrupt: true); return; }
            _add(songs.Select(Item).ToList(), false);
            ScreenReader.Speak(this, songs.Count == 1 ? "Added." : $"{songs.Count} added.", interrupt: true);
            return;
        }
        // For example, with the shared row and 2 folders, rows 3 and 4 become 2 and 3 and then
        // pick _files[0] and _files[1]. Shared, folder and zip rows fall outside the range and are
        // dropped.
        var picked = _list.SelectedIndices.Cast<int>().Select(i => i - Offset)
            .Where(i => i >= _folders.Count && i - _folders.Count < _files.Count)
            .Select(i => _files[i - _folders.Count]).ToList();
        if (picked.Count == 0) { ScreenReader.Speak(this, "Select one or more songs first.", interrupt: true); return; }
        _add(picked, false);
        ScreenReader.Speak(this, picked.Count == 1 ? "Added." : $"{picked.Count} added.", interrupt: true);
    }

    void AddFolder()
    {
        if (_results is not null) { ScreenReader.Speak(this, "Open a folder first: Enter on a found folder, or Backspace to go back to the folders.", interrupt: true); return; }
        // The check uses only songs. Zip files in the folder are not counted or added.
        if (_files.Count == 0) { ScreenReader.Speak(this, "There are no songs in this folder.", interrupt: true); return; }
        // Yes shuffles and No keeps the folder order.
        bool shuffle = MessageBox.Show(this, $"Add all {_files.Count} songs in {_path.Peek().Name}. Shuffle them? Choose No to keep them in order.",
            Text, MessageBoxButtons.YesNo) == DialogResult.Yes;
        // A copy is passed, so a later LoadAsync that replaces _files does not change what was
        // handed over.
        _add(_files.ToList(), shuffle);
        ScreenReader.Speak(this, $"{_files.Count} added.", interrupt: true);
    }
}
