/*
 * Lists every optional feature with a check box started from Features.Chosen, shows the selected
 * one's description, and on OK stores each box's state in the settings by feature id. Item
 * positions match Features.All, since items are added in its order.
 */
namespace TalkCaster;

/// <summary>Turns the optional features on and off: a list of every feature with a check box, and what
/// the selected one does.</summary>
public sealed class FeaturesForm : SimpleDialog
{
    private readonly CheckedListBox _list = new() { Width = 640, Height = 260, CheckOnClick = true, HorizontalScrollbar = true };
    private readonly TextBox _about = new() { Width = 640, Height = 90, Multiline = true, ReadOnly = true, BackColor = SystemColors.Window };

    public FeaturesForm(Settings s) : base("Features", 700, 520)
    {
        Add("&Features (Space turns one on or off; checked ones are on)", _list);
        Add("&What the selected feature does", _about);
        foreach (var f in Features.All)
            _list.Items.Add(f.Name + " (new in " + f.Since + ")", Features.Chosen(s, f.Id));
        _list.SelectedIndexChanged += (_, _) =>
            _about.Text = _list.SelectedIndex is >= 0 and var i && i < Features.All.Length ? Features.All[i].Description : "";
        // Selecting the first item at once fills the description box.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        OkCancel(() =>
        {
            // Every feature gets an explicit entry, so afterwards Chosen no longer falls back to
            // features.txt.
            for (var i = 0; i < Features.All.Length; i++) s.Features[Features.All[i].Id] = _list.GetItemChecked(i);
            return true;
        });
    }
}
