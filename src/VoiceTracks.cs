/*
 * Records microphone voice tracks into a fixed folder under the user's documents and offers a
 * dialog for taking them. VoiceTracks names new WAV files and recognises existing ones by path.
 * MicRecorder owns a WASAPI capture and a WAV writer for the length of one take. VoiceTrackForm
 * moves each take through Record, an optional eight-second headphone lead-in of the previous song,
 * StartRecording and StopRecording. The form keeps one current file in _file, deletes it before
 * each new take and on any close not ended by Keep it, and publishes it as RecordedFile only on
 * Keep it.
 */
namespace TalkCaster;

public static class VoiceTracks
{
    /// <summary>Where recorded voice tracks are kept.</summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "TalkCaster", "Voice tracks");

    /// <summary>
    /// Matches by folder prefix, ignoring case; the separator is appended so a sibling folder such
    /// as "Voice tracks old" does not count.
    /// </summary>
    public static bool Is(Track? t) => t != null && t.Path.StartsWith(Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>A new file name in the voice track folder, named for the time and the song it follows.</summary>
    public static string NewPath(string after)
    {
        Directory.CreateDirectory(Folder);
        // tt adds the current culture's AM/PM designator, and the seconds keep names taken within
        // the same minute distinct.
        var name = $"Voice track {DateTime.Now:yyyy-MM-dd h.mm.ss tt}";
        // Splitting on invalid file-name characters and joining the pieces drops those characters:
        // "AC/DC: Song" becomes "ACDC Song".
        if (after.Length > 0) name += " after " + string.Concat(after.Split(Path.GetInvalidFileNameChars())).Trim();
        // The name is cut before the extension is added, so the part before ".wav" is at most 120
        // characters.
        if (name.Length > 120) name = name[..120];
        return Path.Combine(Folder, name + ".wav");
    }
}

/// <summary>
/// Records the microphone to a WAV file.
/// </summary>
public sealed class MicRecorder : IDisposable
{
    private readonly NAudio.CoreAudioApi.WasapiCapture _capture;
    private readonly NAudio.Wave.WaveFileWriter _writer;
    /// <summary>
    /// Set when the object is built, just before capture starts; StopRecording uses it for the
    /// length it shows.
    /// </summary>
    public DateTime Since { get; } = DateTime.Now;

    public MicRecorder(string deviceId, string path)
    {
        NAudio.CoreAudioApi.MMDevice? dev = null;
        using (var en = new NAudio.CoreAudioApi.MMDeviceEnumerator())
        {
            if (!string.IsNullOrEmpty(deviceId))
                try
                {
                    // An unknown id throws and an inactive device is dropped, and both cases fall
                    // back to the default communications capture endpoint.
                    dev = en.GetDevice(deviceId);
                    if (dev.State != NAudio.CoreAudioApi.DeviceState.Active) dev = null;
                }
                catch (Exception) { dev = null; }
            dev ??= en.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
        }
        // Event-driven capture with a 20 ms buffer; the writer takes the device's own format, so
        // no conversion is done.
        _capture = new NAudio.CoreAudioApi.WasapiCapture(dev, true, 20);
        // A failed start lets go of the device and the file, so the file can be deleted.
        try { _writer = new NAudio.Wave.WaveFileWriter(path, _capture.WaveFormat); }
        catch (Exception) { _capture.Dispose(); throw; }
        _capture.DataAvailable += (_, e) =>
        {
            // DataAvailable arrives on the capture thread, and locking on the writer keeps a write
            // from running while Dispose closes it.
            lock (_writer) _writer.Write(e.Buffer, 0, e.BytesRecorded);
        };
        // Dispose here stops capture, releases the device and closes the writer, leaving a
        // header-only file that the caller can delete.
        try { _capture.StartRecording(); }
        catch (Exception) { Dispose(); throw; }
    }

