/*
 * Fetches a release description as JSON, compares its version with the running assembly's version
 * and, if the user agrees, downloads the installer to a path the user chooses. Check runs on the
 * owner form's thread across awaits, and the static _checking flag turns away a second call until
 * the first one finishes. One shared HttpClient with an eight-second timeout serves both requests.
 * The download goes to a uniquely named partial file beside the target and replaces the target
 * only after its SHA-256 hash matches the one in the release data.
 */
using System.Net.Http.Json;

namespace TalkCaster;

/// <summary>
/// Checks the program's public release file. Installers must match a SHA-256 hash before they are kept.
/// </summary>
internal static class Updates
{
    private static string Page => Web.Address("https://nordatia.net/talkcaster/");
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static bool _checking;

    public static async Task Check(Form owner, bool manual)
    {
        if (_checking) return;
        _checking = true;
        try
        {
            var release = await Client.GetFromJsonAsync<Release>(Page + "latest.json");
            // A missing body, or a missing or unparsable version, ends up here as
            // InvalidDataException, which the catch shows even on automatic checks.
            if (!Version.TryParse(release?.Version, out var online)) throw new InvalidDataException("The release information has an invalid version.");
            // The form may have closed during the await, and nothing is shown on a disposed owner.
            if (owner.IsDisposed) return;
            var current = typeof(Updates).Assembly.GetName().Version!;
            if (online <= current)
            {
                if (manual) MessageBox.Show(owner, "You have the latest version.", "TalkCaster updates");
                return;
            }
            if (MessageBox.Show(owner, $"TalkCaster {online} is available. Download the installer?", "TalkCaster update",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The user asked for the installer, so from here on its failures are shown as on a
            // manual check; bad hex throws a FormatException.
            manual = true;
            var expected = Convert.FromHexString(release!.Sha256);
            // SHA-256 digests are 32 bytes, and the address must be absolute HTTPS on one of the
            // two allowed hosts.
            if (expected.Length != 32 || !Uri.TryCreate(release.Installer, UriKind.Absolute, out var installer)
                || installer.Scheme != Uri.UriSchemeHttps
                || installer.Host is not ("nordatia.net" or "files.nordatia.net"))
                throw new InvalidDataException("The release information has an invalid installer address or checksum.");
            // The name uses three parts when the build number is above zero: 2.1.3 gives
            // TalkCaster-Setup-2.1.3.exe, while 2.1.0 or 2.1 gives TalkCaster-Setup-2.1.exe.
            using var save = new SaveFileDialog
            {
                FileName = "TalkCaster-Setup-" + online.ToString(online.Build > 0 ? 3 : 2) + ".exe",
                Filter = "Windows installer|*.exe",
            };
            if (save.ShowDialog(owner) != DialogResult.OK) return;
            // A random suffix keeps the unverified download from colliding with or overwriting an
            // existing file.
            var staged = save.FileName + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                // Reading only the headers first streams the body to disk instead of buffering it,
                // and the five-minute token bounds both the copy and the hash.
                using var response = await Client.GetAsync(Web.Address(release.Installer), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(staged)) await response.Content.CopyToAsync(file, timeout.Token);
                byte[] actual;
                using (var file = File.OpenRead(staged)) actual = await System.Security.Cryptography.SHA256.HashDataAsync(file, timeout.Token);
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual))
                    throw new InvalidDataException("The installer checksum did not match.");
                // An existing file at the chosen path is overwritten only after the hashes match.
                File.Move(staged, save.FileName, true);
            }
            finally
            {
                // After a successful move the staged path no longer exists and this does nothing;
                // on any failure it removes the unverified download.
                File.Delete(staged);
            }
            if (!owner.IsDisposed)
                MessageBox.Show(owner, "Update downloaded and verified. Close TalkCaster when you are off the air, then run "
                    + save.FileName, "TalkCaster update");
        }
        catch (Exception ex)
        {
            // Automatic checks stay quiet about network errors until the user asks for the
            // installer. Bad release data and checksum failures are always shown.
            if ((manual || ex is InvalidDataException) && !owner.IsDisposed)
                MessageBox.Show(owner, "Could not complete the update. " + ex.Message, "TalkCaster updates");
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>
    /// Filled using the web JSON defaults, so property names match case-insensitively, and any
    /// property may be null when absent.
    /// </summary>
    private sealed record Release(string Version, string Installer, string Sha256);
}
