/*
 * Finds where station data lives and handles settings backup, restore and opening other station
 * profiles. Root comes from TALKCASTER_DATA, or from the user's application data folder, and each
 * profile is a folder under Root\Stations. Backup saves the current settings before copying the
 * settings file out. Restore checks the chosen backup and stages it next to the settings file,
 * then closes the owner form. OpenStation checks a station name and starts another copy of the
 * program pointed at that profile folder.
 */
namespace TalkCaster;

internal static class StationFiles {
    /// <summary>
    /// The Length &gt; 0 pattern treats a variable that is set but empty the same as an unset one.
    /// </summary>
    public static string Root { get; } = Environment.GetEnvironmentVariable("TALKCASTER_DATA") is { Length: > 0 } path
        ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkCaster");
    /// <summary>
    /// The name is not checked here, so callers must pass a safe folder name, as OpenStation does.
    /// </summary>
    public static string Profile(string name) => Path.Combine(Root, "Stations", name);

    public static void Backup(Form owner, Settings settings) {
        using SaveFileDialog d = new() { Filter = "TalkCaster settings|*.json", FileName = "TalkCaster-settings.json" };
        if (d.ShowDialog(owner) != DialogResult.OK) return;
        // Saving first means the copied file matches the settings currently held in memory.
        try { settings.Save(); File.Copy(Settings.FilePath, d.FileName, true); ScreenReader.Speak(owner, "Settings backup saved. Encoder passwords can be restored by this Windows account."); }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Could not back up settings"); }
    }
    /// <summary>
    /// busy is checked again after each modal step, because a connection or recording can start
    /// while a dialog is open.
    /// </summary>
    public static void Restore(Form owner, Func<bool> busy) {
        if (busy()) { MessageBox.Show(owner, "Disconnect and stop recording before restoring settings.", "Restore settings"); return; }
        using OpenFileDialog d = new() { Filter = "TalkCaster settings|*.json" };
        if (d.ShowDialog(owner) != DialogResult.OK) return;
        try {
            if (!Settings.ValidateBackup(d.FileName)) throw new InvalidDataException("This is not a TalkCaster settings backup.");
            if (busy()) return;
            // Because of short-circuiting, busy is checked only after the user answers Yes.
            if (MessageBox.Show(owner, "Replace this station's settings and close TalkCaster? Open the station again to use the restored settings.", "Restore settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes || busy()) return;
            // The backup is written to a separate .restore file, and Settings.FilePath itself is
            // left unchanged.
            string pending = Settings.FilePath + ".restore";
            Directory.CreateDirectory(Settings.DataFolder); File.Copy(d.FileName, pending, true);
            owner.Close();
        }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Could not restore settings"); }
    }
    public static void OpenStation(Form owner) {
        string root = Path.Combine(Root, "Stations");
        using SimpleDialog d = new("Open a station profile", 500, 240);
        ComboBox names = new() { Width = 400, DropDownStyle = ComboBoxStyle.DropDown };
        // Existing profile folders are offered as choices, and the DropDown style also allows
        // typing a new name.
        if (Directory.Exists(root)) names.Items.AddRange(Directory.GetDirectories(root).Select(Path.GetFileName).OfType<object>().ToArray());
        d.Add("Station &name (choose or type a new name)", names);
        Button open = d.AddButton("Open", DialogResult.OK); d.AcceptButton = open; d.CancelButton = d.AddButton("Cancel", DialogResult.Cancel);
        if (d.ShowDialog(owner) != DialogResult.OK) return;
        string clean = names.Text.Trim();
        // Accepts 1 to 64 letters, digits, spaces, hyphens or underscores, and rejects Windows
        // device names. For example, "com1" is refused because it has four characters ending in a
        // digit. "COM12" and "My Station-2" are accepted.
        if (clean.Length is < 1 or > 64 || !clean.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_') || clean.Equals("CON", StringComparison.OrdinalIgnoreCase) || clean.Equals("PRN", StringComparison.OrdinalIgnoreCase) || clean.Equals("AUX", StringComparison.OrdinalIgnoreCase) || clean.Equals("NUL", StringComparison.OrdinalIgnoreCase) || clean.Length == 4 && char.IsDigit(clean[3]) && (clean.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || clean.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))) { MessageBox.Show(owner, "Use up to 64 letters, numbers, spaces, hyphens or underscores for the station name.", "Station profile"); return; }
        using System.Diagnostics.Process? p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath) { ArgumentList = { "--station-data", Profile(clean) } });
    }
}
