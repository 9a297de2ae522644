/*
 * Loads a top-100 chart from one of a fixed set of web feeds, marks which entries match songs in
 * the user's library, and shows the result in a dialog. The dialog loads a chart when it is first
 * shown and again whenever another chart is picked, and it saves the choice in the settings.
 * Charts.Load fetches and parses the feed, and Charts.MatchLibrary then runs on a background
 * thread and fills each entry's Song. From the dialog the user can search the chart, copy it, or
 * pass the entries to the countdown callback with a song count and a replace flag.
 */
using System.Text.Json;

namespace TalkCaster;

/// <summary>Top-100 charts with no login - Apple Music's chart publisher and the iTunes charts.</summary>
public static class Charts
{
	/// <summary>
	/// AppleMusic selects which JSON layout Load expects: the Apple Music feed or the iTunes RSS
	/// feed.
	/// </summary>
	public sealed record Source(string Name, string Url, bool AppleMusic = false);

	/// <summary>
	/// An empty genre gives the all-music chart; otherwise "/genre=" plus the id is added before
	/// "/json".
	/// </summary>
	static string Itunes(string genre) => Web.Address("https://itunes.apple.com/us/rss/topsongs/limit=100") + (genre.Length > 0 ? "/genre=" + genre : "") + "/json";
	public static readonly Source[] Sources =
	{
		new("Apple Music most played (United States)", Web.Address("https://rss.applemarketingtools.com/api/v2/us/music/most-played/100/songs.json"), AppleMusic: true),
		new("iTunes Top Songs (all music)", Itunes(""), false), new("iTunes Country", Itunes("6"), false), new("iTunes Rock", Itunes("21"), false), new("iTunes Pop", Itunes("14"), false), new("iTunes Hip-Hop and Rap", Itunes("18"), false), new("iTunes R&B and Soul", Itunes("15"), false), new("iTunes Alternative", Itunes("20"), false), new("iTunes Christian and Gospel", Itunes("22"), false), new("iTunes Dance", Itunes("17"), false), new("iTunes Latin", Itunes("12"), false), new("iTunes Electronic", Itunes("7"), false), new("iTunes Blues", Itunes("2"), false), new("iTunes Jazz", Itunes("11"), false), new("iTunes Singer-Songwriter", Itunes("10"), false), new("iTunes Reggae", Itunes("24"), false),
	};

	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

	public static async Task<List<ChartEntry>?> Load(Source source)
	{
		string json = await Http.GetStringAsync(source.Url);
		using var doc = JsonDocument.Parse(json);
		var entries = new List<ChartEntry>();
		// Positions come from array order, so the first result is number 1; missing names become
		// empty strings.
		if (source.AppleMusic)
			foreach (JsonElement e in doc.RootElement.GetProperty("feed").GetProperty("results").EnumerateArray())
				entries.Add(new ChartEntry(entries.Count + 1, e.GetProperty("artistName").GetString() ?? "", e.GetProperty("name").GetString() ?? ""));
		else if (doc.RootElement.GetProperty("feed").TryGetProperty("entry", out JsonElement feed))
			foreach (JsonElement e in feed.EnumerateArray())
				entries.Add(new ChartEntry(entries.Count + 1, e.GetProperty("im:artist").GetProperty("label").GetString() ?? "", e.GetProperty("im:name").GetProperty("label").GetString() ?? ""));
		return entries;
	}

	/// <summary>Mark which chart entries are songs in the library.</summary>
	public static void MatchLibrary(List<ChartEntry> chart, List<Track> library)
	{
		// Groups library tracks by normalized title so that several tracks with the same title all
		// stay candidates; tracks whose title normalizes to empty are left out.
		var byTitle = new Dictionary<string, List<Track>>();
		foreach (Track t in library)
		{
			string key = AutoTag.Normalize(t.Title);
			if (key.Length == 0) continue;
			if (!byTitle.TryGetValue(key, out var list)) byTitle[key] = list = new List<Track>();
			list.Add(t);
		}
		foreach (ChartEntry e in chart)
		{
			// Clears any earlier match, so an entry that no longer matches ends with no song.
			e.Song = null;
			if (!byTitle.TryGetValue(AutoTag.Normalize(e.Title), out var candidates)) continue;
			// Takes the main artist from a credit: "Artist A feat. B" splits at " feat" and gives
			// "Artist A", so a library track tagged only with the main artist can still reach the
			// 0.7 threshold.
			string main = e.Artist.Split(new[] { " & ", ", ", " feat", " Feat", " with ", " x " }, StringSplitOptions.None)[0].Trim();
			// Only tracks whose file exists count; the best of the two similarity scores must be
			// at least 0.7, and the highest-scoring candidate wins.
			e.Song = candidates.Where(t => File.Exists(t.Path)).Select(t => (t, score: Math.Max(AutoTag.Similar(t.Artist, e.Artist), AutoTag.Similar(t.Artist, main)))).Where(x => x.score >= 0.7).OrderByDescending(x => x.score).Select(x => x.t).FirstOrDefault();
		}
	}
}

public sealed class ChartsForm : SimpleDialog
{
	readonly ComboBox _chart;
	readonly TextBox _find, _status;
	readonly ListBox _list;
	readonly NumericUpDown _top;
	readonly CheckBox _replace;
	readonly Settings _s;
	readonly Func<List<Track>> _library;
	readonly Action<List<ChartEntry>, string, int, bool> _makeCountdown;
	List<ChartEntry> _entries = new();

