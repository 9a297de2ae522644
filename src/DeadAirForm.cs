/*
 * Builds a dialog that edits dead-air settings by seeding each control from the incoming settings
 * and reading them all back through the local Collect function into a new DeadAirSettings. The
 * test-email button collects the current values with email forced on and hands them to
 * Alerts.Send, without touching Result. OK checks that a non-blank backup folder exists before
 * storing Result, so Result is null unless OK succeeds.
 */
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Dead air protection: what counts as silence, where the backup music
/// comes from, and how to be told when something breaks.
/// </summary>
public sealed class DeadAirForm : SimpleDialog
{
    public DeadAirForm(DeadAirSettings s) : base("Dead air protection", 600, 700)
    {
        // Each stored value is clamped into its control's range first, because NumericUpDown
        // throws when Value falls outside Minimum and Maximum; a saved SilentSeconds of 2 shows as
        // 5.
        var seconds = Add("Step in after this many &seconds of silence on the air",
            new NumericUpDown { Minimum = 5, Maximum = 300, Value = Math.Clamp(s.SilentSeconds, 5, 300), Width = 90 });
        // The double is clamped before the decimal cast, so a stored -100 dB shows as -80.
        var level = Add("Count as &silence when quieter than this, in dB",
            new NumericUpDown { Minimum = -80, Maximum = -30, Value = (decimal)Math.Clamp(s.SilentBelowDb, -80, -30), Width = 90 });

        var folder = Add("&Backup music folder (empty: the automation sources, or any library song)",
            new TextBox { Width = 480, Text = s.BackupFolder });
        var browse = Add("", new Button { Text = "B&rowse for the backup folder...", AutoSize = true });
        // The browser opens at whatever the text box holds; cancelling it leaves the text
        // unchanged.
        browse.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { SelectedPath = folder.Text };
            if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
        };

        var down = Add("&Warn me when every encoder has been off the air this many seconds",
            new NumericUpDown { Minimum = 10, Maximum = 3600, Value = Math.Clamp(s.StreamDownSeconds, 10, 3600), Width = 90 });

        var email = Add("", new CheckBox { Text = "&Email me when there's dead air or the stream is down", AutoSize = true, Checked = s.Email });
        var to = Add("Send the email &to", new TextBox { Width = 400, Text = s.EmailTo });
        var host = Add("Outgoing mail (SMTP) server, for example &mail.yourstation.example", new TextBox { Width = 400, Text = s.SmtpHost });
        var port = Add("SMTP &port (587 with encryption, 25 without)",
            new NumericUpDown { Minimum = 1, Maximum = 65535, Value = Math.Clamp(s.SmtpPort, 1, 65535), Width = 90 });
        var user = Add("SMTP &username (usually your email address)", new TextBox { Width = 400, Text = s.SmtpUser });
        var pass = Add("SMTP pass&word", new TextBox { Width = 400, UseSystemPasswordChar = true, Text = s.SmtpPassword });

        // Email is forced on so the test works without ticking the box, but CanEmail still needs
        // an '@' in the address and a non-blank server. Send logs failures instead of throwing, so
        // the closing announcement points to log.txt.
        AddButton("Send a t&est email", DialogResult.None, async () =>
        {
            var d = Collect();
            d.Email = true;
            if (!d.CanEmail) { Error("Fill in the address to send to and the SMTP server first."); return; }
            ScreenReader.Speak(this, "Sending a test email.", false);
            await Alerts.Send(d, "test email", "This is a test of TalkCaster's dead air alerts. If you can read this, alerts work.");
            ScreenReader.Speak(this, "Test email sent. If it doesn't arrive, look in TalkCaster's log.txt.", false);
        });

        OkCancel(() =>
        {
            // A folder of only spaces counts as empty; returning false keeps the dialog open for
            // correction.
            if (folder.Text.Trim().Length > 0 && !Directory.Exists(folder.Text.Trim()))
            { Error("That backup folder wasn't found."); return false; }
            Result = Collect();
            return true;
        });

        // Text fields are trimmed but the password is taken as typed; assigning SmtpPassword
        // encrypts it into SmtpPasswordProtected through that property's setter.
        DeadAirSettings Collect() => new()
        {
            SilentSeconds = (int)seconds.Value, SilentBelowDb = (double)level.Value,
            BackupFolder = folder.Text.Trim(), StreamDownSeconds = (int)down.Value,
            Email = email.Checked, EmailTo = to.Text.Trim(), SmtpHost = host.Text.Trim(),
            SmtpPort = (int)port.Value, SmtpUser = user.Text.Trim(), SmtpPassword = pass.Text,
        };
    }

    public DeadAirSettings Result { get; private set; }
}
