namespace TalkCaster;

/// <summary>The countdown numbers - spoken recordings of the number of each position in a chart ("number 40", "number 39", ... "number 1").
/// They live in their own folder.</summary>
public static class Countdown
{
	public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TalkCaster", "Countdown numbers");

	/// <summary>The number a file is the recording of, from its name ("40.opus", "Countdown 40 - Take Me On.opus") - 0 if it's not one.</summary>
	public static int NumberOf(string path)
	{
		// The first run of up to three digits counts. "Countdown 40 - Take Me On" gives 40, and
		// "2024" gives 202, which is rejected as over 100.
		var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileNameWithoutExtension(path), @"(\d{1,3})");
		return m.Success && int.TryParse(m.Groups[1].Value, out int n) && n is >= 1 and <= 100 ? n : 0;
	}

	/// <summary>
	/// The added backslash stops a sibling folder whose name starts the same way from counting.
	/// </summary>
	public static bool Is(Track? t) => t != null && t.Path.StartsWith(Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

	/// <summary>The countdown numbers that are recorded, number -> file.</summary>
	public static Dictionary<int, string> Files()
	{
		var numbers = new Dictionary<int, string>();
		try
		{
			if (!Directory.Exists(Folder)) return numbers;
			// Sorted by name, so when two files give the same number, the first one is kept.
			foreach (string file in Directory.EnumerateFiles(Folder).Where(Track.IsAudio).OrderBy(f => f))
			{
				int n = NumberOf(file);
				if (n > 0 && !numbers.ContainsKey(n)) numbers[n] = file;
			}
		}
		catch (Exception ex) { Log.Write("Countdown numbers: " + ex.Message); }
		return numbers;
	}

	/// <summary>Where a number's recording should be recorded to - removing any earlier recording of it, whatever its file type.
	/// One that can't be removed throws, as it would go on winning over the new one.</summary>
	public static string NewPath(int n)
	{
		Directory.CreateDirectory(Folder);
		foreach (var (number, file) in Files())
			if (number == n) File.Delete(file);
		// New recordings are always WAV, whatever type the removed one was.
		return Path.Combine(Folder, $"Number {n}.wav");
	}

	/// <summary>A countdown number as a track - no artist, titled "Countdown number N", so announcing it says "Countdown number 1".</summary>
	public static Track TrackFor(int n, string file)
	{
		Track t = Track.Read(file);
		t.Artist = "";
		t.Title = $"Countdown number {n}";
		return t;
	}
}
