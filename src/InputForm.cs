namespace TalkCaster;

/// <summary>A small dialog whose only job is to ask for one piece of text.</summary>
public sealed class InputForm : SimpleDialog
{
    private readonly TextBox _box = new() { Width = 420 };

    public InputForm(string title, string label, string value)
        : base(title, 500, 200)
    {
        Add(label, _box);
        _box.Text = value;
        OkCancel();

        // Focus is set once the form is shown. The preset text is selected so typing replaces it.
        Shown += delegate
        {
            _box.Focus();
            _box.SelectAll();
        };
    }

    public string Value => _box.Text;
}
