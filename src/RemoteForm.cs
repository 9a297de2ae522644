/*
 * Builds a dialog for the remote control page and listener requests, and a second dialog that
 * answers waiting requests. RemoteForm fills its controls from Settings, clamping stored numbers
 * to each control's range, and the OK callback writes them back. The Copy buttons and the unblock
 * button change and save the settings at once, before OK. RequestsForm polls a supplied list
 * function every two seconds. It passes the chosen request's id and an action word to a supplied
 * answer function, then speaks whatever text that function returns.
 */
using System;
using System.Windows.Forms;

namespace TalkCaster;

/// <summary> Remote control page and requests, in one place. </summary>
public sealed class RemoteForm : SimpleDialog
{
    public RemoteForm(Settings s, string status) : base("Remote control and requests", 660, 640)
    {
        var on = Add<CheckBox>("", new CheckBox
        {
            Text = "Turn on &remote control (a web page to control TalkCaster from a phone or another computer)",
            Checked = s.RemoteEnabled, AutoSize = true
        });
        // The stored value is clamped because NumericUpDown throws when Value lies outside
        // Minimum..Maximum; a stored port of 80, for example, shows as 1024.
        var port = Add<NumericUpDown>("Remote control port num&ber", new NumericUpDown
            { Minimum = 1024, Maximum = 65535, Value = Math.Clamp(s.RemotePort, 1024, 65535), Width = 100 });
        var pw = Add<TextBox>("Remote control pass&word (needed to use the control page)",
            new TextBox { Width = 300, UseSystemPasswordChar = true, Text = s.RemotePassword });
        var show = Add<CheckBox>("", new CheckBox { Text = "&View the password as I type", AutoSize = true });
        show.CheckedChanged += (_, _) => pw.UseSystemPasswordChar = !show.Checked;

        var req = Add<CheckBox>("", new CheckBox
        {
            Text = "Let listeners re&quest songs on my own network (the page ending in /request; no password)",
            Checked = s.RequestsEnabled, AutoSize = true
        });
        var auto = Add<CheckBox>("", new CheckBox
        {
            Text = "Put requests straight into the &playlist (otherwise they wait in Requests for you to say yes)",
            Checked = s.RequestsAutoAdd, AutoSize = true
        });
        var sources = Add<CheckBox>("", new CheckBox
        {
            Text = "Listeners can only request songs from the automation &sources (otherwise the whole library)",
            Checked = s.RequestsFromSourcesOnly, AutoSize = true
        });
        var online = Add<CheckBox>("", new CheckBox
        {
            Text = "Take requests &online on my own page at stationpages.example (no router setup needed)",
            Checked = s.OnlineRequests, AutoSize = true
        });
        // An empty stored server shows the default address, so the box is never blank on first
        // use.
        var server = Add<TextBox>("Request server &address (leave it as it is to use stationpages.example, or type the address of your own copy of the request scripts)",
            new TextBox { Width = 560,
                Text = s.OnlineRequestServer.Length > 0 ? s.OnlineRequestServer : "https://stationpages.example/requests/" });
        // A saved station name wins. Otherwise the first non-empty encoder station name is used,
        // so encoders named "", "Jazz FM" give "Jazz FM", and with none it stays empty.
        var stationName = Add<TextBox>("Station &name for the online request page",
            new TextBox { Width = 360, Text = s.OnlineStationName is not "" ? s.OnlineStationName
                : s.Encoders.Select(e => e.StationName).FirstOrDefault(n => n.Length > 0) ?? "" });
        // The back colour is set to Window so the read-only box does not look greyed out, while
        // its link can still be selected.
        var link = Add<TextBox>("Your online request page (give this link to your listeners)", new TextBox
        {
            Width = 560, ReadOnly = true, BackColor = System.Drawing.SystemColors.Window,
            Text = s.OnlineStation.Length > 0 ? OnlineRequests.PageFor(s.OnlineStation)
                : "Not made yet. It's made when you press one of the Copy buttons below, or OK."
        });

        // Copy the link, or the code to put the request form on the station's own
        // website. The page is registered first, so it exists before anyone gets
        // the link.
        async Task<bool> ready()
        {
            // Registration is skipped only when a station id and secret already exist and the
            // cleaned address equals the current server. Changing the server text therefore forces
            // a new registration.
            string address = OnlineRequests.CleanServer(server.Text);
            if (s.OnlineStation.Length > 0 && s.OnlineSecret.Length > 0 && address == OnlineRequests.Server) return true;
            if (stationName.Text.Trim().Length == 0)
            {
                Error("Type your station name first.");
                stationName.Focus();
                return false;
            }
            // Ticked here because the OK callback copies online.Checked into the settings, and a
            // made page should stay switched on.
            online.Checked = true;
            // Only forget the other station's page when the address really changes.
            if (address != OnlineRequests.Server) { s.OnlineStation = ""; s.OnlineSecret = ""; }
            // The address is set on OnlineRequests.Server and saved in the settings before the
            // await. The next press then compares against it and skips registering again once this
            // succeeds.
            OnlineRequests.Server = address;
            s.OnlineRequestServer = address;
            ScreenReader.Speak(this, "Making your request page.", true);
            UseWaitCursor = true;
            string message = await OnlineRequests.Register(s, stationName.Text.Trim());
            UseWaitCursor = false;
            // Success is judged by whether Register filled in s.OnlineStation, not by its message;
            // the message is shown only when it did not.
            if (s.OnlineStation.Length == 0)
            {
                Error(message);
                return false;
            }
            s.OnlineRequests = true;
            // Saved now, before OK, so the station id and secret just obtained are written at
            // once.
            s.Save();
            link.Text = OnlineRequests.PageFor(s.OnlineStation);
            return true;
        }

        // Both Copy handlers await ready first, so nothing is copied unless a station page exists.
        Add<Button>("", new Button { Text = "&Copy the request page link", AutoSize = true }).Click += async (_, _) =>
        {
            if (!await ready()) return;
            Clipboard.SetText(OnlineRequests.PageFor(s.OnlineStation));
            ScreenReader.Speak(this, "Link copied: " + OnlineRequests.PageFor(s.OnlineStation)
                + ". Press OK to send your songs to the page.", true);
        };
        Add<Button>("", new Button { Text = "&Embed code: copy it to put the request form on my website", AutoSize = true })
            .Click += async (_, _) =>
        {
            if (!await ready()) return;
            Clipboard.SetText(OnlineRequests.EmbedCode(s.OnlineStation, s.OnlineStationName));
            ScreenReader.Speak(this, "Code copied. Paste it into your web page where you want the request form, in the page's HTML or code view. Press OK to send your songs to the page.", true);
        };

        Add<Button>("", new Button { Text = "Unblock all blocked listeners (Alt+&G)", AutoSize = true })
            .Click += (_, _) =>
        {
            // This only raises a flag on the settings, set the moment the button is pressed;
            // nothing is unblocked here.
            s.RequestsClearBlocks = true;
            ScreenReader.Speak(this, "Everyone you blocked will be able to request again within 15 seconds of pressing OK.", true);
        };
        var place = Add<ComboBox>("When requests go straight into the playlist, pla&y them",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 });
        // The item's index is what RequestPlaceAt stores: 0 is the end of the playlist, 1 is next,
        // and 2 through 5 are second through fifth.
        place.Items.AddRange(new object[] { "At the end of the playlist", "Next", "Second (after one more song)",
            "Third", "Fourth", "Fifth" });
        place.SelectedIndex = Math.Clamp(s.RequestPlaceAt, 0, 5);
        // Each field combo stores its index: 0 means Don't ask, 1 Optional, 2 Required; stored
        // values outside that range are clamped.
        ComboBox optionField(string label, int value)
        {
            var combo = Add<ComboBox>(label, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
            combo.Items.AddRange(new object[] { "Don't ask", "Optional", "Required" });
            combo.SelectedIndex = Math.Clamp(value, 0, 2);
            return combo;
        }
        var nameField = optionField("On the request page, as&k for the listener's name", s.RequestNameField);
        var locationField = optionField("Ask where they're listening &from (their location)", s.RequestLocationField);
        var messageField = optionField("Ask for a message or de&dication", s.RequestMessageField);
        var welcome = Add<TextBox>("We&lcome message at the top of the request page (optional)",
            new TextBox { Width = 560, Height = 60, Multiline = true, Text = s.RequestWelcome });
        var home = Add<TextBox>("Your station's websi&te, linked at the bottom of the request page (optional)",
            new TextBox { Width = 560, Text = s.RequestHomeLink });
        var unlimited = Add<CheckBox>("", new CheckBox
        {
            Text = "&Unlimited requests: listeners can request as often as they like, and the same song any time",
            Checked = s.RequestsUnlimited, AutoSize = true
        });
        var per = Add<NumericUpDown>("One request per listener every (&minutes)",
            new NumericUpDown { Minimum = 0, Maximum = 1440, Increment = 5, Value = Math.Clamp(s.RequestListenerMinutes, 0, 1440), Width = 90 });
        var gap = Add<NumericUpDown>("The same song can't be requested again within (&hours)",
            new NumericUpDown { Minimum = 0, Maximum = 72, Value = Math.Clamp(s.RequestSongHours, 0, 72), Width = 90 });
        var perHour = Add<NumericUpDown>("Most requests per listener in an hour (0 = no limit)",
            new NumericUpDown { Minimum = 0, Maximum = 1000, Value = Math.Clamp(s.RequestsPerHour, 0, 1000), Width = 90 });
        var perDay = Add<NumericUpDown>("Most requests per listener in a day (0 = no limit)",
            new NumericUpDown { Minimum = 0, Maximum = 10000, Value = Math.Clamp(s.RequestsPerDay, 0, 10000), Width = 90 });
        void reLimit()
        {
            per.Enabled = gap.Enabled = perHour.Enabled = perDay.Enabled = !unlimited.Checked;
        }
        unlimited.CheckedChanged += (_, _) => reLimit();
        // Called once here so the limit boxes start enabled or disabled to match the stored
        // Unlimited setting.
        reLimit();

        var note = new TextBox
        {
            ReadOnly = true, Multiline = true, Width = 600, Height = 150,
            ScrollBars = ScrollBars.Vertical, BackColor = System.Drawing.SystemColors.Window,
            AccessibleName = "Addresses and notes"
        };
        // The status arrives with bare \n breaks, and a multiline TextBox only breaks lines on
        // \r\n.
        note.Text = status.Replace("\n", "\r\n");
        Body.Controls.Add(note);

        // A password shorter than 6 characters is refused only when remote control is ticked. In
        // that case nothing below is written to the settings.
        OkCancel(() =>
        {
            if (on.Checked && pw.Text.Length < 6)
            {
                Error("Choose a password of at least 6 characters for remote control.");
                pw.Focus();
                return false;
            }
            // Ticking requests alone also turns RemoteEnabled on, even with the remote control box
            // clear.
            s.RemoteEnabled = on.Checked || req.Checked;
            s.RemotePort = (int)port.Value;
            s.RemotePassword = pw.Text;
            s.RequestsEnabled = req.Checked;
            s.RequestsAutoAdd = auto.Checked;
            s.RequestsFromSourcesOnly = sources.Checked;
            s.RequestListenerMinutes = (int)per.Value;
            s.RequestSongHours = (int)gap.Value;
            // Math.Max turns a SelectedIndex of -1 (nothing chosen) into 0, the end of the
            // playlist.
            s.RequestPlaceAt = Math.Max(0, place.SelectedIndex);
            s.RequestNameField = nameField.SelectedIndex;
            s.RequestLocationField = locationField.SelectedIndex;
            s.RequestMessageField = messageField.SelectedIndex;
            s.RequestsPerHour = (int)perHour.Value;
            s.RequestsPerDay = (int)perDay.Value;
            s.RequestWelcome = welcome.Text.Trim();
            s.RequestHomeLink = home.Text.Trim();
            s.RequestsUnlimited = unlimited.Checked;
            // A changed station name is kept only while the station has no page yet.
            if (stationName.Text.Trim() != s.OnlineStationName && s.OnlineStation.Length == 0)
                s.OnlineStationName = stationName.Text.Trim();
            s.OnlineRequests = online.Checked;
            s.OnlineRequestServer = OnlineRequests.CleanServer(server.Text);
            return true;
        });
    }
}

