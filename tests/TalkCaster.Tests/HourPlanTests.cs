/*
 * Tests PlanRunner: which hour plan is active at a given time, how Next steps through a plan's
 * items, and when a timed item is due. Each test builds its Settings in memory, and the playback
 * tests write short WAV files into a fresh folder from Dir.
 */
using TalkCaster;
using Xunit;

namespace TalkCaster.Tests;

public class HourPlanTests
{
    static readonly DateTime Monday = new(2026, 12, 14);

    static string Dir()
    {
        // The GUID in the name gives each test its own folder, so files from earlier or parallel
        // runs cannot collide.
        string d = Path.Combine(Path.GetTempPath(), "tc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    static HourPlan Plan(string name, params PlanItem[] items) => new() { Name = name, Items = [.. items] };

    static PlanItem Step(string path) => new() { Kind = PlanItemKind.File, Path = path };

    [Fact]
    public void Active_plan_follows_days_spans_past_midnight_and_the_first_match()
    {
        var s = new Settings
        {
            UseHourPlans = true,
            HourPlans = [Plan("Weekend"), Plan("Night"), Plan("Day")],
            PlanTimes =
            [
                new() { Plan = "Gone" },
                new() { Plan = "Weekend", Days = [DayOfWeek.Saturday, DayOfWeek.Sunday] },
                new() { Plan = "Night", FromHour = 22, ToHour = 2 },
                new() { Plan = "Day", FromHour = 6, ToHour = 22 },
            ],
        };
        // The "Gone" entry has no days or hours, yet it names no plan in HourPlans and never wins
        // here. Weekend is listed before Night, so it beats Night at 23:00 five days on. The
        // 22-to-2 span wraps past midnight: 23:00 and 01:30 the next day match, 02:00 does not.
        string? At(DateTime t) => PlanRunner.Active(s, t)?.Name;
        Assert.Equal("Day", At(Monday.AddHours(10)));
        Assert.Equal("Weekend", At(Monday.AddDays(5).AddHours(10)));
        Assert.Equal("Night", At(Monday.AddHours(23)));
        Assert.Equal("Night", At(Monday.AddDays(1).AddHours(1.5)));
        Assert.Null(At(Monday.AddHours(2)));
        Assert.Equal("Weekend", At(Monday.AddDays(5).AddHours(23)));
        s.UseHourPlans = false;
        Assert.Null(At(Monday.AddHours(10)));
    }

    [Fact]
    public void Next_walks_the_steps_in_order_passing_over_empty_ones_and_wraps()
    {
        string dir = Dir();
        string a = RuleTests.Wav(Path.Combine(dir, "Station - ID.wav"), 0.1);
        string b = RuleTests.Wav(Path.Combine(dir, "Band - Song.wav"), 0.1);
        var songs = new SourceSet { Name = "Songs", Shuffle = false, Sources = [new() { Kind = SourceKind.Song, Path = b }] };
        var s = new Settings
        {
            UseHourPlans = true,
            SavedSets = [songs],
            HourPlans = [Plan("P", Step(a), new() { Kind = PlanItemKind.SavedSet, SetName = "Missing" }, new() { Kind = PlanItemKind.SavedSet, SetName = "Songs" })],
            PlanTimes = [new() { Plan = "P" }],
        };
        var library = new Library();
        var rotation = new Rotation(library);
        var runner = new PlanRunner(rotation, library);
        // Steps are a, a missing saved set and Songs. The picks are a, then b with the missing set
        // passed over, then a again as the plan wraps.
        var picks = Enumerable.Range(0, 3).Select(_ => runner.Next(s, Monday, [])!).ToList();
        Assert.Equal([a, b, a], picks.Select(t => t.Path));
        Assert.All(picks, t => Assert.True(t.FromAutomation));
        // The returned track is not the pool's own entry, and that entry's FromAutomation stays
        // false.
        Assert.DoesNotContain(picks[1], rotation.Pool(songs));
        Assert.False(rotation.Pool(songs)[0].FromAutomation);
    }

    [Fact]
    public void Timed_item_fires_once_an_hour_from_its_minute()
    {
        string id = RuleTests.Wav(Path.Combine(Dir(), "id.wav"), 0.1);
        var plan = Plan("P", Step(id));
        plan.Timed = [new() { Minute = 30, Item = Step(id) }];
        var s = new Settings { UseHourPlans = true, HourPlans = [plan], PlanTimes = [new() { Plan = "P" }] };
        var runner = new PlanRunner(new Rotation(new Library()), new Library());
        // Due only from minute 30: nothing at 10:29, and 0 at 10:31 after firing at 10:30. The
        // later hour at 11:45 is due again. At 12:30 it is not due because a track with the same
        // path is already upcoming.
        int Due(int minutes, params Track[] upcoming) => runner.DueTimed(s, Monday.AddMinutes(minutes), upcoming).Count;
        Assert.Equal(0, Due(10 * 60 + 29));
        Assert.Equal(1, Due(10 * 60 + 30));
        Assert.Equal(0, Due(10 * 60 + 31));
        Assert.Equal(1, Due(11 * 60 + 45));
        Assert.Equal(0, Due(12 * 60 + 30, new Track { Path = id }));
    }
}
