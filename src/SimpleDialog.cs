using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Base for our small dialogs. Everything in them is a label followed by
/// its control, so after Tab the screen reader always announces what the
/// control is for, with built-in navigation where MessageBox was not enough.
/// </summary>
public class SimpleDialog : Form
{
    protected readonly FlowLayoutPanel Body;
    protected readonly FlowLayoutPanel Buttons;

    public SimpleDialog(string title, int width = 560, int height = 480)
    {
        Body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(10),
        };
        Buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(6),
        };
        Text = title;
        Width = width;
        Height = height;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        // Buttons is added after Body, so it is docked first and Body fills only the space left
        // above it. With the order swapped, the fill panel would run under the buttons.
        Controls.Add(Body);
        Controls.Add(Buttons);
    }

    /// <summary>Adds a label and the control it names, in one unit.</summary>
    internal protected T Add<T>(string label, T control) where T : Control
    {
        // An empty label adds no Label and sets no accessible name, for controls that speak for
        // themselves.
        if (label.Length > 0)
            Body.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Margin = new Padding(3, 8, 3, 0),
            });
        // An accessible name set by the caller is kept. The & mnemonic marker is stripped so the
        // screen reader doesn't read it.
        if (label.Length > 0 && control.AccessibleName == null)
            control.AccessibleName = label.Replace("&", "");
        Body.Controls.Add(control);
        return control;
    }

    /// <summary>Adds controls that name themselves, in order.</summary>
    internal protected void Add(params Control[] controls) => Body.Controls.AddRange(controls);

    /// <summary>A row of buttons above OK and Cancel.</summary>
    internal protected FlowLayoutPanel Row(int left, int top)
    {
        var row = new FlowLayoutPanel { Left = left, Top = top, AutoSize = true };
        Buttons.Controls.Add(row);
        return row;
    }

    internal protected Button AddButton(string text, DialogResult result = DialogResult.None, Action? click = null)
    {
        var b = new Button { Text = text, AutoSize = true, DialogResult = result };
        if (click != null)
            b.Click += (_, _) => click();
        Buttons.Controls.Add(b);
        return b;
    }

    /// <summary>OK and Cancel the standard way; OK runs the check first.</summary>
    protected void OkCancel(Func<bool>? validate = null)
    {
        // OK has no DialogResult of its own, so clicking it can't close the dialog before the
        // check has passed.
        var ok = AddButton("OK", DialogResult.None);
        var cancel = AddButton("Cancel", DialogResult.Cancel);
        ok.Click += (_, _) =>
        {
            if (validate == null || validate())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        // Enter triggers OK through AcceptButton, so it runs the same check.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    protected void Error(string text) =>
        MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
