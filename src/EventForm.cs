/*
 * Edits one ScheduledEvent through a dialog of labelled controls filled from the event's current
 * values. UpdateEnabled greys out the controls that the chosen action and repeat mode make
 * irrelevant, and it runs again whenever the action, repeat mode or path changes. The OK callback
 * checks the inputs in order and stops at the first problem. It writes to the event only after
 * every check passes, so a cancelled or rejected edit leaves the object untouched. The first
 * choice covers both single files and playlists, and the action that gets saved is picked from the
 * path's extension.
 */
namespace TalkCaster;

/// <summary>
/// One scheduled event: what happens, when, how often, and whether it is
/// switched on.
/// </summary>
public sealed class EventForm : SimpleDialog
{
    /// <summary>
    /// The week starts on Monday, and _days is built in this order, so _days[i] stands for Week[i];
    /// the OK callback relies on this when it collects the checked days.
    /// </summary>
    private static readonly DayOfWeek[] Week =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    private readonly ComboBox _what;
    private readonly TextBox _path;
    private readonly Button _browse;
    private readonly CheckBox _shuffle;
    private readonly ComboBox _when;
    private readonly CheckBox _replace;
    private readonly TextBox _time;
    private readonly ComboBox _ampm;
    private readonly ComboBox _repeat;
    /// <summary>
    /// One check box per entry of Week, in the same order.
    /// </summary>
    private readonly List<CheckBox> _days;
    private readonly TextBox _date;
    private readonly TextBox _name;
    private readonly CheckBox _enabled;

    private void UpdateEnabled()
    {
        // SelectedIndex is -1 while nothing is chosen; Math.Max folds that into enum value 0
        // instead of casting -1.
        var act = (ScheduleAction)Math.Max(0, _what.SelectedIndex);
        var played = act != ScheduleAction.StopPlaying;
        _path.Enabled = _browse.Enabled = _when.Enabled = _replace.Enabled = played;
        // && binds tighter than ||, so the path is checked for a playlist extension only when the
        // action is PlayFile: a single song can't be shuffled, but a file such as show.m3u can.
        _shuffle.Enabled = act == ScheduleAction.PlayFolder ||
            act == ScheduleAction.PlayCurrentFolder || act == ScheduleAction.PlayFile && IsPlaylist(_path.Text);

        var repeat = (ScheduleRepeat)Math.Max(0, _repeat.SelectedIndex);
        // The day boxes are live only for ChosenDays and the date box only for Once; their
        // contents are kept even while greyed out.
        foreach (var d in _days) d.Enabled = repeat == ScheduleRepeat.ChosenDays;
        _date.Enabled = repeat == ScheduleRepeat.Once;
    }