/// <summary>
/// The requests waiting for an answer, refreshed every two seconds, with buttons
/// to choose where a request plays, to turn it down, or to block the listener.
/// </summary>
public sealed class RequestsForm : SimpleDialog
{
    /// <summary>
    /// The supplier of waiting requests, called on each refresh.
    /// </summary>
    readonly Func<List<SongRequest>> _list;
    /// <summary>
    /// Takes a request id and an action word and returns the text that is spoken.
    /// </summary>
    readonly Func<int, string, string> _answer;
    readonly ListBox _box = new() { Width = 600, Height = 240, HorizontalScrollbar = true };
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 2000 };
    /// <summary>
    /// The requests as last drawn. Answer indexes into this list, so a row number always maps to
    /// the request shown in that row.
    /// </summary>
    List<SongRequest> _shown = new();

    public RequestsForm(Func<List<SongRequest>> list, Func<int, string, string> answer, Settings s)
        : base("Requests", 680, 440)
    {
        _list = list;
        _answer = answer;
        Add<ListBox>("&Requests waiting (Enter plays the chosen one next; or choose where it plays with the buttons)", _box);
        var row = new FlowLayoutPanel { AutoSize = true };
        // The second argument is the action word passed to the answer function: "next", "2" to
        // "5", "end", "reject" or "block".
        void button(string text, string how)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => Answer(how);
            row.Controls.Add(b);
        }
        button("Play ne&xt", "next");
        button("Play &second", "2");
        button("Play t&hird", "3");
        button("Play &fourth", "4");
        button("Play f&ifth", "5");
        button("Add to the &end", "end");
        button("&Turn down", "reject");
        button("&Block this listener", "block");
        Body.Controls.Add(row);
        var auto = Add<CheckBox>("", new CheckBox
        {
            Text = "Put requests straight into the &playlist", Checked = s.RequestsAutoAdd, AutoSize = true
        });
        // Unlike RemoteForm, this setting is saved the moment the box changes, with no OK step.
        auto.CheckedChanged += (_, _) => { s.RequestsAutoAdd = auto.Checked; s.Save(); };

        var close = AddButton("Close", DialogResult.Cancel);
        CancelButton = close;
        _box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { Answer("next"); e.Handled = e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Delete) { Answer("reject"); e.Handled = e.SuppressKeyPress = true; }
        };
        _timer.Tick += (_, _) => Fill(false);
        _timer.Start();
        // The timer is disposed on close so its two-second ticks stop.
        FormClosed += (_, _) => _timer.Dispose();
        Fill(true);
    }

    /// <summary>
    /// Compares only the ids in order. A request whose other details change, but whose id stays in
    /// place, is not redrawn until a forced fill.
    /// </summary>
    void Fill(bool force)
    {
        var all = _list();
        // A refresh every two seconds must not rebuild the list when nothing has
        // changed, or it snatches the listener back to the top while they read.
        if (!force && all.Select(r => r.Id).SequenceEqual(_shown.Select(r => r.Id))) return;
        // The selection is kept by row number and clamped. If row 3 was chosen and the list
        // shrinks to two requests, row 1 is chosen; -1 becomes 0.
        int sel = _box.SelectedIndex;
        _shown = all;
        _box.Items.Clear();
        // The placeholder row keeps the list from being empty, so the clamp's upper bound is never
        // below 0. _shown stays empty, so Answer ignores that row.
        if (all.Count == 0) _box.Items.Add("No requests waiting.");
        foreach (var r in all) _box.Items.Add(r.ToString());
        _box.SelectedIndex = Math.Clamp(sel, 0, _box.Items.Count - 1);
    }

    void Answer(string how)
    {
        int i = _box.SelectedIndex;
        // This bounds check is what makes Enter or a button on the placeholder row, or on no
        // selection, do nothing.
        if (i < 0 || i >= _shown.Count) return;
        ScreenReader.Speak(this, _answer(_shown[i].Id, how), false);
        // Forced, because the answered request may leave the list and the redraw must not wait for
        // the next tick.
        Fill(true);
        _box.Focus();
    }
}
