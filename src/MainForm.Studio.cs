/*
 * Runs the studio's controls from one partial form class: the play, next, stop and pause keys, the
 * automation sources and switches, the status and on-air text, the encoders' streamers, recording,
 * the microphone and the on-air sound processing. Each encoder in _settings.Encoders gets a
 * Streamer kept in _streamers, with _feed rebuilt as an array of its values whenever that
 * dictionary changes. Streamer changes come back through OnEncoderChanged into OnStreamState,
 * which opens an on-air session on the first OnAir and closes it once every streamer is Off,
 * starting or stopping automatic recording and live mode. Settings are saved right after each
 * change, and most actions end with UpdateStatus or UpdateOnAir so the shown text follows the new
 * state.
 */
using System.Diagnostics;

namespace TalkCaster;

/// <summary>The streaming studio.</summary>
public sealed partial class MainForm : Form, IRemoteHost
{
    /// <summary>
    /// Replaces the automation sources with the picked saved set, using what Copy returns rather
    /// than the stored entry itself, then recounts and announces how many songs the new sources
    /// hold.
    /// </summary>
    private void UseSavedSet()
    {
        if (_settings.SavedSets.Count == 0)
        {
            Say("There are no saved sets yet. In Automation sources, use Save as a set.", true);
            return;
        }
        using PickForm picker = new("Use a saved set", _settings.SavedSets.Select(x => $"{x.Name}: {x.Sources.Count} {(x.Sources.Count == 1 ? "source" : "sources")}"));
        // A cancelled dialog or a negative Index leaves the settings untouched.
        if (picker.ShowDialog(this) != DialogResult.OK || picker.Index < 0)
        {
            return;
        }
        SourceSet set = _settings.SavedSets[picker.Index].Copy();
        _settings.AutomationSources = set;
        // Queued automation is removed before saving, and the rotation is invalidated before the
        // list refresh, the status and the Count in the message read it.
        RemoveQueuedAutomation();
        _settings.Save();
        _rotation.Invalidate();
        RefreshList();
        UpdateStatus();
        Say($"Automation now plays from {set.Name}: {_rotation.Count(set):N0} songs.", false);
    }

    // Adds the chosen songs (or the folder, artist or whatever else the user picked for them) to the automation sources, skipping what's already there.
    public void AddToAutomation(IWin32Window owner, List<Track> chosen)
    {
        // A null answer from the question ends the method with nothing changed or saved.
        AutoSource? what = SourceSetForm.AskWhat(owner, chosen);
        if (what is null)
        {
            return;
        }
        // The "*songs*" answer means the songs themselves, so each chosen track becomes its own
        // source. Any other answer is added as a single source.
        List<AutoSource> sources = what.Path == "*songs*" ? chosen.Select(AutoSource.ForSong).ToList() : [what];
        int added = 0;
        AutoSource? first = null;
        foreach (AutoSource source in sources)
        {
            // Same() is checked against the sources as they grow, so a chosen item that repeats
            // one added earlier in this loop is skipped too.
            if (!_settings.AutomationSources.Sources.Any(x => x.Same(source)))
            {
                _settings.AutomationSources.Sources.Add(source);
                // Only the first added source is kept, for naming it when exactly one was added.
                // More than one can only be added on the songs path, so the "N songs" wording
                // fits. For example, three chosen songs with one already present give added = 2
                // and "2 songs".
                first ??= source;
                added++;
            }
        }
        // Saved and invalidated even when nothing was added.
        _settings.Save();
        _rotation.Invalidate();
        UpdateStatus();
        string said = added != 0
            ? $"Added to automation: {(added == 1 ? first!.ToString() : added + " songs")}. {_rotation.Count(_settings.AutomationSources):N0} songs in the automation sources."
            : "That's already in the automation sources.";
        // Speaks through the owner rather than Say, so the cast requires owner to be a Control, or
        // it throws.
        ScreenReader.Speak((Control)owner, said, false);
    }

    /// <summary>
    /// The checks run in order: a paused engine resumes, a loaded deck means already playing, and
    /// with no next playlist song and no automation to fill in there is nothing to start.
    /// </summary>
    private void PlayKey()
    {
        if (_engine.Paused)
        {
            _engine.Resume();
            Say("Playing.", false);
            UpdateStatus();
            return;
        }
        if (_deck is not null)
        {
            Say("Already playing. Press F6 for the next song.", false);
            return;
        }
        if (NextIndex() < 0 && !AutomationFills)
        {
            Say((_settings.Automation ? "Nothing to play. " : "The playlist is empty. ") + AddSomething, true);
            return;
        }
        // StartNext with no fade. A false result means candidates existed but their files weren't
        // found.
        if (!StartNext(0, false))
        {
            Say("There's nothing to play. The songs weren't found. " + AddSomething, false);
        }
    }

