using System.Drawing;
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Viewing text goes in a normal text box, which any
/// screen reader handles the way everyone expects.
/// </summary>
public sealed class TextViewForm : SimpleDialog
{
    public TextViewForm(string title, string text) : base(title, 640, 560)
    {
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = text.Replace("\n", "\r\n").Replace("\r\r", "\r"),
            BackColor = SystemColors.Window,
        };
        box.AccessibleName = title;
        Body.Controls.Add(box);
        box.Width = 600;
        box.Height = 440;
        var close = AddButton("Close", DialogResult.Cancel);
        CancelButton = close;
        Shown += (_, _) =>
        {
            box.Focus();
            // Puts the caret at the start with nothing selected, so reading begins at the top.
            box.Select(0, 0);
        };
    }
}