    public void Dispose()
    {
        // StopRecording can throw when capture never started or has already stopped, and the
        // device is disposed either way.
        try { _capture.StopRecording(); } catch (Exception) { }
        _capture.Dispose();
        // Closing the writer finalises the WAV header with the recorded length.
        lock (_writer) _writer.Dispose();
    }
}

/// <summary>
/// Lets a host record a voice track about the next song. The lead-in plays the end of the previous
/// song in the headphones first, so the host knows where to begin and how to lead into the new song.
/// </summary>
public sealed class VoiceTrackForm : SimpleDialog
{
    private readonly Settings _s;
    private readonly Track? _before, _after;
    private MicRecorder? _rec;
    private readonly CuePlayer _cue = new();
    private readonly System.Windows.Forms.Button _record = new() { Text = "&Record", AutoSize = true };
    private readonly System.Windows.Forms.Button _listen = new() { Text = "&Listen in the headphones", AutoSize = true, Enabled = false };
    private readonly System.Windows.Forms.CheckBox _lead = new()
    {
        Text = "&Play the end of the song before in the headphones first, then start recording",
        AutoSize = true,
        Checked = true,
    };
    private readonly System.Windows.Forms.Label _state = new() { AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly System.Windows.Forms.CheckBox _nextSong = new()
    {
        Text = "Play the &next song in my headphones while I record",
        AccessibleName = "Play the next song in my headphones while I record",
        AutoSize = true,
    };
    public string RecordedFile { get; private set; } = "";
    private string _file = "";
    /// <summary>
    /// Eight seconds, matching the length of the lead-in played from the end of the previous song.
    /// </summary>
    private readonly System.Windows.Forms.Timer _leadTimer = new() { Interval = 8000 };

    public VoiceTrackForm(Settings s, Track? before, Track? after) : base("Record a voice track", 620, 380)
    {
        _s = s;
        _before = before;
        _after = after;
        Body.Controls.Add(new System.Windows.Forms.Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Text = "This voice track introduces " + (after?.Display ?? "the selected song") + "."
                + (before != null ? " The previous song is " + before.Display + "." : ""),
        });
        _lead.AccessibleName = "Play the end of the previous song in headphones before recording";
        // Without a previous song there is nothing to lead in from.
        _lead.Enabled = before != null;
        Add("", _lead);
        // Not offered when the next item is itself a voice track.
        _nextSong.Enabled = after != null && !VoiceTracks.Is(after);
        Add("", _nextSong);
        Add("", _state);
        var row = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true };
        row.Controls.AddRange(new System.Windows.Forms.Control[] { _record, _listen });
        Body.Controls.Add(row);
        _record.Click += (_, _) => Record();
        _listen.Click += (_, _) =>
        {
            try
            {
                _cue.Play(_file, _s.CueDevice);
                ScreenReader.Speak(this, "Playing in the headphones.", false);
            }
            catch (Exception ex)
            {
                Error(ex.Message);
            }
        };
        // When the lead-in ends, the headphone cue stops before the microphone opens.
        _leadTimer.Tick += (_, _) =>
        {
            _leadTimer.Stop();
            _cue.Stop();
            StartRecording();
        };
        _state.Text = "Press Alt+R to record. Press it again to stop.";
        // DialogResult None keeps the button from closing the form, so the handler can check that
        // a take exists first.
        var keep = AddButton("&Keep it", System.Windows.Forms.DialogResult.None);
        var cancel = AddButton("Cancel", System.Windows.Forms.DialogResult.Cancel);
        keep.Click += (_, _) =>
        {
            StopRecording();
            if (_file.Length == 0 || !File.Exists(_file))
            {
                Error("Record the voice track first.");
                return;
            }
            RecordedFile = _file;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        };
        CancelButton = cancel;
        // Runs on every close, including Cancel and the window's close box; a running recording is
        // stopped first so its file is released, then any take not kept is deleted.
        FormClosed += (_, _) =>
        {
            _leadTimer.Dispose();
            StopRecording();
            _cue.Dispose();
            if (DialogResult != System.Windows.Forms.DialogResult.OK && _file.Length > 0)
                try { File.Delete(_file); }
                catch (Exception) { }
        };
    }

    private void Record()
    {
        // A second press during the lead-in or a recording stops whichever is running;
        // StopRecording only resets the button text when no recording was open.
        if (_rec != null || _leadTimer.Enabled)
        {
            _leadTimer.Stop();
            _cue.Stop();
            StopRecording();
            return;
        }
        // Each new take replaces the previous one, and a failed delete is ignored.
        if (_file.Length > 0) try { File.Delete(_file); } catch (Exception) { }
        if (_lead.Checked && _before != null && File.Exists(_before.Path))
        {
            try
            {
                // The third argument is the duration less eight seconds; with an unknown duration
                // three minutes is assumed, giving 2:52.
                var length = _before.Duration > TimeSpan.Zero ? _before.Duration : TimeSpan.FromMinutes(3);
                _cue.Play(_before.Path, _s.CueDevice, length - TimeSpan.FromSeconds(8));
                _record.Text = "Stop (&R)";
                _state.Text = "Playing the last 8 seconds of the song before. Recording starts when it ends.";
                ScreenReader.Speak(this, _state.Text, false);
                _leadTimer.Start();
                return;
            }
            catch (Exception ex)
            {
                // Any lead-in failure is logged, and the take starts at once without it.
                Log.Write("Voice track lead-in: " + ex.Message);
                // fall through and just record
            }
        }
        StartRecording();
    }

    private void StartRecording()
    {
        try
        {
            // The file is named after the previous song, since the track follows it.
            _file = VoiceTracks.NewPath(_before?.Display ?? "");
            _rec = new MicRecorder(_s.MicDevice, _file);
            _record.Text = "Stop (&R)";
            _state.Text = "Recording. Press Alt+R to stop.";
            // The next-song cue is optional: if it fails, recording goes on and the state line
            // says so.
            if (_nextSong.Checked && _after != null)
            {
                try
                {
                    _cue.Play(_after.Path, _s.CueDevice);
                }
                catch (Exception ex)
                {
                    Log.Write("Voice track next-song cue: " + ex.Message);
                    _state.Text = "Recording. The next song could not play in the headphones. Press Alt+R to stop.";
                }
            }
            ScreenReader.Speak(this, "Recording.", false);
        }
        catch (Exception ex)
        {
            // The recorder constructor cleans up after itself, so only the field needs resetting.
            _rec = null;
            Error("The microphone could not start: " + ex.Message);
        }
    }

    private void StopRecording()
    {
        if (_rec == null)
        {
            _record.Text = "&Record";
            return;
        }
        _cue.Stop();
        // Measured by wall clock from construction, not from the samples written.
        var took = DateTime.Now - _rec.Since;
        _rec.Dispose();
        _rec = null;
        _record.Text = "Record again (&R)";
        // Listen plays _file, which is complete only once a take has been stopped.
        _listen.Enabled = true;
        _state.Text = "Recorded " + Track.FormatTime(took) + ". Listen to it, record again, or press Alt+K to keep it.";
        ScreenReader.Speak(this, _state.Text, false);
    }

}