    /// <summary>
    /// With nothing loaded this acts as the play key. Otherwise the next song fades in over at
    /// least 0.3: a Fade of 0 gives 0.3, a Fade of 2 gives 2.
    /// </summary>
    private void NextKey()
    {
        if (_deck is null)
        {
            PlayKey();
            return;
        }
        if (!StartNext(Math.Max(Fade, 0.3), false))
        {
            Say("There's no next song.", false);
        }
    }

    /// <summary>
    /// A paused engine counts as playing here, so stop also works from pause. _deck is cleared
    /// before the engine stops, and the list is refreshed last.
    /// </summary>
    private void StopKey()
    {
        if (_deck is null && !_engine.Paused)
        {
            Say("Nothing is playing.", false);
            return;
        }
        _deck = null;
        _engine.Stop(1);
        Say("Stopped.", false);
        UpdateStatus();
        RefreshList();
    }

    /// <summary>
    /// Pause toggles: a paused engine resumes, a playing deck pauses, and the status is updated in
    /// every case.
    /// </summary>
    private void PauseKey()
    {
        if (_engine.Paused)
        {
            _engine.Resume();
            Say("Playing.", false);
        }
        else if (_deck is not null)
        {
            _engine.Pause();
            Say("Paused.", false);
        }
        else
        {
            Say("Nothing is playing.", false);
        }
        UpdateStatus();
    }

    /// <summary>
    /// Checks that the row is in range and that the file exists before starting it.
    /// </summary>
    private void PlaySelected()
    {
        int row = FocusedRow;
        if (row < 0 || row >= _list.Count)
        {
            Say("No song is selected.", false);
            return;
        }
        if (!File.Exists(_list[row].Path))
        {
            Say("That file was not found. Is the drive plugged in?", false);
            return;
        }
        // Fade is used when it is above 0, otherwise 0.3. Unlike NextKey, a small Fade such as 0.2
        // stays 0.2 here.
        StartIndex(row, Fade > 0 ? Fade : 0.3, false);
    }

    /// <summary>
    /// Keeps the toolbar box and the menu item in step with the saved setting. speak is false for
    /// calls that aren't the user's own.
    /// </summary>
    private void SetAutomation(bool on, bool speak = false)
    {
        _settings.Automation = on;
        _settings.Save();
        _automation.Checked = _automationItem.Checked = on;
        ShowLiveItem();
        if (speak)
        {
            Say(on ? "Automation on." : "Automation off. Songs stop at the end.", false);
        }
    }

    // Turning automation on by hand also starts playing when nothing is playing yet.
    private void UserSetAutomation(bool on)
    {
        SetAutomation(on, true);
        // Nothing starts when automation was turned off, a deck is loaded, the engine is paused,
        // or live mode is on.
        if (!on || _deck is not null || _engine.Paused || _live)
        {
            return;
        }
        if (NextIndex() < 0 && !AutomationFills)
        {
            Say("Nothing to play yet. " + AddSomething, false);
            return;
        }
        // Getting here with no playlist song left means automation would have to fill in, which
        // can't happen until the library has loaded.
        if (!_library.Loaded && NextIndex() < 0)
        {
            Say("The library is still loading. Press F5 in a moment.", false);
            return;
        }
        if (!StartNext(0, false))
        {
            Say("There's nothing to play. " + AddSomething, false);
        }
    }

    /// <summary>
    /// Mirrors SetAutomation for the schedule switch.
    /// </summary>
    private void SetRunSchedule(bool on, bool speak = false)
    {
        _settings.RunSchedule = on;
        _settings.Save();
        _runSchedule.Checked = _scheduleItem.Checked = on;
        ShowLiveItem();
        if (speak)
        {
            Say(on ? "The schedule will run." : "The schedule is off.", false);
        }
    }

