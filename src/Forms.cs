/*
 * Keeps a searchable copy of the cloud drive's folder tree on disk, and provides the dialog that
 * edits hour plans and when they run. MakeAsync builds the index by walking the drive from the top
 * folder "0", with up to four reads at once. Save writes it to disk, Load reads it back for the
 * same user, and Find and Chain answer searches from the stored entries alone. The dialog edits
 * the plan and time lists inside the shared Settings in place, saves Settings after each change
 * and refills its two lists. Times refer to plans by name, so renaming or removing a plan also
 * updates or removes its times.
 */
using System.IO;
using System.Text.Json;

namespace TalkCaster;

/// <summary>
/// A list of every folder, zip file and song in the user's OpenDrive, kept on disk so that searching
/// doesn't have to walk the drive each time.
/// </summary>
public sealed class OpenDriveIndex
{
    /// <summary>
    /// Folder entries by id, built on the first use of Folders and reused by every later Chain
    /// call.
    /// </summary>
    private Dictionary<string, Entry>? _folders;

    /// <summary>
    /// Owner of the list; Load returns nothing when this differs from the caller's user.
    /// </summary>
    public string User { get; set; } = "";
    public DateTime MadeUtc { get; set; }
    /// <summary>
    /// Flat list of everything found; each entry's ParentId links it to its folder, which is how
    /// the tree is rebuilt.
    /// </summary>
    public List<Entry> Entries { get; set; } = [];

    public static string FilePath => Path.Combine(Settings.DataFolder, "opendrive-index.json");

    /// <summary>The saved list, or null when there is none or it belongs to another user.</summary>
    public static OpenDriveIndex? Load(string user)
    {
        try
        {
            // A missing file is reported the same way as an unusable one: as no list.
            if (!File.Exists(FilePath)) return null;
            var index = JsonSerializer.Deserialize<OpenDriveIndex>(File.ReadAllText(FilePath));
            // The user comparison ignores case, so names that differ only in case share one list.
            return index != null && string.Equals(index.User, user, StringComparison.OrdinalIgnoreCase) ? index : null;
        }
        catch (Exception ex)
        {
            // A damaged or unreadable file is logged and treated as missing, so the caller doesn't
            // fail.
            Log.Write("OpenDrive search list: " + ex.Message);
            return null;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Settings.DataFolder);
        // The text goes to a side file that is then moved over the old one, so the saved list is
        // replaced only once the new text has been fully written.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, FilePath, true);
    }

    /// <summary>Whether the list is more than a day old.</summary>
    public bool Old => DateTime.UtcNow - MadeUtc > TimeSpan.FromDays(1);

