using System.Globalization;
using Microsoft.VisualBasic.FileIO;

namespace TalkCaster;

/// <summary>
/// Reports of what the station played, filtered to a chosen range, for the people who
/// license the music that goes to air.
///
/// Everything comes out of the monthly play logs, plus the listener counts at the
/// moment each song started playing, added up by song so a song played three times in
/// the range comes out as three plays.
/// </summary>
public static class LicensingReports
{
	private sealed record Play(DateTime When, string Artist, string Title, string Album, string Path);

	private sealed class SongTotal
	{
		public required string Artist, Title, Album, Path;
		public int Plays;
		public long Listeners;
		/// <summary>
		/// The extreme starting values let the first play set both First and Last.
		/// </summary>
		public DateTime First = DateTime.MaxValue, Last = DateTime.MinValue;
		public string Composers = "", Isrc = "", Label = "";
	}

	public static void Export(Form owner, string serviceName)
	{
		using var dlg = new SimpleDialog("Licensing reports", 560, 330);
		// These default to the previous calendar month. On 15 May that is 1 April to 30 April.
		var from = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1) };
		var to = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1) };
		var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
		type.Items.AddRange(["SoundExchange report of use (tab-separated text)", "ASCAP, BMI, SESAC and GMR performing rights report (CSV)"]);
		type.SelectedIndex = 0;
		var service = new TextBox { Width = 400, Text = serviceName };
		dlg.Add("&Report", type);
		dlg.Add("F&rom date", from);
		dlg.Add("&To date", to);
		dlg.Add("Station or &service name for the report", service);
		dlg.AcceptButton = dlg.AddButton("Make the report", DialogResult.OK);
		dlg.CancelButton = dlg.AddButton("Cancel", DialogResult.Cancel);
		if (dlg.ShowDialog(owner) != DialogResult.OK) return;

		var start = from.Value.Date;
		// The end is exclusive: the day after the To date, so a To date of 31 March takes in plays
		// up to 23:59:59 that day. Later, end.AddDays(-1) gives back the To date for the file name
		// and the CSV.
		var end = to.Value.Date.AddDays(1);
		if (end <= start) { MessageBox.Show(owner, "The To date is before the From date.", "Licensing reports"); return; }

		var totals = Build(start, end);
		if (totals.Count == 0) { MessageBox.Show(owner, "No songs were played in those dates.", "Licensing reports"); return; }
		bool sx = type.SelectedIndex == 0;
		using var save = new SaveFileDialog
		{
			Filter = sx ? "Text files|*.txt" : "CSV files|*.csv",
			DefaultExt = sx ? "txt" : "csv",
			FileName = $"{(sx ? "SoundExchange" : "Performing-rights")}-{start:yyyy-MM-dd}-to-{end.AddDays(-1):yyyy-MM-dd}",
		};
		if (save.ShowDialog(owner) != DialogResult.OK) return;

		try
		{
			File.WriteAllLines(save.FileName, sx ? SoundExchange(totals, service.Text.Trim()) : PerformingRights(totals, start, end));
			bool noListeners = totals.All(t => t.Listeners == 0);
			ScreenReader.Speak(owner, $"Report saved: {totals.Count:N0} songs, {totals.Sum(t => t.Plays):N0} plays." + (noListeners ? " There were no listener counts for those dates, so listener totals are zero." : ""));
		}
		catch (Exception ex) { MessageBox.Show(owner, "The report couldn't be saved: " + ex.Message, "Licensing reports"); }
	}

	/// <summary>
	/// Plays from the monthly play logs in the range, with the listener count for each
	/// one found at the moment each song started, then added up.
	/// </summary>
	private static List<SongTotal> Build(DateTime start, DateTime end)
	{
		var plays = new List<Play>();
		var listeners = new List<(DateTime When, string Source, int Count)>();
		// The loop starts at the first of the start month, so a mid-month start still reads that
		// month's file. For example, 15 Jan to 10 Mar reads Jan, Feb and Mar.
		for (DateTime m = new(start.Year, start.Month, 1); m < end; m = m.AddMonths(1))
		{
			ReadCsv(Path.Combine(Settings.DataFolder, $"played-{m:yyyy-MM}.csv"), f =>
			{
				// Month files run past the range, so each row is checked against start and end.
				// Field 5 is not used.
				if (f.Length >= 7 && DateTime.TryParse(f[0] + " " + f[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) && when >= start && when < end)
					plays.Add(new(when, f[2], f[3], f[4], f[6]));
			});
			ReadCsv(Path.Combine(Settings.DataFolder, $"listeners-{m:yyyy-MM}.csv"), f =>
			{
				// The count is converted to local time so it can be compared with the play times.
				if (f.Length >= 3 && DateTimeOffset.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) && int.TryParse(f[2], out int count))
					listeners.Add((when.LocalDateTime, f[1], count));
			});
		}
		// The listener counts must stay in time order, because ListenersAt stops at the first
		// count past its window.
		listeners.Sort((a, b) => a.When.CompareTo(b.When));

		var totals = new Dictionary<(string, string), SongTotal>();
		foreach (var p in plays)
		{
			// Songs are matched ignoring case. The first play's spelling, album and path are the
			// ones kept.
			var key = (p.Artist.ToLowerInvariant(), p.Title.ToLowerInvariant());
			if (!totals.TryGetValue(key, out var t))
				t = totals[key] = new() { Artist = p.Artist, Title = p.Title, Album = p.Album, Path = p.Path };
			t.Plays++;
			t.Listeners += ListenersAt(listeners, p.When);
			if (p.When < t.First) t.First = p.When;
			if (p.When > t.Last) t.Last = p.When;
		}
		foreach (var t in totals.Values) ReadTags(t);
		return totals.Values.OrderBy(t => t.Artist, StringComparer.CurrentCultureIgnoreCase).ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>
	/// The listeners connected at a moment: for each source, the last count taken from
	/// two minutes before the moment up to thirty seconds after it, added up.
	/// </summary>
	private static int ListenersAt(List<(DateTime When, string Source, int Count)> list, DateTime when)
	{
		var latest = new Dictionary<string, int>();
		foreach (var (w, d, c) in list)
		{
			// For example, with a play at 12:01:00 the window runs from 11:59:00 to 12:01:30, and
			// both ends are included. Counts of 10 at 12:00:00 and 14 at 12:01:30 from one source
			// give 14.
			if (w > when.AddSeconds(30)) break;
			// Later counts overwrite earlier ones per source, so the newest count in the window
			// wins. A source with no count in the window adds nothing.
			if (w >= when.AddMinutes(-2)) latest[d] = c;
		}
		return latest.Values.Sum();
	}

	private static void ReadTags(SongTotal t)
	{
		try
		{
			if (!File.Exists(t.Path)) return;
			using var tags = TagLib.File.Create(t.Path);
			t.Composers = string.Join("; ", tags.Tag.Composers ?? []);
			t.Isrc = tags.Tag.ISRC ?? "";
			t.Label = tags.Tag.Publisher ?? "";
		}
		// The file moving or being locked by another program does not stop the report.
		catch (Exception) { }
	}

	private static void ReadCsv(string path, Action<string[]> row)
	{
		if (!File.Exists(path)) return;
		// A parse error logs the file and keeps the rows already read, and the other files are
		// still used.
		try
		{
			using var tfp = new TextFieldParser(path);
			tfp.SetDelimiters(",");
			tfp.HasFieldsEnclosedInQuotes = true;
			// This skips the header row.
			tfp.ReadFields();
			while (!tfp.EndOfData) { var fields = tfp.ReadFields(); if (fields != null) row(fields); }
		}
		catch (Exception ex) { Log.Write("Licensing report, " + Path.GetFileName(path) + ": " + ex.Message); }
	}

	/// <summary>
	/// Tabs and line breaks are replaced so a value can't split a row or a column.
	/// </summary>
	private static string Tab(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
	private static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

	/// <summary>
	/// One SoundExchange report of use row per song, tab-separated with a header row;
	/// the total performances are the listener totals at its plays.
	/// </summary>
	private static IEnumerable<string> SoundExchange(List<SongTotal> totals, string service)
	{
		yield return "NAME_OF_SERVICE\tTRANSMISSION_CATEGORY\tFEATURED_ARTIST\tSOUND_RECORDING_TITLE\tISRC\tALBUM_TITLE\tMARKETING_LABEL\tACTUAL_TOTAL_PERFORMANCES";
		foreach (var t in totals)
			yield return string.Join("\t",
				Tab(service), "A", Tab(t.Artist), Tab(t.Title), Tab(t.Isrc), Tab(t.Album), Tab(t.Label),
				Math.Max(t.Listeners, 0).ToString(CultureInfo.InvariantCulture));
	}

	/// <summary>
	/// Per song rows for the four performing rights organisations, one CSV for all of
	/// them, with plays, listeners and the range of the report.
	/// </summary>
	private static IEnumerable<string> PerformingRights(List<SongTotal> totals, DateTime start, DateTime end)
	{
		yield return "Title,Artist,Composers,Album,Label,ISRC,Plays,Listeners at plays,First played,Last played,From,To";
		foreach (var t in totals)
			yield return string.Join(",", Q(t.Title), Q(t.Artist), Q(t.Composers), Q(t.Album), Q(t.Label), Q(t.Isrc),
				t.Plays, t.Listeners, t.First.ToString("yyyy-MM-dd HH:mm"), t.Last.ToString("yyyy-MM-dd HH:mm"),
				start.ToString("yyyy-MM-dd"), end.AddDays(-1).ToString("yyyy-MM-dd"));
	}
}