    private void UpdateStatus()
    {
        // _deck is read once into a local, so both parts of the now-playing text describe the same
        // deck.
        Deck? deck = _deck;
        _nowPlaying.Text = deck is null ? (_engine.Paused ? "Paused" : "Nothing") : (_engine.Paused ? "Paused: " : "") + deck.Track.Display;
        int target = NextIndex();
        // The next line picks, in order: the next playlist row. Otherwise, with RandomFromLibrary
        // and automation sources, the sources with their count, noting when automation is off.
        // Otherwise, with RandomFromLibrary but no sources, a hint to add some. Otherwise, the
        // playlist ends.
        _next.Text = target >= 0 ? _list[target].ToString()
            : _settings.WhenListEnds == ListEndAction.RandomFromLibrary && HaveAutomationSources
            ? "A song from the automation sources" + AutomationCountText() + (_settings.Automation ? "" : ", when automation is on")
            : _settings.WhenListEnds == ListEndAction.RandomFromLibrary
            ? "Nothing. No automation sources: add some with Control+Shift+A"
            : "Nothing (the playlist ends)";
        UpdateTimes();
    }

    private void UpdateOnAir()
    {
        string summary = EncoderSummary();
        // Trailing dots and spaces are trimmed first, so "...press F9 to connect." becomes
        // "...press F9 to connect. Microphone off." rather than doubling the dot. A text like
        // "Connecting to x" also gets a dot this way.
        summary = summary.TrimEnd('.', ' ') + (_engine.Bus.MicOn ? ". Microphone on." : ". Microphone off.")
            + (_engine.Bus.LineOn ? " Line in on." : "") + GateText();
        if (_recorder.Recording)
        {
            summary += $" Recording {_recorder.ShowName} for {Track.FormatTime(DateTime.Now - _recorder.Since)}.";
        }
        if (_live)
        {
            summary += " Live mode.";
        }
        // A running DSP that has names takes precedence. Otherwise the configured mode is
        // described, and Winamp mode with enabled plugins but no working DSP is reported as not
        // working.
        if (_dsp is { Dead: false, Names.Length: > 0 } dsp)
        {
            summary += " DSP: " + dsp.Names + ".";
        }
        else if (_settings.EffectiveProcessing == ProcessingMode.BuiltIn)
        {
            summary += " Built-in processing: Radio preset.";
        }
        else if (_settings.EffectiveProcessing == ProcessingMode.FmRadio)
        {
            summary += " FM radio sound: " + _settings.Fm.DisplayName + ".";
        }
        else if (_settings.EffectiveProcessing == ProcessingMode.Winamp && _settings.DspPlugins.Any(p => p.Enabled))
        {
            summary += " DSP plugins not working.";
        }
        // Assigned only when different, so an unchanged summary leaves the control alone.
        if (_onAir.Text != summary)
        {
            _onAir.Text = summary;
        }
        // The encoder picks are refilled on every call, even when the text didn't change.
        FillEncoderPicks();
    }

    /// <summary>
    /// Empty when there is no stored result or its Count is null. Otherwise ", 1 listener" or ", 12
    /// listeners".
    /// </summary>
    private string ListenerText(BroadcastSettings e) => _listenerCounts.TryGetValue(e, out Listeners.Result? r) && r.Count is int n ? $", {n} {(n == 1 ? "listener" : "listeners")}" : "";

    // Asks the servers of the encoders on the air (or, when asked by the user with none on the air, of every encoder that's set up) for their listener counts, all at the same time.
    private async void RefreshListeners(bool say = false)
    {
        // _countingListeners keeps a second request from starting while one is still awaiting the
        // servers.
        if (_countingListeners)
        {
            if (say)
            {
                Say("Still asking the servers for the listener count.", false);
            }
            return;
        }
        // Only encoders on the air are asked automatically. A spoken request falls back to every
        // set-up encoder when none is on the air.
        List<BroadcastSettings> targets = _settings.Encoders.Where(e => StateOf(e) == StreamState.OnAir).ToList();
        if (say && targets.Count == 0)
        {
            targets = _settings.Encoders.Where(e => e.IsSetUp).ToList();
        }
        if (targets.Count == 0)
        {
            if (say)
            {
                Say("There are no encoders yet.", true);
            }
            return;
        }
        _countingListeners = true;
        try
        {
            // Each request gets e.Clone() rather than the listed entry. Task.WhenAll returns
            // results in the order of targets, so results[i] belongs to targets[i].
            Listeners.Result[] results = await Task.WhenAll(targets.Select(e => Listeners.GetAsync(e.Clone())));
            for (int i = 0; i < targets.Count; i++)
            {
                // Every answer is stored for the display, but a count goes into the history only
                // if that encoder is still on the air once the answers arrive.
                _listenerCounts[targets[i]] = results[i];
                if (StateOf(targets[i]) == StreamState.OnAir && results[i].Count is int c)
                {
                    HistoryReports.SaveListenerCount(targets[i].Name, c);
                }
            }
            UpdateOnAir();
            if (!say)
            {
                return;
            }
            if (targets.Count == 1)
            {
                Say(ListenerCountText(targets[0], results[0]), true);
                return;
            }
            List<string> parts = targets.Select((e, i) => e.Name + ": " + ListenerCountText(e, results[i])).ToList();
            // Unknown counts are left out of the total: results of 3, unknown and 5 give "8
            // listeners in all".
            int total = results.Where(r => r.Count is not null).Sum(r => r.Count!.Value);
            Say($"{total} {(total == 1 ? "listener" : "listeners")} in all. " + string.Join(". ", parts), true);
        }
        finally
        {
            // Cleared in finally, so a failed request doesn't block later ones.
            _countingListeners = false;
        }
    }