    /// <summary>Walks the whole drive, reading up to four folders at a time.</summary>
    public static async Task<OpenDriveIndex> MakeAsync(OpenDriveClient client, string user,
        Action<int>? progress = null, CancellationToken cancel = default)
    {
        var result = new OpenDriveIndex { User = user };
        // gate guards waiting, result.Entries and read, which the folder tasks change from
        // thread-pool threads.
        var gate = new object();
        int read = 0;
        // The walk starts at "0", the id this code treats as the top of the drive.
        var waiting = new Queue<string>(["0"]);
        var running = new List<Task>();
        using var slots = new SemaphoreSlim(4);

        while (true)
        {
            string? next = null;
            lock (gate)
            {
                if (waiting.Count > 0) next = waiting.Dequeue();
            }
            // With nothing queued, the walk is over only when no read is still running, because a
            // running read may add subfolders.
            if (next == null)
            {
                running.RemoveAll(t => t.IsCompleted);
                // The last read may have queued folders after the look above, so that look is made again.
                if (running.Count == 0) { lock (gate) if (waiting.Count == 0) break; continue; }
                // Waiting for any read to end, rather than looping at once, gives that read the
                // chance to queue more folders.
                await Task.WhenAny(running);
                continue;
            }

            // Waiting here, before the task starts, keeps at most four folder reads in flight.
            // Every path releases the slot in finally, so a failed read never loses one.
            // A cancel here still waits below for the reads in flight, which release the slots.
            try { await slots.WaitAsync(cancel); } catch (OperationCanceledException) { break; }
            var id = next;
            running.Add(Task.Run(async () =>
            {
                try
                {
                    var (folders, songs, zips) = await ListWithRetryAsync(client, id, cancel);
                    lock (gate)
                    {
                        foreach (var folder in folders)
                        {
                            result.Entries.Add(new Entry { Id = folder.Id, Name = folder.Name, Kind = "folder", ParentId = id });
                            // Each subfolder found is queued, which is how the walk goes deeper.
                            waiting.Enqueue(folder.Id);
                        }
                        foreach (var zip in zips)
                            result.Entries.Add(new Entry { Id = zip.Id, Name = zip.Name, Kind = "zip", Size = zip.Size, ParentId = id });
                        foreach (var song in songs)
                            result.Entries.Add(new Entry { Id = song.Id, Name = song.Name, Kind = "song", Size = song.Size, ParentId = id });
                        read++;
                    }
                    // progress receives the count of folders read so far.
                    progress?.Invoke(read);
                }
                catch (Exception ex) when (!cancel.IsCancellationRequested)
                {
                    // A folder that still fails after its retries is logged and skipped, along
                    // with everything below it, and the walk carries on.
                    Log.Write("OpenDrive search list: folder " + id + " couldn't be read: " + ex.Message);
                }
                finally
                {
                    slots.Release();
                }
            }, cancel));
        }

        await Task.WhenAll(running);
        cancel.ThrowIfCancellationRequested();
        // Zero folders read means even the top one failed, so an empty list is not returned as if
        // the drive were empty.
        if (read == 0)
            throw new InvalidOperationException("Couldn't read your OpenDrive folders. Check the internet connection.");
        // MadeUtc is set only on success, and Old measures from this moment.
        result.MadeUtc = DateTime.UtcNow;
        return result;
    }

    private static async Task<(List<OpenDriveClient.Folder>, List<OpenDriveClient.FileItem>, List<OpenDriveClient.FileItem>)>
        ListWithRetryAsync(OpenDriveClient client, string id, CancellationToken cancel)
    {
        // There are up to three tries. After a failure on try 1 it waits 2000 ms, after a failure
        // on try 2 it waits 4000 ms, and a failure on try 3 goes to the caller. Cancelling during
        // a wait ends it with the delay's exception.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await client.ListAllAsync(id, cancel, "");
            }
            catch (Exception) when (attempt < 3 && !cancel.IsCancellationRequested)
            {
                await Task.Delay(2000 * attempt, cancel);
            }
        }
    }

    /// <summary>
    /// Grouping by id keeps only the first entry when a folder id appears twice, so ToDictionary
    /// can't fail on a duplicate key.
    /// </summary>
    private Dictionary<string, Entry> Folders => _folders ??= Entries
        .Where(e => e.Kind == "folder")
        .GroupBy(e => e.Id)
        .ToDictionary(g => g.Key, g => g.First());

    /// <summary>The folders from the top of the drive down to the given one.</summary>
    public List<(string Id, string Name)> Chain(string folderId)
    {
        var chain = new List<(string Id, string Name)>();
        var id = folderId;
        // Climbs parent links until it reaches the top id "0", an id that isn't among the folders,
        // or 100 steps. The cap stops the loop if parent links ever form a cycle.
        while (id != "0" && Folders.TryGetValue(id, out var folder) && chain.Count < 100)
        {
            // Inserting at the front turns the upward climb into top-down order; for example,
            // climbing Live and then Rock gives Rock, Live.
            chain.Insert(0, (folder.Id, folder.Name));
            id = folder.ParentId;
        }
        return chain;
    }

    /// <summary>
    /// The path of the entry's own folder, with names joined by " / "; entries at the top give an
    /// empty string.
    /// </summary>
    public string WhereIs(Entry e) => string.Join(" / ", Chain(e.ParentId).Select(c => c.Name));

    /// <summary>Entries whose name or place holds every word; folders first, then zips, then songs.</summary>
    public List<Entry> Find(string words, int most = 500)
    {
        // Splits on spaces and drops empty pieces, so "  rock  live " gives rock and live.
        var parts = words.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // No words finds nothing rather than everything.
        if (parts.Length == 0) return [];
        return Entries
            .Where(e =>
            {
                // The folder path is searched too, so a song named Live Set inside Rock matches
                // the words rock live.
                var text = e.Name + " " + WhereIs(e);
                return parts.All(p => text.Contains(p, StringComparison.CurrentCultureIgnoreCase));
            })
            .OrderBy(e => Rank(e.Kind))
            .ThenBy(e => e.Name.Contains(parts[0], StringComparison.CurrentCultureIgnoreCase) ? 0 : 1)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(most)
            .ToList();
    }

    /// <summary>
    /// Any kind other than folder or zip ranks with songs.
    /// </summary>
    private static int Rank(string kind) => kind switch
    {
        "folder" => 0,
        "zip" => 1,
        _ => 2,
    };

    public sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public long Size { get; set; }
        /// <summary>
        /// Defaults to the top id "0", so an entry given no parent sits at the top.
        /// </summary>
        public string ParentId { get; set; } = "0";
    }
}