    private void Browse()
    {
        // Only PlayFolder picks a folder. The first row offers songs and .m3u or .m3u8 playlists,
        // and any other action is limited to Track.Extensions.
        var act = (ScheduleAction)_what.SelectedIndex;
        if (act == ScheduleAction.PlayFolder)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder to play",
                UseDescriptionForTitle = true,
            };
            // The dialog opens at the current path only when that path names an existing folder;
            // cancelling leaves the text as it was.
            if (Directory.Exists(_path.Text)) dialog.InitialDirectory = _path.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) _path.Text = dialog.SelectedPath;
        }
        else
        {
            using var dialog = new OpenFileDialog
            {
                Title = act == ScheduleAction.PlayPlaylist
                    ? "Choose the playlist" : "Choose the song or jingle",
                Filter = act == ScheduleAction.PlayPlaylist
                    ? "Playlists|*.m3u;*.m3u8"
                    : "Songs|" + string.Join(";", Track.Extensions.Select(e => "*" + e)) + (act == ScheduleAction.PlayFile ? ";*.m3u;*.m3u8" : ""),
            };
            if (dialog.ShowDialog(this) == DialogResult.OK) _path.Text = dialog.FileName;
        }
        // Focus returns to the path box whether or not something was chosen.
        _path.Focus();
    }

    /// <summary>
    /// Each Add call places a labelled control and returns it, so every field can be stored as it
    /// is built.
    /// </summary>
    public EventForm(ScheduledEvent ev)
        : base("Scheduled event", 560, 600)
    {
        _what = Add("&What happens",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 });
        _what.Items.AddRange(new object[]
        {
            "Play the playlist or file below",
            "Play the folder below",
            "Play the current folder again",
            "Stop playing",
        });
        // Item order must match ScheduleAction; PlayPlaylist shares the first row with PlayFile.
        _what.SelectedIndex = ev.Action == ScheduleAction.PlayPlaylist ? 0 : (int)ev.Action;
        // The handler is attached after the index is set, so it doesn't fire here. UpdateEnabled
        // reads _path, _repeat and other controls that don't exist yet, so the call at the end of
        // the constructor sets the first state instead.
        _what.SelectedIndexChanged += delegate { UpdateEnabled(); };

        _path = Add("&File or folder to play", new TextBox { Width = 470, Text = ev.Path });
        _browse = new Button { Text = "B&rowse...", AutoSize = true };
        _browse.Click += delegate { Browse(); };
        Body.Controls.Add(_browse);

        _shuffle = Add("", new CheckBox
        {
            Text = "&Shuffle it first",
            Checked = ev.Shuffle,
            AutoSize = true,
        });

        _when = Add("&Start",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 });
        _when.Items.AddRange(new object[]
        {
            "When the scheduled time comes",
            "Right away, then at the scheduled time each time",
        });
        // Row 1 stands for RightAway; the OK callback maps it back the same way.
        _when.SelectedIndex = ev.RightAway ? 1 : 0;

        _replace = Add("", new CheckBox
        {
            Text = "&Replace the current playlist with it",
            Checked = ev.ReplaceList,
            AutoSize = true,
        });

        _time = Add("&Time (like 8, 8:30 or 20:30)",
            new TextBox { Width = 80, Text = ev.Time.ToString(@"h\:mm") });
        _ampm = Add("&AM or PM",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 });
        _ampm.Items.AddRange(new object[] { "AM", "PM" });
        // PM is preselected from 12:00 on, so a stored 20:30 shows as "20:30" with PM.
        _ampm.SelectedIndex = ev.Time.Hours >= 12 ? 1 : 0;

        _repeat = Add("&How often",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 });
        _repeat.Items.AddRange(new object[]
        {
            "Every day",
            "On the days I choose",
            "Once",
        });
        // The three rows must stay in ScheduleRepeat order, since the index is cast to and from
        // that enum.
        _repeat.SelectedIndex = (int)ev.Repeat;
        _repeat.SelectedIndexChanged += delegate { UpdateEnabled(); };

        _days = new List<CheckBox>();
        // Each box is labelled with the enum name, such as Monday, and starts checked when the
        // event already lists that day.
        foreach (var d in Week)
            _days.Add(Add("", new CheckBox
            {
                Text = d.ToString(),
                Checked = ev.Days.Contains(d),
                AutoSize = true,
            }));

        _date = Add("&Date (like 11/20/2026, 11/20, today or tomorrow)",
            new TextBox
            {
                Width = 160,
                Text = ev.Date == null ? "" : $"{ev.Date.Value.Month}/{ev.Date.Value.Day}/{ev.Date.Value.Year}",
            });

        _name = Add("&Name (optional, for your own notes)", new TextBox { Width = 400, Text = ev.Name });
        _enabled = Add("", new CheckBox { Text = "S&witched on", Checked = ev.Enabled, AutoSize = true });

        // Each check shows an error, puts focus on the field to fix and returns false. Nothing is
        // written to ev until every check has passed, which matters because ScheduleForm hands
        // this dialog the live event when changing one.
        OkCancel(() =>
        {
            var act = (ScheduleAction)_what.SelectedIndex;
            if (act != ScheduleAction.StopPlaying && _path.Text.Trim().Length == 0)
            {
                Error("Choose a file or folder.");
                _path.Focus();
                return false;
            }

            // The AM/PM choice goes to TryParseTime as a flag, and the second row means PM.
            if (!ScheduledEvent.TryParseTime(_time.Text, _ampm.SelectedIndex == 1, out var time))
            {
                Error("Type a time like 8, 8:30 or 20:30.");
                _time.Focus();
                return false;
            }

            var repeat = (ScheduleRepeat)_repeat.SelectedIndex;
            // The checked days are collected in Week order even when the repeat mode ignores them,
            // and they are stored as they are.
            var days = Week.Where((d, i) => _days[i].Checked).ToList();
            if (repeat == ScheduleRepeat.ChosenDays && days.Count == 0)
            {
                Error("Check at least one day.");
                _days[0].Focus();
                return false;
            }

            // date keeps its default unless the mode is Once, where it must parse.
            DateTime date = default;
            if (repeat == ScheduleRepeat.Once &&
                !ScheduledEvent.TryParseDate(_date.Text, out date))
            {
                Error("Type a date like 11/20/2026, 11/20, today or tomorrow.");
                _date.Focus();
                return false;
            }

            // Surrounding quotes are stripped, so a path pasted inside quotes still resolves.
            var path = _path.Text.Trim().Trim('"');
            // A missing path is not an error: answering Yes keeps it, and any other answer returns
            // false like the checks above.
            if (act != ScheduleAction.StopPlaying && !File.Exists(path) && !Directory.Exists(path))
            {
                if (MessageBox.Show(this,
                    path + " can't be found right now. If it's on an external drive that isn't plugged in, that's fine. Keep it?",
                    Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return false;
            }

            // This reverses the mapping in the constructor: a PlayFile pointing at .m3u or .m3u8
            // is saved as PlayPlaylist, so reopening it lands on the first row again.
            ev.Action = act == ScheduleAction.PlayFile && IsPlaylist(path) ? ScheduleAction.PlayPlaylist : act;
            // Stop events keep no path.
            ev.Path = act == ScheduleAction.StopPlaying ? "" : path;
            ev.Shuffle = _shuffle.Checked;
            ev.RightAway = _when.SelectedIndex == 1;
            ev.ReplaceList = _replace.Checked;
            ev.Time = time;
            ev.Repeat = repeat;
            ev.Days = days;
            // Date is null for every mode except Once.
            ev.Date = repeat == ScheduleRepeat.Once ? date : null;
            ev.Name = _name.Text.Trim();
            ev.Enabled = _enabled.Checked;
            return true;
        });
        // Typing or browsing to a playlist turns the shuffle box on and off as the extension
        // changes.
        _path.TextChanged += delegate { UpdateEnabled(); };
        // Sets the starting enabled state now that all controls exist.
        UpdateEnabled();
    }

    /// <summary>
    /// Spaces and then quotes are trimmed, and the extension is compared in lower case, so a quoted
    /// "Show.M3U8" counts as a playlist while show.mp3 does not.
    /// </summary>
    private static bool IsPlaylist(string path) => Path.GetExtension(path.Trim().Trim('"')).ToLowerInvariant() is ".m3u" or ".m3u8";
}