	/// <summary>
	/// Treats no selection (-1) as the first chart.
	/// </summary>
	string ChartName => Charts.Sources[Math.Max(0, _chart.SelectedIndex)].Name;

	public ChartsForm(Settings s, Func<List<Track>> library, Action<List<ChartEntry>, string, int, bool> makeCountdown) : base("Charts and chart positions", 760, 640)
	{
		_s = s; _library = library; _makeCountdown = makeCountdown;
		Add("&Chart", _chart = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 });
		foreach (Charts.Source c in Charts.Sources) _chart.Items.Add(c.Name);
		// A saved chart name that is not found gives -1, which is clamped to the first chart. This
		// runs before the change handler is attached, so it does not trigger a load.
		_chart.SelectedIndex = Math.Clamp(Array.FindIndex(Charts.Sources, c => c.Name == s.LastChart), 0, Charts.Sources.Length - 1);
		Add("&Find a song on the chart (type part of the song or artist, then press Enter)", _find = new TextBox { Width = 420 });
		Add("&Status", _status = new TextBox { Width = 680, ReadOnly = true, BackColor = SystemColors.Window });
		Add("The chart (number 1 first)", _list = new ListBox { Width = 680, Height = 230, HorizontalScrollbar = true });
		Add("Countdown: how many &songs (the countdown plays this number down to number 1)", _top = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 40, Width = 80 });
		Add("", _replace = new CheckBox { Text = "Replace the songs coming up in the playlist (otherwise the countdown goes after the song playing)", AutoSize = true, Checked = true });
		AddButton("&Make the countdown", DialogResult.None, () =>
		{
			if (_entries.Count == 0) { Speak("Load a chart first."); return; }
			// The song count is capped at the number of loaded entries, so a chart with 25 entries
			// and 40 requested gives 25.
			_makeCountdown(_entries, ChartName, (int)Math.Min(_top.Value, _entries.Count), _replace.Checked);
			DialogResult = DialogResult.OK; Close();
		});
		AddButton("Cop&y the chart", DialogResult.None, () =>
		{
			if (_entries.Count == 0) return;
			Clipboard.SetText(ChartName + "\r\n" + string.Join("\r\n", _entries.Select(e => $"{e.Position}. {e.Artist} - {e.Title}")));
			Speak("Chart copied.");
		});
		CancelButton = AddButton("Close", DialogResult.Cancel);

		// Each new pick starts its own load; LoadChart's name check drops any result that arrives
		// after a newer pick.
		_chart.SelectedIndexChanged += async (_, _) => await LoadChart();
		_find.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Find(); e.Handled = e.SuppressKeyPress = true; } };
		Shown += async (_, _) => { _find.Focus(); await LoadChart(); };
	}

	void Speak(string text) => ScreenReader.Speak(this, text, true);

	async Task LoadChart()
	{
		// Saves the choice before loading, so it is kept even if the load fails.
		_s.LastChart = ChartName; _s.Save();
		_status.Text = "Loading " + ChartName + "..."; _list.Items.Clear();
		try
		{
			string name = ChartName;
			List<ChartEntry> entries = await Charts.Load(Charts.Sources[_chart.SelectedIndex]) ?? new();
			// Another chart may have been picked while this one downloaded; its results are
			// dropped so they can't overwrite the newer chart.
			if (name != ChartName) return;
			// Match the library on a background thread - reading tags for thousands of songs would freeze the window.
			List<Track> library = _library();
			await Task.Run(() => Charts.MatchLibrary(entries, library));
			// The same holds for a chart picked during the matching.
			if (name != ChartName) return;
			_entries = entries;
			foreach (ChartEntry e in entries)
				_list.Items.Add($"Number {e.Position}: {e.Artist} - {e.Title}, {(e.Song != null ? "in your library" : "not in your library")}");
			int inLibrary = entries.Count(e => e.Song != null);
			// Keeps the countdown count within the chart's length; the minimum of 1 keeps the
			// range valid for an empty chart.
			_top.Maximum = Math.Max(1, entries.Count);
			_status.Text = $"{ChartName}: {entries.Count} songs, {inLibrary} of them in your library. Number 1 is {entries.FirstOrDefault()?.Artist} - {entries.FirstOrDefault()?.Title}.";
			if (_list.Items.Count > 0) _list.SelectedIndex = 0;
			Speak(_status.Text);
		}
		catch (Exception ex)
		{
			_status.Text = "The chart couldn't be loaded: " + ex.Message;
			Speak(_status.Text);
		}
	}

	void Find()
	{
		string[] words = _find.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0 || _entries.Count == 0) return;
		// Every typed word must appear, ignoring case, somewhere in "artist title", so "swift
		// love" finds a title containing "Love" by an artist containing "Swift".
		List<ChartEntry> found = _entries.Where(e => words.All(w => (e.Artist + " " + e.Title).Contains(w, StringComparison.CurrentCultureIgnoreCase))).ToList();
		if (found.Count == 0)
		{
			_status.Text = $"\"{_find.Text}\" isn't on {ChartName}.";
			Speak(_status.Text);
			return;
		}
		// Announces at most five matches and then says how many more there are.
		_status.Text = string.Join(" ", found.Take(5).Select(e => $"{e.Title} by {e.Artist} is number {e.Position} on {ChartName}.")) + (found.Count > 5 ? $" {found.Count - 5} more." : "");
		// List rows are added in entry order and positions run from 1, so position n is at row n -
		// 1.
		_list.SelectedIndex = found[0].Position - 1;
		Speak(_status.Text);
	}
}
