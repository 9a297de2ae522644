/*
 * Edits one HourPlan: its name, its ordered steps and the items tied to a minute past the hour.
 * Both lists are copied at the start, and every add, remove and move works on the copies. The plan
 * is written only when the OK validator passes, so Cancel leaves it unchanged. The public static
 * AskItem is shared by both add buttons; it asks what one item plays and returns null whenever the
 * user backs out. Each change rebuilds the affected list box and selects a row again.
 */
using System.Linq;

namespace TalkCaster;

/// <summary>A named hour plan: steps to work through, in order, and what to play on set minutes.</summary>
public sealed class PlanForm : SimpleDialog
{
    private readonly Settings _s;
    private readonly List<PlanItem> _items;
    private readonly List<TimedItem> _timedItems;
    private readonly TextBox _name = new() { Width = 300 };
    private readonly ListBox _steps = new() { Width = 600, Height = 150, HorizontalScrollbar = true };
    private readonly ListBox _timed = new() { Width = 600, Height = 100, HorizontalScrollbar = true };

    public PlanForm(HourPlan plan, Settings s) : base("Hour plan " + plan.Name, 680, 600)
    {
        _s = s;
        _items = plan.Items.ToList();
        _timedItems = plan.Timed.ToList();
        Add("Plan &name", _name);
        _name.Text = plan.Name;

        Add("&Steps, in order (automation goes through them, then starts again at the top)", _steps);
        var row = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(640, 0) };
        void B(FlowLayoutPanel panel, string text, Action a) { var x = new Button { Text = text, AutoSize = true }; x.Click += (_, _) => a(); panel.Controls.Add(x); }
        B(row, "&Add a step...", () =>
        {
            var item = AskItem(this, _s);
            if (item != null) { _items.Add(item); FillSteps(_items.Count - 1); }
        });
        B(row, "&Remove the step", () =>
        {
            var i = _steps.SelectedIndex;
            // Removing the last of three steps, at index 2, selects Math.Min(2, 1) = 1; removing
            // the only step passes -1, which FillSteps clamps to 0, the hint row.
            if (i >= 0 && i < _items.Count) { _items.RemoveAt(i); FillSteps(Math.Min(i, _items.Count - 1)); }
        });
        B(row, "Move &up", () => MoveStep(-1));
        B(row, "Move &down", () => MoveStep(1));
        Body.Controls.Add(row);

