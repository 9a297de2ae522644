/*
 * Edits one PlanTime in place when OK passes. The plan is kept by its name, the days as the
 * checked weekdays in Monday-to-Sunday order, and the hours as a start and an end.
 */
using System.Linq;

namespace TalkCaster;

/// <summary>When one hour plan runs: which plan, on which days, and from what hour to what hour.</summary>
public sealed class PlanTimeForm : SimpleDialog
{
    private static readonly DayOfWeek[] Week =
        { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };

    public PlanTimeForm(PlanTime t, Settings s) : base("When the plan runs", 520, 560)
    {
        var plan = Add("&Plan", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 });
        foreach (var p in s.HourPlans) plan.Items.Add(p.Name);
        // A plan name that is no longer found selects the first plan; with no plans, none is selected.
        plan.SelectedIndex = Math.Min(plan.Items.Count - 1, Math.Max(0, s.HourPlans.FindIndex(p => p.Name == t.Plan)));
        Body.Controls.Add(new Label { Text = "Days (none checked: every day)", AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
        // The check boxes are made in Week order, so boxes[i] belongs to Week[i] when the days are
        // read back.
        var boxes = Week.Select(d => Add("", new CheckBox { Text = d.ToString(), AutoSize = true, Checked = t.Days.Contains(d) })).ToList();
        var from = Add("&From", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 });
        var to = Add("&Until", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 });
        for (var h = 0; h < 24; h++) from.Items.Add(PlanTime.HourText(h));
        for (var h = 1; h <= 24; h++) to.Items.Add(PlanTime.HourText(h));
        from.SelectedIndex = Math.Clamp(t.FromHour, 0, 23);
        // The Until list runs from hour 1 to 24, so its index is ToHour minus 1; a ToHour of 24
        // selects index 23.
        to.SelectedIndex = Math.Clamp(t.ToHour - 1, 0, 23);
        OkCancel(() =>
        {
            if (plan.SelectedIndex < 0) { Error("Choose a plan."); return false; }
            // A From index equal to the Until index plus one means the same hour in both, for
            // example From 5 with Until index 4, which is ToHour 5.
            if (from.SelectedIndex == to.SelectedIndex + 1 && (from.SelectedIndex != 0 || to.SelectedIndex != 23))
            { Error("From and Until are the same hour. Choose a different Until."); return false; }
            t.Plan = s.HourPlans[plan.SelectedIndex].Name;
            t.Days = Week.Where((_, i) => boxes[i].Checked).ToList();
            t.FromHour = from.SelectedIndex;
            t.ToHour = to.SelectedIndex + 1;
            return true;
        });
    }
}