    /// <summary>
    /// An encoder with no streamer counts as Off.
    /// </summary>
    private StreamState StateOf(BroadcastSettings e) => _streamers.TryGetValue(e, out Streamer? s) ? s.State : StreamState.Off;

    // One encoder's own situation, for the Encoders list and the speech.
    private string EncoderStatus(BroadcastSettings e)
    {
        if (!_streamers.TryGetValue(e, out Streamer? s))
        {
            return "Not connected";
        }
        switch (s.State)
        {
            case StreamState.OnAir:
                return "On the air for " + Track.FormatTime(DateTime.Now - s.OnAirSince) + ListenerText(e);
            case StreamState.Connecting:
                return "Connecting";
            case StreamState.Reconnecting:
                // TrimEnd drops the trailing space when LastError is empty.
                return ("Off the air, trying again. " + s.LastError).TrimEnd();
            default:
                return "Not connected" + (s.LastError.Length > 0 ? ". Last problem: " + s.LastError : "");
        }
    }

    // The summary for the Broadcast field: names the encoders by their state.
    private string EncoderSummary()
    {
        // With one encoder the summary names its address. With several it groups encoder names by
        // state.
        List<BroadcastSettings> list = _settings.Encoders;
        if (list.Count == 0)
        {
            return "No encoders. Choose Encoders in the Broadcast menu to add one or import Studio's.";
        }
        if (list.Count == 1)
        {
            BroadcastSettings e = list[0];
            _streamers.TryGetValue(e, out Streamer? s);
            // The s! uses hold because StateOf returns Off whenever there is no streamer, so any
            // other state means one was found.
            return StateOf(e) switch
            {
                StreamState.OnAir => $"On the air at {e.Where} for {Track.FormatTime(DateTime.Now - s!.OnAirSince)}{ListenerText(e)}",
                StreamState.Connecting => "Connecting to " + e.Where,
                StreamState.Reconnecting => "Off the air, trying again. " + s!.LastError,
                _ => "Not connected. Press F9 to connect." + (s?.LastError.Length > 0 ? " Last problem: " + s.LastError : ""),
            };
        }

        List<string> parts = new();
        // Adds a "verb: a, b" part only when the group has names, so empty states aren't spoken.
        void group(string verb, IEnumerable<string> names)
        {
            List<string> l = names.ToList();
            if (l.Count > 0)
            {
                parts.Add(verb + ": " + string.Join(", ", l));
            }
        }
        group("On the air", list.Where(e => StateOf(e) == StreamState.OnAir).Select(e => e.Name + ListenerText(e)));
        group("Connecting", list.Where(e => StateOf(e) == StreamState.Connecting).Select(e => e.Name));
        // Indexing _streamers is safe here because Reconnecting implies a streamer.
        group("Trying again", list.Where(e => StateOf(e) == StreamState.Reconnecting).Select(e => e.Name + " (" + _streamers[e].LastError + ")"));
        List<BroadcastSettings> off = list.Where(e => StateOf(e) == StreamState.Off).ToList();
        // When every encoder is Off, a hint replaces the grouped text.
        if (off.Count == list.Count)
        {
            return "Not connected. Highlight an encoder in the Encoders list (Alt+E) and press F9 to connect it.";
        }
        group("Not connected", off.Select(static e => e.Name));
        // For example "On the air: Main, 3 listeners. Not connected: Backup."
        return string.Join(". ", parts) + ".";
    }

