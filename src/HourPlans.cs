namespace TalkCaster;

/// <summary>A named hour plan: steps automation plays in order, again and again, and items at set minutes.</summary>
public class HourPlan
{
    public string Name { get; set; } = "";
    public List<PlanItem> Items { get; set; } = new();
    public List<TimedItem> Timed { get; set; } = new();

    public override string ToString() =>
        $"{Name}: {Items.Count} {(Items.Count == 1 ? "step" : "steps")}, {Timed.Count} at set minutes";
}

/// <summary>What one step of a plan plays.</summary>
public enum PlanItemKind { SavedSet, AutomationSources, File, OneFromFolder }

/// <summary>One step of a plan: a song from a saved set or the automation sources, a file, or one file from a folder.</summary>
public class PlanItem
{
    public PlanItemKind Kind { get; set; }
    public string SetName { get; set; } = "";
    public string Path { get; set; } = "";

    public override string ToString() => Kind switch
    {
        PlanItemKind.SavedSet => "A song from the saved set " + SetName,
        PlanItemKind.AutomationSources => "A song from the automation sources",
        PlanItemKind.File => "The file " + Path,
        _ => "One file from the folder " + Path,
    };
}

/// <summary>An item that plays at a set minute past the hour.</summary>
public class TimedItem
{
    public int Minute { get; set; }
    public PlanItem Item { get; set; } = new();

    public override string ToString() => $"At minute {Minute}: {Item}";
}

/// <summary>When a plan runs: on which days (none: every day), from one hour until another.</summary>
public class PlanTime
{
    public string Plan { get; set; } = "";
    public List<DayOfWeek> Days { get; set; } = new();
    public int FromHour { get; set; }
    /// <summary>The hour the plan stops, 1 to 24; below FromHour the span runs past midnight.</summary>
    public int ToHour { get; set; } = 24;

    /// <summary>"midnight", "1 AM" ... "noon" ... "11 PM"; 24, the end of the day, is midnight too.</summary>
    public static string HourText(int h) =>
        h % 12 == 0 ? (h == 12 ? "noon" : "midnight") : $"{h % 12} {(h < 12 ? "AM" : "PM")}";

    public override string ToString() =>
        $"{Plan}: {(Days.Count == 0 ? "every day" : string.Join(", ", Days))}, {HourText(FromHour)} to {HourText(ToHour)}";
}

/// <summary>
/// Plays the hour plan that covers the time: its steps in turn for automation, and its timed
/// items once each hour.
/// </summary>
public sealed class PlanRunner
{
    private readonly Rotation _rotation;
    private readonly Library _library;
    /// <summary>The next step of each plan, by name, and the next file of each folder.</summary>
    private readonly Dictionary<string, int> _steps = new();
    private readonly Dictionary<string, int> _folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The timed items handed out in the hour that starts at _hour.</summary>
    private readonly HashSet<TimedItem> _fired = new();
    private DateTime _hour;

    public PlanRunner(Rotation rotation, Library library)
    {
        _rotation = rotation;
        _library = library;
    }

    /// <summary>The plan of the first PlanTime that covers the time and whose plan still exists; null when hour plans are off.</summary>
    public static HourPlan? Active(Settings s, DateTime now)
    {
        if (!s.UseHourPlans) return null;
        foreach (var t in s.PlanTimes)
        {
            // From above To is a span past midnight, such as 10 PM to 2 AM.
            var hours = t.FromHour < t.ToHour
                ? now.Hour >= t.FromHour && now.Hour < t.ToHour
                : now.Hour >= t.FromHour || now.Hour < t.ToHour;
            if ((t.Days.Count == 0 || t.Days.Contains(now.DayOfWeek)) && hours &&
                s.HourPlans.FirstOrDefault(p => p.Name == t.Plan) is { } plan)
                return plan;
        }
        return null;
    }

    /// <summary>The active plan's next step that gives a song, trying each step at most once; null when no plan is active.</summary>
    public Track? Next(Settings s, DateTime now, IEnumerable<Track> upcoming)
    {
        var plan = Active(s, now);
        if (plan == null) return null;
        var start = _steps.GetValueOrDefault(plan.Name);
        for (var n = 0; n < plan.Items.Count; n++)
        {
            var i = (start + n) % plan.Items.Count;
            var track = Resolve(plan.Items[i], s, upcoming);
            if (track == null) continue;
            _steps[plan.Name] = i + 1;
            return track;
        }
        return null;
    }

    /// <summary>The active plan's timed items whose minute has come this hour and that were not handed out yet.</summary>
    public List<Track> DueTimed(Settings s, DateTime now, IEnumerable<Track> upcoming)
    {
        var hour = now.Date.AddHours(now.Hour);
        if (hour != _hour) { _hour = hour; _fired.Clear(); }
        var due = new List<Track>();
        var plan = Active(s, now);
        if (plan == null) return due;
        var queued = new HashSet<string>(upcoming.Select(t => t.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var t in plan.Timed)
        {
            if (t.Minute > now.Minute || !_fired.Add(t)) continue;
            // A song already lined up, or already due, is not queued twice.
            if (Resolve(t.Item, s, upcoming) is { } track && queued.Add(track.Path)) due.Add(track);
        }
        return due;
    }

    /// <summary>A copy marked FromAutomation of what the item plays now, or null when it gives nothing.</summary>
    private Track? Resolve(PlanItem item, Settings s, IEnumerable<Track> upcoming)
    {
        var path = item.Path;
        switch (item.Kind)
        {
            case PlanItemKind.SavedSet:
            case PlanItemKind.AutomationSources:
                var set = item.Kind == PlanItemKind.SavedSet ? s.SavedSets.FirstOrDefault(x => x.Name == item.SetName) : s.AutomationSources;
                return set == null ? null : _rotation.Next(set, upcoming);
            case PlanItemKind.OneFromFolder:
                // The folder's sound files in turn, so each time is a different one.
                var files = Directory.Exists(item.Path)
                    ? Directory.EnumerateFiles(item.Path).Where(Track.IsAudio).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<string>();
                if (files.Count == 0) return null;
                var i = _folders.GetValueOrDefault(item.Path) % files.Count;
                _folders[item.Path] = i + 1;
                path = files[i];
                break;
        }
        if (!File.Exists(path)) return null;
        var copy = (_library.Find(path) ?? Track.Read(path)).Copy();
        copy.FromAutomation = true;
        return copy;
    }
}