        Add("At set &minutes past the hour (each plays after the song playing then)", _timed);
        var row2 = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(640, 0) };
        B(row2, "Add at a set m&inute...", AddTimed);
        B(row2, "Remo&ve it", () =>
        {
            var i = _timed.SelectedIndex;
            if (i >= 0 && i < _timedItems.Count) { _timedItems.RemoveAt(i); FillTimed(Math.Min(i, _timedItems.Count - 1)); }
        });
        Body.Controls.Add(row2);

        OkCancel(() =>
        {
            var name = _name.Text.Trim();
            if (name.Length == 0) { Error("Type a name for the plan."); _name.Focus(); return false; }
            // The name must differ, ignoring case, from every other plan's name; the plan being
            // edited is skipped, so keeping its own name passes.
            if (s.HourPlans.Any(p => p != plan && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            { Error("Another plan has that name."); _name.Focus(); return false; }
            if (_items.Count == 0) { Error("Add at least one step."); return false; }
            plan.Name = name;
            plan.Items = _items;
            plan.Timed = _timedItems.OrderBy(t => t.Minute).ToList();
            return true;
        });
        FillSteps(0);
        FillTimed(0);
    }

    private void FillSteps(int select)
    {
        _steps.Items.Clear();
        // With no steps a hint row is shown, so row 0 can always be selected. The remove and move
        // handlers check indexes against the item count, so the hint row is never taken for a
        // step.
        if (_items.Count == 0)
            _steps.Items.Add("No steps yet. Press Alt+A to add one, for example a song from a saved set.");
        for (var i = 0; i < _items.Count; i++)
            _steps.Items.Add($"{i + 1}. {_items[i]}");
        _steps.SelectedIndex = Math.Clamp(select, 0, _steps.Items.Count - 1);
        _steps.Focus();
    }

    private void FillTimed(int select)
    {
        _timed.Items.Clear();
        if (_timedItems.Count == 0) _timed.Items.Add("Nothing at set minutes.");
        foreach (var t in _timedItems.OrderBy(t => t.Minute))
            _timed.Items.Add(t.ToString());
        _timed.SelectedIndex = Math.Clamp(select, 0, _timed.Items.Count - 1);
    }

    private void MoveStep(int by)
    {
        var i = _steps.SelectedIndex;
        var j = i + by;
        // Moving up at the first step or down at the last puts j out of range, and nothing moves;
        // otherwise the two steps swap and the selection follows the moved step.
        if (i < 0 || j < 0 || i >= _items.Count || j >= _items.Count) return;
        (_items[i], _items[j]) = (_items[j], _items[i]);
        FillSteps(j);
    }

    private void AddTimed()
    {
        using var q = new InputForm("At a set minute", "&Minutes past the hour (0 to 59, for example 0 for the top of the hour, 30 for the half hour)", "0");
        if (q.ShowDialog(this) != DialogResult.OK) return;
        // A leading colon is dropped, so ":30" reads as 30. Anything that is not a whole number
        // from 0 to 59 is refused before the item is asked for.
        if (!int.TryParse(q.Value.Trim().TrimStart(':'), out var minute) || minute is < 0 or > 59)
        { Error("Type a number from 0 to 59."); return; }
        var item = AskItem(this, _s);
        if (item == null) return;
        _timedItems.Add(new TimedItem { Minute = minute, Item = item });
        // Several items may share a minute; after sorting, the first item at that minute is
        // selected, which need not be the one just added.
        _timedItems.Sort((a, b) => a.Minute.CompareTo(b.Minute));
        FillTimed(_timedItems.FindIndex(t => t.Minute == minute));
        _timed.Focus();
    }

    /// <summary>Asks what one step plays: a song from a saved set or the automation sources, a file, or one file from a folder.</summary>
    public static PlanItem? AskItem(IWin32Window owner, Settings s)
    {
        using var q = new PickForm("What this step plays", [
            "A song from a saved set (for example Rock or Oldies)",
            "A song from the automation sources",
            "A file (for example a station ID)",
            "One file from a folder (a different one each time, for example promos)",
        ]);
        if (q.ShowDialog(owner) != DialogResult.OK) return null;
        // The case numbers follow the order of the four choices listed above, so the two must
        // change together.
        switch (q.Index)
        {
            case 0:
                // A saved-set step needs a set to pick from; with none, the user is told how to
                // make one and nothing is added.
                if (s.SavedSets.Count == 0)
                {
                    MessageBox.Show(owner, "There are no saved sets yet. In Automation sources, add sources and use Save as a set (for example Rock), then come back.", "Hour plan");
                    return null;
                }
                using (var q2 = new PickForm("Which saved set", s.SavedSets.Select(x => x.Name)))
                    return q2.ShowDialog(owner) != DialogResult.OK ? null : new PlanItem { Kind = PlanItemKind.SavedSet, SetName = s.SavedSets[q2.Index].Name };
            case 1:
                return new PlanItem { Kind = PlanItemKind.AutomationSources };
            case 2:
                using (var f = new OpenFileDialog { Title = "Choose the file", Filter = "Sound files|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.wma;*.ogg|All files|*.*" })
                    return f.ShowDialog(owner) != DialogResult.OK ? null : new PlanItem { Kind = PlanItemKind.File, Path = f.FileName };
            case 3:
                using (var f = new FolderBrowserDialog { Description = "Choose the folder", UseDescriptionForTitle = true })
                    return f.ShowDialog(owner) != DialogResult.OK ? null : new PlanItem { Kind = PlanItemKind.OneFromFolder, Path = f.SelectedPath };
        }
        // Any other index adds nothing.
        return null;
    }
}