    // Each encoder keeps its own streamer for as long as it's on the list, on the air or off it.
    private Streamer StreamerFor(BroadcastSettings e)
    {
        // Streamers are created on first use and reused after that.
        if (_streamers.TryGetValue(e, out Streamer? existing))
        {
            return existing;
        }
        // The current synchronization context is passed in, with a new
        // WindowsFormsSynchronizationContext when the calling thread has none.
        Streamer s = new(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
        s.Changed += (state, say) => OnEncoderChanged(e, state, say);
        _streamers[e] = s;
        // _feed is rebuilt as a fresh array whenever the dictionary gains or loses a streamer.
        _feed = _streamers.Values.ToArray();
        return s;
    }

    private void StartEncoder(BroadcastSettings e)
    {
        Streamer s = StreamerFor(e);
        // The streamer starts with a clone of the settings, and then gets the current song's title
        // if a deck is playing.
        s.Start(e.Clone());
        if (_deck is not null)
        {
            s.SetTitle(_deck.Track.Display);
        }
    }

    /// <summary>
    /// Any state other than Off is stopped, so F-key toggling also cancels a connection or
    /// reconnection attempt.
    /// </summary>
    private void ToggleEncoder(BroadcastSettings e)
    {
        if (StateOf(e) != StreamState.Off)
        {
            StreamerFor(e).Stop(false);
            Say(e.Name + " disconnected.", true);
        }
        else if (!e.IsSetUp)
        {
            Say(e.Name + " isn't set up. Press Alt+H to change it.", true);
        }
        else
        {
            StartEncoder(e);
        }
        UpdateOnAir();
    }

    // An encoder left the list, on or off: stop its streamer and let go.
    private void EncoderRemoved(BroadcastSettings e)
    {
        // Encoders that never had a streamer have nothing to release.
        if (!_streamers.Remove(e, out Streamer? s))
        {
            return;
        }
        _feed = _streamers.Values.ToArray();
        s.Dispose();
        // Reporting Off with empty speech runs the end-of-session check without announcing
        // anything.
        OnEncoderChanged(e, StreamState.Off, "");
    }

    // An encoder reported a change: speak the line the streamer built, unless it's one of several and it's only connecting.
    private void OnEncoderChanged(BroadcastSettings e, StreamState state, string say)
    {
        // With several encoders each spoken line is prefixed with the encoder's name, and
        // connecting lines stay silent.
        bool several = _settings.Encoders.Count > 1;
        if (say.Length > 0 && (!several || state != StreamState.Connecting))
        {
            Say(several ? e.Name + ": " + say : say, true);
        }
        OnStreamState(e, state);
        UpdateOnAir();
    }

    /// <summary>
    /// The first encoder to reach OnAir opens the session. Later ones, while it's open, don't start
    /// another recording or change live mode.
    /// </summary>
    private void OnStreamState(BroadcastSettings e, StreamState state)
    {
        if (state == StreamState.OnAir && !_onAirSession)
        {
            _onAirSession = true;
            _listenerTick = 250;
            if (_settings.RecordWhenOnAir && !_recorder.Recording)
            {
                // Recording starts automatic, named from the station of the encoder that went on
                // the air.
                StartRecording(true, ShowNameForRecording(e));
            }
            if (e.LiveModeOnAir && !_live)
            {
                SetLive(true, true);
            }
        }
        // The show isn't over while any encoder is still on the air or still trying to get back on the air; only when the last one is off.
        if (_onAirSession && _streamers.Values.All(s => s.State == StreamState.Off))
        {
            _onAirSession = false;
            // Only live mode that was turned on automatically is turned off, and only an automatic
            // recording is stopped; ones the user started keep going.
            if (_live && _liveAutomatic)
            {
                SetLive(false, false);
            }
            if (_recorder.Recording && _recorder.Automatic)
            {
                StopRecording(true);
            }
        }
    }

    // The encoder that's on the air right now, or none while they're all connecting or off.
    private BroadcastSettings? OnAirEncoder() => _settings.Encoders.FirstOrDefault(e => StateOf(e) == StreamState.OnAir);

    /// <summary>
    /// The name comes from the given or on-air encoder's station name, then the first non-blank
    /// station name, then LastShowName, and finally "My show".
    /// </summary>
    private string ShowNameForRecording(BroadcastSettings? e = null)
    {
        string name = (e ?? OnAirEncoder())?.StationName.Trim() ?? "";
        if (name.Length == 0)
        {
            name = _settings.Encoders.Select(x => x.StationName.Trim()).FirstOrDefault(x => x.Length > 0) ?? "";
        }
        if (name.Length == 0)
        {
            name = _settings.LastShowName.Trim();
        }
        return name.Length != 0 ? name : "My show";
    }

    /// <summary>
    /// Stops a recording in progress. Otherwise it uses the on-air station's name, or asks for a
    /// show name and remembers it.
    /// </summary>
    private void RecordKey()
    {
        if (_recorder.Recording)
        {
            StopRecording(true);
            return;
        }
        string name;
        BroadcastSettings? onAir = OnAirEncoder();
        if (onAir is not null && onAir.StationName.Trim().Length > 0)
        {
            name = onAir.StationName.Trim();
        }
        else
        {
            using InputForm asker = new("Record a show", "&Show name (recordings go in a folder with this name)", _settings.LastShowName.Length > 0 ? _settings.LastShowName : ShowNameForRecording());
            if (asker.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // A blank answer becomes "My show"; otherwise the answer is trimmed.
            name = string.IsNullOrWhiteSpace(asker.Value) ? "My show" : asker.Value.Trim();
            _settings.LastShowName = name;
            _settings.Save();
        }
        StartRecording(false, name);
    }

    /// <summary>
    /// Failures to start are logged and spoken instead of thrown. The on-air text is refreshed
    /// either way.
    /// </summary>
    private void StartRecording(bool automatic, string? name = null)
    {
        name ??= ShowNameForRecording();
        try
        {
            // The station name passed is the on-air encoder's, else the first encoder's, else
            // empty.
            _recorder.Start(_settings.RecordingRoot, name, _settings.RecordBitrate, automatic, (OnAirEncoder()?.StationName ?? _settings.Encoders.FirstOrDefault()?.StationName) ?? "");
            Say("Recording " + name + ".", !automatic);
            Log.Write("Recording to " + _recorder.FilePath);
        }
        catch (Exception ex)
        {
            Log.Write("Recording could not start: " + ex);
            Say("Recording could not start: " + ex.Message, true);
        }
        UpdateOnAir();
    }

    private void StopRecording(bool say)
    {
        // Returns only when it isn't recording and has no file path, so a recorder holding a path
        // still gets Stop.
        if (!_recorder.Recording && _recorder.FilePath.Length == 0)
        {
            return;
        }
        // The length is measured before Stop is called.
        TimeSpan length = DateTime.Now - _recorder.Since;
        string file = _recorder.Stop();
        // Nothing is spoken when Stop returns an empty name.
        if (file.Length > 0 && say)
        {
            Say($"Recording saved, {Track.FormatTime(length)} long: {Path.GetFileNameWithoutExtension(file)}.", true);
        }
        UpdateOnAir();
    }

    private void OpenRecordings()
    {
        try
        {
            // The folder is created first so Explorer has something to open. The quotes keep paths
            // with spaces whole.
            Directory.CreateDirectory(_settings.RecordingRoot);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _settings.RecordingRoot + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Say("The recordings folder could not be opened: " + ex.Message, false);
        }
    }

    // The encoder for the encoder list's selected row, or none while there are none or none is selected.
    private BroadcastSettings? HighlightedEncoder()
    {
        // A lone encoder counts as highlighted even with no row selected.
        if (_settings.Encoders.Count == 1)
        {
            return _settings.Encoders[0];
        }
        int at = _encoderList.SelectedIndex;
        // Out-of-range selections give null as well as -1.
        if (at < 0 || at >= _settings.Encoders.Count)
        {
            return null;
        }
        return _settings.Encoders[at];
    }

    // Connects the highlighted encoder, so the command says which one it acted on while more than one is listed.
    private void ConnectKey()
    {
        if (_settings.Encoders.Count == 0)
        {
            Say("There are no encoders yet.", true);
            ShowEncoders();
            return;
        }
        BroadcastSettings? e = HighlightedEncoder();
        if (e is null)
        {
            Say("Highlight an encoder in the Encoders list first, then press F9.", true);
            FocusEncoders();
            return;
        }
        if (StateOf(e) == StreamState.OnAir)
        {
            Say(e.Name + " is already on the air. F10 disconnects it.", true);
            return;
        }
        // Past the OnAir check, anything not Off is Connecting or Reconnecting.
        if (StateOf(e) != StreamState.Off)
        {
            Say(e.Name + " is already connecting.", true);
            return;
        }
        if (!e.IsSetUp)
        {
            Say(e.Name + " isn't set up yet. Change it in Broadcast, Encoders.", true);
            return;
        }
        if (_settings.Encoders.Count > 1)
        {
            Say("Connecting " + e.Name + ".", true);
        }
        // Connecting and Reconnecting were refused above, so only an Off encoder gets here.
        StartEncoder(e);
        UpdateOnAir();
    }

    // Disconnects the highlighted encoder, so the command says which one it stopped while more than one is listed.
    private void DisconnectKey()
    {
        if (_settings.Encoders.Count == 0)
        {
            Say("There are no encoders.", true);
            return;
        }
        BroadcastSettings? e = HighlightedEncoder();
        if (e is null)
        {
            Say("Highlight an encoder in the Encoders list first, then press F10.", true);
            FocusEncoders();
            return;
        }
        if (StateOf(e) == StreamState.Off)
        {
            Say(e.Name + " isn't connected.", true);
            return;
        }
        // The indexer can't miss because an encoder not Off must have a streamer. OnStreamState is
        // called directly so the session can end at once.
        _streamers[e].Stop(false);
        Say(_settings.Encoders.Count == 1 ? "Off the air. Disconnected." : e.Name + " disconnected.", true);
        OnStreamState(e, StreamState.Off);
        UpdateOnAir();
    }

    private void DisconnectAll()
    {
        List<BroadcastSettings> on = _settings.Encoders.Where(e => StateOf(e) != StreamState.Off).ToList();
        if (on.Count == 0)
        {
            Say("No encoders are connected.", true);
            return;
        }
        foreach (BroadcastSettings e in on)
        {
            _streamers[e].Stop(false);
        }
        Say("Off the air. Disconnected " + string.Join(", ", on.Select(e => e.Name)) + ".", true);
        // OnStreamState only uses the encoder on the OnAir branch, so any one of them serves to
        // end the session.
        OnStreamState(on[0], StreamState.Off);
        UpdateOnAir();
    }

    // Puts the keyboard on the list and highlights the first one, for when the command needs a choice to act on.
    private void FocusEncoders()
    {
        _encoderList.Focus();
        // The first row is selected only when none is, so an existing choice is kept.
        if (_encoderList.SelectedIndex < 0 && _encoderList.Items.Count > 0)
        {
            _encoderList.SelectedIndex = 0;
        }
    }

    // Off, the microphone is let go a moment later, unless it was turned back on in the meantime.
    private void MicKey()
    {
        // was holds the microphone being turned off for the delayed release.
        MicInput? was = null;
        try
        {
            if (_engine.Bus.MicOn)
            {
                _engine.Bus.SetMic(_mic, false);
                _mic?.StopMonitor();
                Say("Microphone off.", true);
                was = _mic;
                // After 600 ms, on the form's thread, the device is released only if the mic is
                // still off and _mic is still that same object. Turning it back on in time reuses
                // _mic, so MicOn being true skips the release.
                Task.Delay(600).ContinueWith(_ => BeginInvoke(() =>
                {
                    if (!_engine.Bus.MicOn && ReferenceEquals(_mic, was))
                    {
                        _engine.Bus.SetMic(null, false);
                        _mic = null;
                        was?.Dispose();
                    }
                }));
            }
            else
            {
                // Reuses the microphone still held from a recent turn-off, or opens the chosen
                // device.
                _mic ??= new(_settings.MicDevice);
                _engine.Bus.SetMic(_mic, true);
                if (_settings.MicMonitor == MicMonitor.Headphones)
                {
                    try
                    {
                        // A monitoring failure is spoken but leaves the microphone on.
                        _mic.StartMonitor(_settings.CueDevice);
                    }
                    catch (Exception heard)
                    {
                        Log.Write("Hearing the microphone: " + heard.Message);
                        Say("You can't hear yourself: " + heard.Message, false);
                    }
                }
                Say("Microphone on.", true);
            }
        }
        catch (Exception ex)
        {
            // Any failure to switch leaves no microphone on the bus and none held.
            Log.Write("Microphone: " + ex);
            Say("The microphone could not start: " + ex.Message, true);
            _engine.Bus.SetMic(null, false);
            _mic?.Dispose();
            _mic = null;
        }
        UpdateOnAir();
    }

    // The options that can change while the studio is running.
    private void ApplyMicSettings()
    {
        // Percent becomes a factor: 30 gives 0.3, 150 is clamped to 1, -5 to 0.
        _engine.Bus.DuckLevel = Math.Clamp(_settings.MusicLevelWithMic, 0, 100) / 100f;
        _engine.Bus.HearMic = _settings.MicMonitor == MicMonitor.MainDevice;
    }

    private void ShowSoundBoxes()
    {
        // While _showingSound is set, ChooseFmStation ignores the index change made below, and the
        // finally clears it even on errors.
        _showingSound = true;
        try
        {
            _fmBox.Checked = _settings.EffectiveProcessing == ProcessingMode.FmRadio;
            _octimaxBox.Checked = _settings.EffectiveProcessing == ProcessingMode.Winamp && _settings.DspPlugins.Any(p => p.Enabled);
            FmStation? stationSound = _settings.Fm.StationSound;
            // Row 0 is for no station sound, so stations shift down by one. A station not in
            // FmStations.All gives IndexOf -1, which shows row 0.
            _fmStation.SelectedIndex = stationSound is null ? 0 : Array.IndexOf(FmStations.All, stationSound) + 1;
        }
        finally
        {
            _showingSound = false;
        }
    }

    // The box ticks itself back off rather than be left ticked while nothing actually changed.
    private void SetOnAirSound(ProcessingMode mode, bool on)
    {
        // Turning on Winamp mode with no enabled plugin puts the boxes back to the settings and
        // explains why.
        if (on && mode == ProcessingMode.Winamp && _settings.DspPlugins.All(p => !p.Enabled))
        {
            ShowSoundBoxes();
            Say(_settings.DspPlugins.Count == 0
                ? "Octimax isn't set up yet. Add it in Tools, DSP plugins."
                : "All your DSP plugins are turned off. Turn Octimax on in Tools, DSP plugins.", true);
            return;
        }
        // Turning off a box whose mode isn't the one on the air changes nothing.
        if (!on && _settings.EffectiveProcessing != mode)
        {
            return;
        }
        // Off always means None here, since an off request for another mode has already returned.
        _settings.OnAirProcessing = on ? mode : ProcessingMode.None;
        _settings.Save();
        StartDsp(true);
    }

    // The FM radio sound's station: when that processing's on the air already, restart it for the station that's chosen now.
    private void ChooseFmStation()
    {
        if (_showingSound)
        {
            return;
        }
        // Reverses the mapping in ShowSoundBoxes: row 0 saves an empty station, row n saves the
        // name of FmStations.All[n-1].
        _settings.Fm.Station = _fmStation.SelectedIndex > 0 ? FmStations.All[_fmStation.SelectedIndex - 1].Name : "";
        _settings.Save();
        if (FmOn)
        {
            StartDsp(false);
        }
    }

    /// <summary>
    /// Gives the window two callbacks: one sends a preset to a running DSP, the other saves and
    /// restarts the DSP. Settings are saved and the boxes reshown after it closes, whatever the
    /// result.
    /// </summary>
    private void ShowDsp()
    {
        using DspForm window = new(_settings, preset =>
        {
            if (_dsp is not null && !_dsp.Dead)
            {
                _dsp.Configure(preset);
            }
            else
            {
                Say("Turn the DSP plugins on first, with OK or Control+D.", false);
            }
        }, () =>
        {
            _settings.Save();
            StartDsp(true);
        });
        window.ShowDialog(this);
        _settings.Save();
        ShowSoundBoxes();
    }

    private void ShowFm()
    {
        using FmForm window = new(_settings.Fm);
        // Only an OK result replaces the FM settings, and the processing restarts only when FM
        // sound is on.
        if (window.ShowDialog(this) != DialogResult.OK) return;
        _settings.Fm = window.Result;
        _settings.Save();
        ShowSoundBoxes();
        if (FmOn) StartDsp(false);
    }

    // The sound card asked for beside the main one ('ExtraOutput').
    private void StartExtraOutput()
    {
        // Any existing extra output is released first, so an empty device setting leaves none.
        _extra?.Dispose();
        _extra = null;
        if (string.IsNullOrEmpty(_settings.ExtraOutputDevice))
        {
            return;
        }
        try
        {
            _extra = new(_settings.ExtraOutputDevice);
        }
        catch (Exception ex)
        {
            Log.Write("Extra output: " + ex.Message);
            // A failure leaves _extra null and is logged and spoken rather than thrown.
            Say("The second sound device (for TeamTalk) could not start: " + ex.Message, false);
        }
    }
}
