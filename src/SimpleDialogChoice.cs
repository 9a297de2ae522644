namespace TalkCaster;

/// <summary>A list to choose one thing from, with an OK and a Cancel. Read
/// <see cref="Choice"/> when it comes back OK.</summary>
public class SimpleDialogChoice : SimpleDialog
{
    readonly ListBox _list = new() { Width = 520, Height = 120 };
    public int Choice => _list.SelectedIndex;
    public SimpleDialogChoice(string title, string label, string[] choices) : base(title, 600, 280)
    {
        Add(label, _list);
        _list.Items.AddRange(choices);
        // The first choice starts selected. An empty choices array would make this line throw.
        _list.SelectedIndex = 0;
        _list.DoubleClick += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        OkCancel();
    }
}

/// <summary>A choice from a list under the dialog's own title; Index is -1 when nothing is chosen.</summary>
public sealed class PickForm(string title, IEnumerable<string> items)
    : SimpleDialogChoice(title, "&" + title, items.ToArray())
{
    public int Index => Choice;
}
