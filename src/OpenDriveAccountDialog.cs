/*
 * Shows a form that collects OpenDrive sign-in details, a download folder and local storage
 * limits, prefilled from a Settings object. OK does not close the form directly. Its handler
 * checks the inputs, creates a typed folder, and signs in through OpenDriveClient. Only after
 * sign-in succeeds, and the form was not cancelled meanwhile, are the values written back into
 * that same Settings instance and the result set to OK.
 */
using System.Net.Http;

namespace TalkCaster;

/// <summary>Sign in to OpenDrive: the account, the download folder, how much to keep on this computer.</summary>
public sealed class OpenDriveAccountDialog : SimpleDialog
{
    private readonly TextBox folder, user, pass;
    private readonly NumericUpDown cache, days;
    private readonly CheckBox keep;
    private readonly Button ok;

    public OpenDriveAccountDialog(Settings s) : base("OpenDrive account", 600, 560)
    {
        user = Add<TextBox>("OpenDrive &email:", new TextBox { Width = 420, Text = s.OpenDriveUser });
        pass = Add<TextBox>("&Password:", new TextBox { Width = 420, UseSystemPasswordChar = true, Text = s.OpenDrivePassword });
        folder = Add<TextBox>("Put songs and albums from OpenDrive in this &folder (empty: TalkCaster Music in your first music folder):", new TextBox { Width = 500, Text = s.OpenDriveFolder });
        var browse = new Button { Text = "&Browse for the folder...", AutoSize = true };
        browse.Click += delegate
        {
            using var dlg = new FolderBrowserDialog { Description = "Choose where songs and albums from OpenDrive go", UseDescriptionForTitle = true, ShowNewFolderButton = true };
            // The browser only starts in the typed folder when that folder exists; otherwise it
            // keeps its default starting place.
            if (Directory.Exists(folder.Text.Trim())) dlg.InitialDirectory = folder.Text.Trim();
            if (dlg.ShowDialog(this) == DialogResult.OK) folder.Text = dlg.SelectedPath;
            folder.Focus();
        };
        Body.Controls.Add(browse);
        keep = Add<CheckBox>("", new CheckBox { Text = "&Keep everything from OpenDrive on this computer for good", AutoSize = true, Checked = s.OpenDriveKeep });
        // Minimum and Maximum are set before Value in the initializer, and the clamp keeps a
        // stored value outside 1–500 from making NumericUpDown throw; a saved 0 shows as 1.
        cache = Add<NumericUpDown>("If not kept for good: keep this many &gigabytes of OpenDrive songs:", new NumericUpDown { Minimum = 1, Maximum = 500, Value = Math.Clamp(s.OpenDriveCacheGB, 1, 500), Width = 100 });
        days = Add<NumericUpDown>("If not kept for good: &delete albums from OpenDrive after this many days:", new NumericUpDown { Minimum = 1, Maximum = 3650, Value = Math.Clamp(s.OpenDriveAlbumDays, 1, 3650), Width = 100 });
        keep.CheckedChanged += delegate { ApplyEnabled(); };
        // Called once here so both limits start disabled when keeping for good was already saved
        // as checked.
        ApplyEnabled();
        Add<Label>("", new Label { AutoSize = true, MaximumSize = new Size(540, 0), Text = "Songs are downloaded shortly before they play, so a slow connection never cuts out on the air. Albums are unzipped into the folder and added to your library. Songs still to play are never deleted. The password is kept encrypted for your Windows login." });

        // DialogResult.None keeps OK from closing the form before the asynchronous sign-in has
        // finished.
        ok = AddButton("OK", DialogResult.None);
        var cancel = AddButton("Cancel", DialogResult.Cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += async delegate { await SignInAndSaveAsync(s); };
    }

    /// <summary>
    /// Both limits only matter when files are not kept for good, so they are disabled while the box
    /// is checked.
    /// </summary>
    private void ApplyEnabled() => cache.Enabled = days.Enabled = !keep.Checked;

    private async Task SignInAndSaveAsync(Settings s)
    {
        if (user.Text.Trim().Length == 0 || pass.Text.Length == 0)
        {
            Error("Type your OpenDrive email and password.");
            return;
        }
        // Surrounding quotes from a pasted path are removed; an empty path is saved as empty.
        string folderPath = folder.Text.Trim().Trim('"');
        if (folderPath.Length > 0)
        {
            // CreateDirectory also succeeds when the folder already exists; any failure keeps the
            // dialog open on the folder box.
            try { Directory.CreateDirectory(folderPath); }
            catch (Exception ex) { Error("That folder can't be used: " + ex.Message); folder.Focus(); return; }
        }
        // Disabling OK stops a second sign-in from starting while the first is awaited.
        ok.Enabled = false;
        UseWaitCursor = true;
        ScreenReader.Speak(this, "Checking with OpenDrive.", true);
        // Network failures get a plain message, and other errors show their own text. The finally
        // block checks IsDisposed because the form may already be closed after the await.
        try
        {
            using var client = new OpenDriveClient(user.Text.Trim(), pass.Text);
            await client.SignInAsync();
            // Cancel or Escape while waiting closed the dialog; then nothing is saved.
            if (DialogResult == DialogResult.Cancel) return;
            s.OpenDriveUser = user.Text.Trim();
            s.OpenDrivePassword = pass.Text;
            s.OpenDriveCacheGB = (int)cache.Value;
            s.OpenDriveAlbumDays = (int)days.Value;
            s.OpenDriveFolder = folderPath;
            s.OpenDriveKeep = keep.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { Error(ex is HttpRequestException ? "Couldn't reach OpenDrive. Check the internet connection." : ex.Message); }
        finally { if (!IsDisposed) { ok.Enabled = true; UseWaitCursor = false; } }
    }
}