/// <summary>The list of hour plans and the times each of them runs.</summary>
public sealed class HourPlansForm : SimpleDialog
{
    /// <summary>
    /// Shared settings; the dialog edits their lists in place and saves them after each change.
    /// </summary>
    private readonly Settings _s;
    private readonly ListBox _plans = new() { Width = 600, Height = 140, HorizontalScrollbar = true };
    private readonly ListBox _times = new() { Width = 600, Height = 120, HorizontalScrollbar = true };
    private readonly CheckBox _use = new()
    {
        Text = "&Use hour plans (when no plan covers the hour, automation plays from the automation sources)",
        AutoSize = true,
    };

    public HourPlansForm(Settings s) : base("Hour plans", 680, 600)
    {
        _s = s;
        Add("", _use);
        _use.Checked = s.UseHourPlans;
        // The check box saves as soon as it changes, not when the dialog closes.
        _use.CheckedChanged += (_, _) =>
        {
            s.UseHourPlans = _use.Checked;
            s.Save();
        };

        // Makes a self-sizing button that runs the action when clicked, and adds it to the row.
        void B(FlowLayoutPanel row, string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (_, _) => action();
            row.Controls.Add(button);
        }

        Add("Hour &plans (each plays its steps in order, again and again, plus things at set minutes)", _plans);
        var planButtons = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(640, 0) };
        B(planButtons, "&Add a plan...", AddPlan);
        B(planButtons, "&Change the plan...", ChangePlan);
        B(planButtons, "C&opy the plan", CopyPlan);
        B(planButtons, "&Remove the plan", RemovePlan);
        Body.Controls.Add(planButtons);

