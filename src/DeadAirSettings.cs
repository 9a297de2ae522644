using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace TalkCaster;

public class DeadAirSettings
{
    /// <summary>Step in after this many seconds of silence on the air.</summary>
    public int SilentSeconds { get; set; } = 15;

    /// <summary>
    /// The peak level, in decibels, under which the air counts as silent.
    /// Set it above the hiss floor of a typical microphone.
    /// </summary>
    public double SilentBelowDb { get; set; } = -55;

    /// <summary>
    /// Folder of backup music to air when someone falls silent. Left empty,
    /// TalkCaster uses the music folders of your automation sources, or any
    /// song in your library.
    /// </summary>
    public string BackupFolder { get; set; } = "";

    /// <summary>Warn after the stream has had no encoders for this long.</summary>
    public int StreamDownSeconds { get; set; } = 60;

    public bool Email { get; set; }

    public string EmailTo { get; set; } = "";

    public string SmtpHost { get; set; } = "";

    public int SmtpPort { get; set; } = 587;

    public string SmtpUser { get; set; } = "";

    /// <summary>The SMTP password, encrypted for the current Windows user.</summary>
    public string SmtpPasswordProtected { get; set; } = "";

    /// <summary>
    /// Kept out of the JSON so only the encrypted form is ever saved.
    /// </summary>
    [JsonIgnore]
    public string SmtpPassword
    {
        get
        {
            // An empty stored value stands for no password, and nothing is decrypted.
            if (SmtpPasswordProtected.Length == 0) return "";
            // Stored text from another Windows user, or that is not valid Base64, yields an empty
            // password instead of throwing.
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(SmtpPasswordProtected), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { return ""; }
        }
        // DPAPI with CurrentUser scope: only the same Windows account can read the password back.
        set => SmtpPasswordProtected = value.Length == 0 ? ""
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>True when there's enough set up to send an alert email.</summary>
    public bool CanEmail => Email && EmailTo.Contains('@') && SmtpHost.Trim().Length > 0;
}

/// <summary>
/// Sends alert email through your own mail server.
/// </summary>
public static class Alerts
{
    /// <summary>
    /// Runs off the UI thread because SmtpClient.Send blocks for up to the 30 s timeout.
    /// </summary>
    public static Task Send(DeadAirSettings s, string subject, string body) => Task.Run(() =>
    {
        // When email isn't set up this returns without sending or logging anything.
        if (!s.CanEmail) return;
        try
        {
            using var client = new SmtpClient(s.SmtpHost.Trim(), s.SmtpPort)
            {
                // Anything but port 25 is sent encrypted.
                EnableSsl = s.SmtpPort != 25,
                Timeout = 30000,
            };
            // A blank username sends without logging in.
            if (s.SmtpUser.Trim().Length > 0)
                client.Credentials = new NetworkCredential(s.SmtpUser.Trim(), s.SmtpPassword);

            // The sender is the username when it looks like an address, and otherwise the
            // recipient.
            using var msg = new MailMessage(s.SmtpUser.Contains('@') ? s.SmtpUser.Trim() : s.EmailTo.Trim(),
                s.EmailTo.Trim(), "TalkCaster: " + subject,
                body + "\r\n\r\nSent by TalkCaster on " + Environment.MachineName + " at " + DateTime.Now.ToString("f") + ".");
            client.Send(msg);
            Log.Write("Alert email sent: " + subject);
        }
        catch (Exception ex) { Log.Write("Alert email failed: " + ex.Message); }
    });
}
