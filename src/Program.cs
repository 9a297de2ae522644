/*
 * Starts the app for one station data folder: a "--station-data" argument with a fully qualified
 * path is stored in TALKCASTER_DATA, a named mutex stops a second copy opening the same folder,
 * errors are logged, and a pending ".restore" settings file is moved into place before the main
 * form runs.
 */
using System.Security.Cryptography;

namespace TalkCaster;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args is [var flag, var dir] &&
            flag == "--station-data" &&
            Path.IsPathFullyQualified(dir))
        {
            Environment.SetEnvironmentVariable("TALKCASTER_DATA", dir);
        }

        // The name hashes the full path, without a trailing separator and upper-cased, so case or
        // a trailing slash still match one profile.
        using var instance = new Mutex(true,
            @"Local\TalkCaster-" + Convert.ToHexString(SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(Settings.DataFolder).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()))),
            out bool first);
        if (!first)
        {
            MessageBox.Show("That station profile is already open.", "TalkCaster");
            return;
        }
        // UI-thread exceptions go to ThreadException instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Log.Write("Error: " + e.Exception);
            MessageBox.Show("Something went wrong: " + e.Exception.Message + "\n\nThe details are in log.txt in " + Settings.DataFolder,
                "TalkCaster", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Write("Fatal error: " + e.ExceptionObject);
        ApplicationConfiguration.Initialize();
        string restore = Settings.FilePath + ".restore";
        if (File.Exists(restore))
        {
            try
            {
                // An invalid backup or failed move is only reported, and startup continues.
                if (!Settings.ValidateBackup(restore)) throw new InvalidDataException("Invalid backup.");
                File.Move(restore, Settings.FilePath, true);
            }
            catch (Exception ex) { MessageBox.Show("Settings restore failed: " + ex.Message, "TalkCaster"); }
        }
        Application.Run(new MainForm());
    }
}