        Add("&When the plans run (the first one that covers the hour is used)", _times);
        var timeButtons = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(640, 0) };
        B(timeButtons, "Add a &time...", AddTime);
        B(timeButtons, "Change the t&ime...", ChangeTime);
        B(timeButtons, "Re&move the time", RemoveTime);
        Body.Controls.Add(timeButtons);

        var close = AddButton("Close", DialogResult.OK, null);
        AcceptButton = close;
        // Enter and Escape both close with the same button, since every change has already been
        // saved.
        CancelButton = close;

        // Enter changes the selected plan and Delete removes it, like the buttons.
        _plans.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return) { ChangePlan(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Delete) { RemovePlan(); e.Handled = true; }
        };
        _times.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return) { ChangeTime(); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Delete) { RemoveTime(); e.Handled = true; }
        };

        FillPlans(0);
        FillTimes(0);
        _plans.Focus();
    }

    private void FillPlans(int select)
    {
        _plans.Items.Clear();
        // An empty list shows a hint row instead, so there is always at least one item to select.
        if (_s.HourPlans.Count == 0) _plans.Items.Add("No hour plans yet. Press Alt+A to add one.");
        foreach (var plan in _s.HourPlans) _plans.Items.Add(plan.ToString());
        // Because the list never has zero items, the upper bound is never below 0. A -1 coming
        // from an emptied list therefore becomes the hint row.
        _plans.SelectedIndex = Math.Clamp(select, 0, _plans.Items.Count - 1);
    }

    private void FillTimes(int select)
    {
        _times.Items.Clear();
        if (_s.PlanTimes.Count == 0) _times.Items.Add("No times yet. Add a plan, then press Alt+T to say when it runs.");
        foreach (var time in _s.PlanTimes) _times.Items.Add(time.ToString());
        _times.SelectedIndex = Math.Clamp(select, 0, _times.Items.Count - 1);
    }

    /// <summary>
    /// Null when nothing is selected or the hint row is, because the hint sits at index 0 while
    /// there are no plans.
    /// </summary>
    private HourPlan? SelectedPlan =>
        _plans.SelectedIndex < 0 || _plans.SelectedIndex >= _s.HourPlans.Count ? null : _s.HourPlans[_plans.SelectedIndex];

    private void AddPlan()
    {
        // The default name counts on; for example, with two plans the new one is Plan 3.
        var plan = new HourPlan { Name = $"Plan {_s.HourPlans.Count + 1}" };
        using var form = new PlanForm(plan, _s);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // A cancelled dialog adds nothing to the list.
        _s.HourPlans.Add(plan);
        _s.Save();
        FillPlans(_s.HourPlans.Count - 1);
        _plans.Focus();
        if (MessageBox.Show(this, "Say when " + plan.Name + " runs now?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            AddTime(plan.Name);
    }

    private void ChangePlan()
    {
        var plan = SelectedPlan;
        if (plan == null)
        {
            // With no real plan selected, Enter or the button starts a new plan instead.
            AddPlan();
            return;
        }
        // The name is kept from before the dialog so a rename can be seen afterwards and carried
        // over to the times that use it.
        var oldName = plan.Name;
        using var form = new PlanForm(plan, _s);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        if (oldName != plan.Name)
        {
            foreach (var time in _s.PlanTimes.Where(t => t.Plan == oldName)) time.Plan = plan.Name;
        }
        _s.Save();
        FillPlans(_plans.SelectedIndex);
        FillTimes(_times.SelectedIndex);
        _plans.Focus();
    }

    private void CopyPlan()
    {
        var plan = SelectedPlan;
        if (plan == null) return;
        // A JSON round trip gives a copy that shares no objects with the original, so editing one
        // leaves the other as it was.
        var copy = JsonSerializer.Deserialize<HourPlan>(JsonSerializer.Serialize(plan))!;
        copy.Name = plan.Name + " copy";
        _s.HourPlans.Add(copy);
        _s.Save();
        FillPlans(_s.HourPlans.Count - 1);
        ScreenReader.Speak(this, "Copied as " + copy.Name + ". Press Enter to change it.", false);
        _plans.Focus();
    }

    private void RemovePlan()
    {
        var plan = SelectedPlan;
        if (plan == null) return;
        if (MessageBox.Show(this, "Remove the plan " + plan.Name + " and the times it runs?", Text,
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        var index = _plans.SelectedIndex;
        _s.HourPlans.Remove(plan);
        // Times are linked by name, so every time naming this plan is removed with it.
        _s.PlanTimes.RemoveAll(t => t.Plan == plan.Name);
        _s.Save();
        FillPlans(Math.Min(index, _s.HourPlans.Count - 1));
        FillTimes(0);
        _plans.Focus();
    }

    private void AddTime() => AddTime(SelectedPlan?.Name);

    private void AddTime(string? plan)
    {
        if (_s.HourPlans.Count == 0)
        {
            Error("Add an hour plan first.");
            return;
        }
        // Without a chosen plan, the new time points at the first plan.
        var time = new PlanTime { Plan = plan ?? _s.HourPlans[0].Name };
        using var form = new PlanTimeForm(time, _s);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _s.PlanTimes.Add(time);
        _s.Save();
        FillTimes(_s.PlanTimes.Count - 1);
        _times.Focus();
    }

    private void ChangeTime()
    {
        var index = _times.SelectedIndex;
        if (index < 0 || index >= _s.PlanTimes.Count)
        {
            AddTime();
            return;
        }
        // The form receives the stored time itself, which keeps its place in the list.
        using var form = new PlanTimeForm(_s.PlanTimes[index], _s);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _s.Save();
        FillTimes(index);
        _times.Focus();
    }

    private void RemoveTime()
    {
        var index = _times.SelectedIndex;
        if (index < 0 || index >= _s.PlanTimes.Count) return;
        _s.PlanTimes.RemoveAt(index);
        _s.Save();
        // Keeps the selection on the row that moved up into the removed one's place, or on the
        // last row when the last row was removed.
        FillTimes(Math.Min(index, _s.PlanTimes.Count - 1));
        _times.Focus();
    }
}
