/*
 * Edits one BroadcastSettings object through a form. The constructor fills the controls from the
 * settings and wires the server-type, show-password and test handlers. The OK callback runs Valid
 * and then Save, so the settings object is only written when every check passes. The test button
 * saves into a throwaway copy instead, so a test never changes the settings being edited.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Settings for one streaming encoder: the server it connects to, the login, the audio format and what
/// listeners see about the station. OK only closes the dialog once the required fields are filled in.
/// </summary>
public sealed class BroadcastForm : SimpleDialog
{
    /// <summary>
    /// Every field is readonly. Save reads these controls back into a settings object, and the
    /// constructor is the only place they are filled in.
    /// </summary>
    readonly TextBox _label = new() { Width = 400 };
    readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    readonly TextBox _host = new() { Width = 400 };
    readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 100 };
    readonly TextBox _mount = new() { Width = 200 };
    readonly TextBox _user = new() { Width = 300 };
    readonly TextBox _password = new() { Width = 300, UseSystemPasswordChar = true };
    readonly CheckBox _show = new() { Text = "Sho&w the password", AutoSize = true };
    readonly ComboBox _bitrate = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    readonly ComboBox _codec = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    readonly TextBox _ffmpeg = new() { Width = 500 };
    readonly ComboBox _channels = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    readonly TextBox _name = new() { Width = 400 };
    readonly TextBox _genre = new() { Width = 300 };
    readonly TextBox _description = new() { Width = 500 };
    readonly TextBox _url = new() { Width = 500 };
    readonly CheckBox _public = new() { Text = "List the station in public &directories", AutoSize = true };
    readonly CheckBox _titles = new() { Text = "Send song &titles to listeners", AutoSize = true };
    readonly CheckBox _reconnect = new() { Text = "&Reconnect by itself if the connection drops", AutoSize = true };
    readonly CheckBox _atStart = new() { Text = "Connect when TalkCaster &starts", AutoSize = true };
    readonly CheckBox _live = new() { Text = "Turn on &live mode when I go on the air, if automation or the schedule is running (they stay off until I disconnect)", AutoSize = true };
    readonly TextBox _listenersFrom = new() { Width = 500 };

    /// <summary>
    /// The caller's object s is written only through the OK callback at the end of the constructor.
    /// Cancelling leaves s exactly as it was passed in.
    /// </summary>
    public BroadcastForm(BroadcastSettings s, string title = "Encoder settings") : base(title, 640, 760)
    {
        _type.Items.AddRange(new object[] { "Icecast server", "SHOUTcast server (version 1, or version 2 in legacy mode)", "AzuraCast DJ (live) connection, port 8005" });
        _bitrate.Items.AddRange(Bitrates.Select(b => (object)$"{b} kbps").ToArray());
        _channels.Items.AddRange(new object[] { "Stereo", "Mono" });

        Add("Encoder na&me (only for you, so you know which encoder is which)", _label);
        Add("Server &type", _type);
        Add("Server &address (for example radio.example)", _host);
        Add("&Port (SHOUTcast: the server's port; TalkCaster sends to the next port up, as other encoders do)", _port);
        Add("M&ount point (Icecast: for example /stream; AzuraCast DJ: /; not used for SHOUTcast)", _mount);
        Add("&Username (Icecast: usually source; AzuraCast: your DJ username; not used for SHOUTcast)", _user);
        Add("Pass&word", _password);
        Add("", _show);
        _codec.Items.AddRange(new object[] { "MP3 (built in)", "AAC (FFmpeg)", "Opus (FFmpeg, Icecast only)" });
        // The casts here and in Save assume that the AudioCodec values are 0, 1 and 2, in the same
        // order as the three codec items.
        _codec.SelectedIndex = (int)s.Codec;
        _ffmpeg.Text = s.FfmpegPath;
        Add("Audio &format", _codec);
        Add("Path to FFmpeg executable (for AAC or Opus)", _ffmpeg);
        Add("Audio &quality", _bitrate);
        Add("&Channels", _channels);
        Add("Show or station &name (listeners see it, and recordings are named after it)", _name);
        Add("&Genre", _genre);
        Add("D&escription", _description);
        Add("Website &link", _url);
        Add("", _public);
        Add("", _titles);
        Add("", _reconnect);
        Add("", _atStart);
        Add("", _live);
        Add("Listener count from (leave empty to find it by itself; for AzuraCast with several stations, your station's page, for example https://radio.example/public/my_station)", _listenersFrom);

        _label.Text = s.Label;
        // The server type is derived because Save stores only Shoutcast or Icecast, with no
        // separate value for type 2. For example, a non-Shoutcast setting with port 8005 and mount
        // "/" selects index 2, and anything else that isn't Shoutcast selects index 0.
        _type.SelectedIndex = s.IsShoutcast ? 1 : s.Port == 8005 && s.MountPath == "/" ? 2 : 0; // AzuraCast is the same program as Icecast, just on its own port and mount
        _host.Text = s.Host;
        // NumericUpDown throws if given a value outside Minimum and Maximum, so a stored port of 0
        // is shown as 1.
        _port.Value = Math.Clamp(s.Port, 1, 65535);
        _mount.Text = s.MountPath;
        _user.Text = s.Username;
        _password.Text = s.Password;
        int i = Array.IndexOf(Bitrates, s.Bitrate);
        // A bitrate that isn't in the table falls back to 128 kbps. For example, 80 gives IndexOf
        // -1, which becomes index 5.
        _bitrate.SelectedIndex = i < 0 ? Array.IndexOf(Bitrates, 128) : i;
        _channels.SelectedIndex = s.Mono ? 1 : 0;
        _name.Text = s.StationName;
        _genre.Text = s.Genre;
        _description.Text = s.Description;
        _url.Text = s.Url;
        _public.Checked = s.Public;
        _titles.Checked = s.SendTitles;
        _reconnect.Checked = s.Reconnect;
        _atStart.Checked = s.ConnectAtStart;
        _live.Checked = s.LiveModeOnAir;
        _listenersFrom.Text = s.ListenersFrom;

        // SelectionChangeCommitted fires only when the user changes the selection, not when
        // SelectedIndex is set above. Loading a form therefore never overwrites the saved port,
        // mount or username.
        _type.SelectionChangeCommitted += (_, _) =>
        {
            if (_type.SelectedIndex == 2)
            {
                _port.Value = 8005;
                _mount.Text = "/";
                // "source" is the username that index 0 fills in, so it is cleared here. Any other
                // username the user typed is kept.
                if (_user.Text == "source") _user.Text = "";
                ScreenReader.Speak(this, "Port set to 8005 and mount point to slash. Type your AzuraCast DJ username and password.");
            }
            else if (_type.SelectedIndex == 1)
            {
                ScreenReader.Speak(this, "SHOUTcast: type the server's port, for example 8000, and the password. Mount point and username aren't used.");
            }
            else
            {
                // Only values that look like the type 2 defaults are replaced, so a custom port or
                // mount survives switching back to index 0.
                if (_port.Value == 8005) _port.Value = 8000;
                if (_mount.Text == "/") _mount.Text = "/stream";
                if (_user.Text.Length == 0) _user.Text = "source";
                ScreenReader.Speak(this, "Port set to 8000, mount point /stream and username source. Change them to match your server.");
            }
        };
        _show.CheckedChanged += (_, _) => _password.UseSystemPasswordChar = !_show.Checked;

        // DialogResult.None keeps the dialog open after the click.
        var test = AddButton("Test the &connection", DialogResult.None);
        test.Click += async (_, _) =>
        {
            if (!Valid()) return;
            // The probe carries the current form values into the test without touching the
            // settings being edited.
            var probe = new BroadcastSettings();
            Save(probe);
            // The button stays disabled for the whole await, so a second test can't start while
            // one is still running.
            test.Enabled = false;
            ScreenReader.Speak(this, "Testing. This connects for a moment, so listeners may hear a second of silence.");
            (bool worked, string message) = await Streamer.TestAsync(probe);
            test.Enabled = true;
            MessageBox.Show(this, message, "Test the connection", MessageBoxButtons.OK,
                worked ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            test.Focus();
        };

        // Returning false keeps the dialog open, and Save only writes s after Valid has passed.
        OkCancel(() => { if (!Valid()) return false; Save(s); return true; });
    }

    /// <summary>
    /// The array is both the list of display items and the map from index to kbps. Its order must
    /// match the items added in the constructor.
    /// </summary>
    static readonly int[] Bitrates = { 32, 48, 64, 96, 112, 128, 160, 192, 256, 320 };

    bool Valid()
    {
        var host = _host.Text.Trim();
        if (host.Contains("://") && Uri.TryCreate(host, UriKind.Absolute, out var addr)) { host = addr.Host; _host.Text = host; }
        if (host.Length == 0) { Error("Type the server address."); _host.Focus(); return false; }
        if (_password.Text.Length == 0) { Error("Type the password."); _password.Focus(); return false; }
        // Index 1 has no username, so an empty one is accepted there.
        if (_type.SelectedIndex != 1 && _user.Text.Trim().Length == 0) { Error("Type the username."); _user.Focus(); return false; }
        // Codec index 2 can't be combined with server index 1.
        if (_codec.SelectedIndex == 2 && _type.SelectedIndex == 1) { Error("Choose an Icecast server for Opus."); _codec.Focus(); return false; }
        // Surrounding quotes are stripped so that a path pasted as "C:\x\ffmpeg.exe" with quotes
        // still passes the checks. Save strips them the same way.
        var ffmpeg = _ffmpeg.Text.Trim().Trim('"');
        // Every codec except index 0 needs an external program, so the path must be absolute and
        // must point to an existing file.
        if (_codec.SelectedIndex > 0 && (!Path.IsPathFullyQualified(ffmpeg) || !File.Exists(ffmpeg)))
        { Error("Enter the full path to ffmpeg.exe."); _ffmpeg.Focus(); return false; }
        return true;
    }

    void Save(BroadcastSettings s)
    {
        s.Label = _label.Text.Trim();
        s.ServerType = _type.SelectedIndex == 1 ? ServerKind.Shoutcast : ServerKind.Icecast;
        s.Host = _host.Text.Trim().TrimEnd('/');
        s.Port = (int)_port.Value;
        // An empty mount is stored as "/", and an empty username on the next line as "source".
        // These defaults are why Valid's check on the username is enough.
        s.Mount = _mount.Text.Trim().Length == 0 ? "/" : _mount.Text.Trim();
        s.Username = _user.Text.Trim().Length == 0 ? "source" : _user.Text.Trim();
        // The password is stored untrimmed, so leading or trailing spaces stay part of it.
        s.Password = _password.Text;
        s.Codec = (AudioCodec)_codec.SelectedIndex;
        s.FfmpegPath = _ffmpeg.Text.Trim().Trim('"');
        // Math.Max guards against SelectedIndex -1, which would otherwise index outside the array.
        s.Bitrate = Bitrates[Math.Max(0, _bitrate.SelectedIndex)];
        s.Mono = _channels.SelectedIndex == 1;
        s.StationName = _name.Text.Trim();
        s.Genre = _genre.Text.Trim();
        s.Description = _description.Text.Trim();
        s.Url = _url.Text.Trim();
        s.Public = _public.Checked;
        s.SendTitles = _titles.Checked;
        s.Reconnect = _reconnect.Checked;
        s.ConnectAtStart = _atStart.Checked;
        s.LiveModeOnAir = _live.Checked;
        s.ListenersFrom = _listenersFrom.Text.Trim();
    }
}
