/*
 * Lists the events in Settings.Schedule and lets the user add, change, remove or run one. The list
 * is rebuilt from Sorted(), which orders events by time and then name. A row is turned back into
 * an event by indexing a fresh Sorted() result, so rows and events line up only because both come
 * from that ordering. Every add, change or removal saves the settings and refills the list.
 */
using System.Linq;

namespace TalkCaster;

public sealed class ScheduleForm : SimpleDialog
{
    private readonly Settings _settings;
    private readonly MainForm _main;
    private readonly ListBox _list = new() { Width = 700, Height = 300, HorizontalScrollbar = true };

    public ScheduleForm(Settings settings, MainForm main)
        : base("Schedule", 780, 500)
    {
        _settings = settings;
        _main = main;

        Add("&Scheduled events", _list);

        var row = new FlowLayoutPanel { AutoSize = true };
        Button RowButton(string text, Action a)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += delegate { a(); };
            row.Controls.Add(b);
            return b;
        }
        RowButton("&Add...", AddEvent);
        RowButton("&Change...", ChangeEvent);
        RowButton("&Remove", RemoveEvent);
        RowButton("Run it &now", RunNow);
        Body.Controls.Add(row);

        // Set as CancelButton so that Escape closes the dialog.
        var close = AddButton("Close", DialogResult.Cancel);
        CancelButton = close;

        // Delete and Enter act on the selected row; for Enter the key press is also suppressed so
        // the key goes no further.
        _list.KeyDown += delegate (object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                RemoveEvent();
                e.Handled = true;
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                ChangeEvent();
                e.Handled = e.SuppressKeyPress = true;
            }
        };

        Fill();
    }

    /// <summary>
    /// OrderBy and ThenBy are stable, so events with the same time and name keep their Schedule
    /// order and repeated calls give the same sequence.
    /// </summary>
    private List<ScheduledEvent> Sorted() =>
        _settings.Schedule.OrderBy(e => e.Time).ThenBy(e => e.Name).ToList();

    private void Fill(ScheduledEvent? select = null)
    {
        var events = Sorted();
        _list.Items.Clear();
        // The hint row has no event behind it; Selected returns null for it because its index is
        // past the end of the empty list.
        if (events.Count == 0)
            _list.Items.Add("Nothing is scheduled. Press Alt+A to add an event.");
        foreach (var e in events) _list.Items.Add(e.ToString());

        // IndexOf gives -1 when there is no match, and Math.Max turns that into row 0.
        var i = select == null ? 0 : events.IndexOf(select);
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Max(0, i);
    }

    private ScheduledEvent? Selected()
    {
        var events = Sorted();
        var i = _list.SelectedIndex;
        return i < 0 || i >= events.Count ? null : events[i];
    }

    private void AddEvent()
    {
        // The new event joins the schedule only when the dialog ends with OK; EventForm writes
        // into it only after its checks pass.
        var e = new ScheduledEvent();
        using var dialog = new EventForm(e);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        _settings.Schedule.Add(e);
        _settings.Save();
        Fill(e);
        _list.Focus();
    }

    private void ChangeEvent()
    {
        var e = Selected();
        if (e == null) return;

        using var dialog = new EventForm(e);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        e.LastRun = null;
        _settings.Save();
        Fill(e);
        _list.Focus();
    }

    private void RemoveEvent()
    {
        var e = Selected();
        if (e == null) return;
        // Asks for confirmation, showing the event's own text, before removing it.
        if (MessageBox.Show(this, $"Remove this event?\n{e}", "Remove",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;

        _settings.Schedule.Remove(e);
        _settings.Save();
        Fill();
        _list.Focus();
    }

    private void RunNow()
    {
        var e = Selected();
        // Running is handed to MainForm.RunEvent; nothing here changes or saves the event.
        if (e != null) _main.RunEvent(e);
    }
}
