/*
 * Records listener counts and exports one month of station history as CSV. SaveListenerCount
 * appends a row to listeners-yyyy-MM.csv in Settings.DataFolder. Export looks for that file, or
 * for played-yyyy-MM.csv, using the same naming. Export either copies the month's file unchanged
 * or builds a ranked top-songs table from the played file. Both methods report errors instead of
 * throwing: the save path writes them to the log, and the export path shows them in a message box.
 */
namespace TalkCaster;

/// <summary>Saves current listener counts and exports monthly CSV history.</summary>
internal static class HistoryReports {
    public static void SaveListenerCount(string station, int count) {
        DateTimeOffset now = DateTimeOffset.Now;
        // The month in the file name comes from local time, so each calendar month gets its own
        // file.
        string path = Path.Combine(Settings.DataFolder, $"listeners-{now:yyyy-MM}.csv");
        try {
            Directory.CreateDirectory(Settings.DataFolder);
            // The header is written only when the file is new, so each monthly file starts with
            // one header row followed by appended data rows.
            if (!File.Exists(path)) File.WriteAllText(path, "Timestamp,Encoder,Listeners" + Environment.NewLine);
            // The "O" format writes a round-trip ISO 8601 timestamp with its offset. The station
            // name is quoted so that commas inside it stay in one field.
            File.AppendAllText(path, $"{now:O},{Quote(station)},{count}" + Environment.NewLine);
        } catch (Exception ex) { Log.Write("Listener history: " + ex.Message); }
    }
    /// <summary>
    /// Quotes a CSV field by doubling any inner quotes. For example, Say "hi" becomes "Say ""hi""".
    /// </summary>
    static string Quote(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
    public static void Export(Form owner) {
        using SimpleDialog d = new("Export station reports", 520, 270);
        DateTimePicker month = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "MMMM yyyy", ShowUpDown = true };
        ComboBox kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 350 }; kind.Items.AddRange(new object[] { "Played songs (licensing log)", "Top songs by number of plays", "Listener history" }); kind.SelectedIndex = 0;
        d.Add("&Month", month); d.Add("&Report", kind); d.AcceptButton = d.AddButton("Export", DialogResult.OK); d.CancelButton = d.AddButton("Cancel", DialogResult.Cancel);
        if (d.ShowDialog(owner) != DialogResult.OK) return;
        // The played and top-songs reports both read the played file, and only the third choice
        // reads the listener file. The invariant culture keeps the suffix in digit form, such as 2
        // for the month part 02.
        string suffix = month.Value.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture), prefix = kind.SelectedIndex == 2 ? "listeners" : "played";
        string path = Path.Combine(Settings.DataFolder, prefix + "-" + suffix + ".csv");
        // When the month has no file, the user is told and the save dialog is never shown.
        if (!File.Exists(path)) { MessageBox.Show(owner, "There is no history for that month.", "Export station reports"); return; }
        using SaveFileDialog save = new() { Filter = "CSV reports|*.csv", DefaultExt = "csv", FileName = $"TalkCaster-{(kind.SelectedIndex == 1 ? "top-songs" : prefix)}-{suffix}.csv" };
        if (save.ShowDialog(owner) != DialogResult.OK) return;
        try {
            // With overwrite on, an existing target file is replaced.
            if (kind.SelectedIndex != 1) File.Copy(path, save.FileName, true);
            else {
                var songs = new Dictionary<(string Artist, string Title), int>();
                // The first ReadFields call skips the header. Rows with fewer than four fields are
                // ignored. Fields 2 and 3 are counted as artist and title, matched exactly and
                // case-sensitively.
                using (var reader = new Microsoft.VisualBasic.FileIO.TextFieldParser(path)) { reader.SetDelimiters(","); reader.ReadFields(); while (!reader.EndOfData) { string[]? f = reader.ReadFields(); if (f is { Length: >= 4 }) { var song = (f[2], f[3]); songs[song] = songs.GetValueOrDefault(song) + 1; } } }
                // Songs are sorted by most plays first, then by artist and title. For example, two
                // songs with 3 plays each are ordered by artist name.
                File.WriteAllLines(save.FileName, new[] { "Artist,Title,Plays" }.Concat(songs.OrderByDescending(x => x.Value).ThenBy(x => x.Key.Artist).ThenBy(x => x.Key.Title).Select(x => $"{Quote(x.Key.Artist)},{Quote(x.Key.Title)},{x.Value}")));
            }
            ScreenReader.Speak(owner, "Report saved.");
        }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Could not export the report"); }
    }
}
