/*
 * Runs the on-air automation for the main window. It starts tracks on decks, chooses when and how
 * long to crossfade into the next one, and tops up the playlist from hour plans and automation
 * sources. It also answers remote-control buttons and listener requests, and plays jingle keys
 * that can duck the music. The methods share the playlist `_list` and its playing position
 * `_current`, the music deck `_deck`, the voice-over pair `_voiceOverIntro`/`_introUnderVoice`,
 * and `_cartDecks`. `Tick` is the periodic hub: it starts transitions through `TransitionFor` and
 * `StartNext`, and spreads other jobs over a 300-tick cycle. `StartIndex` is where every track
 * starts, and `OnDeckFinished` decides what follows when a deck ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TalkCaster;

public sealed partial class MainForm : IRemoteHost
{
    #region Automation and control

    /// <summary>Starts a track. Returns false if the file cannot be played.</summary>
    private bool StartIndex(int i, double fade, bool overlapVoiceIntro = false)
    {
        // An index outside the list returns false without changing `_list` or `_current`.
        if (i < 0 || i >= _list.Count) return false;
        var track = _list[i];
        try
        {
            // Analysis is only fetched when a feature needs it; a null result means no cue-in skip
            // and unity gain.
            var analysis = _settings.SmartTransitions || _settings.EvenLoudness
                ? _analyzer.Get(track.Path) : null;
            var cue = analysis != null && _settings.SmartTransitions && !VoiceTracks.Is(track)
                ? TimeSpan.FromSeconds(analysis.CueIn) : TimeSpan.Zero;
            // The gain is the dB gap to the target, clamped to -12..+6 dB, then turned into an
            // amplitude factor by 10^(dB/20). For example, target -14 and loudness -20 gives +6
            // dB, about 2.0; loudness -8 gives -6 dB, about 0.5. A loudness at or below -60 keeps
            // the gain at 1.
            var level = analysis != null && _settings.EvenLoudness && analysis.Loudness > -60
                ? (float)Math.Pow(10, Math.Clamp(_settings.TargetLoudness - analysis.Loudness, -12, 6) / 20.0)
                : 1f;
            // The old deck must be held here, because the `Play` call below replaces `_deck`.
            var outgoing = _deck;
            // The overlap only applies when the caller asked for it and playback goes from a voice
            // track into music.
            var overlap = overlapVoiceIntro && outgoing != null &&
                VoiceTracks.Is(outgoing.Track) && !VoiceTracks.Is(track);
            // When overlapping, the last argument is `MusicLevelWithMic` as a 0–1 fraction, so the
            // incoming music starts under the voice; otherwise it is 1.
            _deck = _engine.Play(track, fade, cue, level, overlap,
                overlap ? _settings.MusicLevelWithMic / 100f : 1f);
            // Remembers the pair so `OnDeckFinished` can bring the intro up to full level when the
            // voice deck ends.
            if (overlap) { _voiceOverIntro = outgoing; _introUnderVoice = _deck; }
            // When a voice track starts, the music still fading out is held at the mic level
            // beneath it.
            if (VoiceTracks.Is(track) && outgoing != null)
                outgoing.LevelTarget = _settings.MusicLevelWithMic / 100f;
        }
        catch (Exception ex)
        {
            // On failure the unplayable entry is removed, so a retry won't hit it again.
            Log.Write("Can't play " + track.Path + ": " + ex.Message);
            Say("Can't play " + track.Display + ": " + ex.Message);
            _list.RemoveAt(i);
            // Keeps `_current` on the same track after the removal: with `_current` 3 and `i` 2,
            // it becomes 2.
            if (i <= _current) _current--;
            RefreshList();
            return false;
        }
        // Only a successful start moves `_current`, and it clears the end warning so the new track
        // can warn once.
        _current = i;
        _warned = false;
        // Trimming happens after `_current` moves, so the count of played entries is up to date.
        TrimPlayed();
        Log.Played(track);
        _rotation.MarkPlayed(track);
        if (_settings.SayNewSong) Say("Now playing " + track.Display);
        // Every connected streamer gets the new title.
        foreach (var s in _streamers.Values) s.SetTitle(track.Display);
        RefreshList();
        UpdateStatus();
        return true;
    }

    /// <summary>Plays the next song, skipping any that turn out to be unplayable.</summary>
    private bool StartNext(double fade, bool overlapVoiceIntro = false)
    {
        // Up to five tries. Each failed `StartIndex` removes its track, so the next `PrepareNext`
        // finds another one; a negative index means nothing is left.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var i = PrepareNext();
            if (i < 0) break;
            if (StartIndex(i, fade, overlapVoiceIntro)) return true;
        }
        return false;
    }

    /// <summary>Don't let the list grow for as long as the program runs.</summary>
    private void TrimPlayed()
    {
        // Keeps at most 25 entries before the playing one. With `_current` 30, five entries go and
        // `_current` becomes 25.
        var remove = _current - 25;
        if (remove <= 0) return;
        _list.RemoveRange(0, remove);
        _current -= remove;
    }

    /// <summary>
    /// Handles the end of any deck. The voice-over pair is cleared first, whatever kind of deck
    /// ended, so a music intro held under a voice track returns to full level.
    /// </summary>
    private void OnDeckFinished(Deck d, bool natural)
    {
        if (d == _voiceOverIntro)
        {
            if (_introUnderVoice != null) _introUnderVoice.LevelTarget = 1f;
            _voiceOverIntro = _introUnderVoice = null;
        }
        // Jingle decks never become `_deck`, so they are settled separately.
        if (d.Extra) { ExtraFinished(d); return; }
        // A deck that was already replaced, such as the outgoing side of a crossfade, needs
        // nothing more.
        if (d != _deck) return;
        _deck = null;
        // The next song is only started without a fade when `natural` is true and automation is
        // on; otherwise the status is just refreshed.
        if (natural && _settings.Automation)
        {
            if (!StartNext(0))
            {
                Say("The playlist has ended.");
                UpdateStatus();
                RefreshList();
            }
        }
        else
        {
            if (natural) Say("Song ended. Press F5 to play the next one.");
            UpdateStatus();
            RefreshList();
        }
    }

    /// <summary>
    /// Library status updates are throttled to at most one every two seconds, however often the
    /// library changes.
    /// </summary>
    private void Tick()
    {
        if (_libraryChanged && DateTime.Now - _libraryShown > TimeSpan.FromSeconds(2))
        {
            _libraryChanged = false;
            _libraryShown = DateTime.Now;
            UpdateStatus();
            UpdateLibraryStatus();
        }
        var d = _deck;
        // Transitions are only checked for a deck that is still playing, not already fading out,
        // and not paused.
        if (d != null && !d.Done && !d.FadingOut && !_engine.Paused)
        {
            var left = d.Left;
            var (trigger, fade) = TransitionFor(d);

            // The track must be longer than twice the trigger. For example, a trigger of 8 s needs
            // a track over 16 s, and the next starts once 8 s or less remain. Otherwise the spoken
            // end warning is considered, which needs a track at least 5 s longer than the warning
            // window.
            if (_settings.Automation && trigger > TimeSpan.Zero && d.Length > trigger + trigger && left <= trigger)
            {
                StartNext(fade, overlapVoiceIntro: _settings.VoiceTrackIntroOverlap > 0);
            }
            else if (_settings.SayEndWarning && !_warned &&
                     d.Length.TotalSeconds > _settings.EndWarningSeconds + 5 &&
                     left <= TimeSpan.FromSeconds(_settings.EndWarningSeconds))
            {
                // Set so the warning is spoken once per track; `StartIndex` clears it.
                _warned = true;
                Say($"{_settings.EndWarningSeconds} seconds left.");
            }
        }
        UpdateTimes();
        // _timerTick counts 0..299. The different remainders spread these jobs over different
        // ticks so they don't all run on the same one.
        if (_timerTick % 10 == 0) UpdateOnAir();

        // Due scheduled events are checked on every tick.
        if (_settings.RunSchedule) RunDueEvents();
        // In a 300-tick cycle this runs 6 times, `LookAhead` runs 15 times, and `StudioTick` runs
        // 30 times on its own offset.
        if (_timerTick % 50 == 0) RunTimedPlanItems();
        if (_timerTick % 20 == 5) LookAhead();
        if (_timerTick % 10 == 9) StudioTick();
        // Online requests are polled twice per cycle, at ticks 75 and 225.
        if (_timerTick % 150 == 75) PollOnlineRequests();
        // A separate counter with the same 300-tick period drives the listener count, which is
        // only refreshed while some encoder is on air.
        if (++_listenerTick >= 300)
        {
            _listenerTick = 0;
            if (_settings.Encoders.Any(e => StateOf(e) == StreamState.OnAir)) RefreshListeners();
        }
        // Wraps the shared counter back to 0 and checks the drives once per cycle.
        if (++_timerTick >= 300)
        {
            _timerTick = 0;
            _library.CheckDrives();
        }
    }

    /// <summary>The analysis of the song that is playing, or null if there is none yet.</summary>
    private Analysis AnalysisOf(Deck d)
    {
        // Caches one analysis per deck. It asks again when the deck changes, or when there is
        // still no result and two seconds have passed, so a finished analysis is picked up without
        // asking on every tick.
        if (!ReferenceEquals(d, _analysisDeck) ||
            (_analysisOfDeck == null && DateTime.Now - _analysisChecked > TimeSpan.FromSeconds(2)))
        {
            _analysisDeck = d;
            _analysisOfDeck = _analyzer.Get(d.Track.Path);
            _analysisChecked = DateTime.Now;
        }
        return _analysisOfDeck;
    }

    /// <summary>
    /// When to start the next track and how long to fade when it does.
    /// With smart transitions off, and for anything we haven't analyzed,
    /// this is what you set in the options.
    /// </summary>
    private (TimeSpan Trigger, double Fade) TransitionFor(Deck d)
    {
        var ni = NextIndex();
        var next = ni >= 0 ? _list[ni] : null;
        // A voice track with an overlap set hands over early to music, but no earlier than a third
        // of its length: overlap 5 s on a 9 s voice track gives a 3 s trigger. Other voice tracks
        // switch 0.3 s before the end.
        if (VoiceTracks.Is(d.Track))
        {
            var overlap = _settings.VoiceTrackIntroOverlap;
            if (overlap > 0 && !VoiceTracks.Is(next))
                return (TimeSpan.FromSeconds(Math.Min(overlap, d.Length.TotalSeconds / 3.0)), 0.3);
            return (TimeSpan.FromSeconds(0.3), 0.3);
        }
        var a = _settings.SmartTransitions ? AnalysisOf(d) : null;
        // `trailing` is the time after the analysed end. For example, a length of 200 s with `End`
        // at 195 gives 5 s; it is 0 without analysis.
        var trailing = a != null && a.End > 0 ? Math.Max(0, d.Length.TotalSeconds - a.End) : 0;
        // Before a voice track, the lead is at least 0.5 s and is also used as the fade.
        if (VoiceTracks.Is(next))
        {
            var lead = Math.Max(0.5, _settings.VoiceTrackOverlap);
            return (TimeSpan.FromSeconds(trailing + lead), lead);
        }
        // Without a usable analysis, the option's `Fade` is both the trigger and the fade.
        if (a == null || a.End <= 0) return (TimeSpan.FromSeconds(Fade), Fade);

        // With a natural fade of 10 s and `Fade` 2, the crossfade is min(10, max(2,1)+5) = 7 s,
        // and it starts at `trailing` + 7.
        var gap = a.End - a.FadeStart;
        if (gap >= 1)
        {
            // The song fades out on its own: overlap the next one across that fade.
            var fade = Math.Min(gap, Math.Max(Fade, 1) + 5);
            return (TimeSpan.FromSeconds(trailing + fade), fade);
        }
        // For a hard ending the fade is short: `Fade` 3 becomes 1 s and `Fade` 0 becomes 0.05 s,
        // the minimum.
        var f = Math.Min(Fade, 1);
        return (TimeSpan.FromSeconds(trailing + Math.Max(f, 0.05)), Math.Max(f, 0.05));
    }

    /// <summary>Adds an automation track before we run out of music.</summary>
    private void LookAhead()
    {
        // Only adds a track while something plays, automation may fill, nothing is left to play,
        // and the show isn't live.
        if (_deck != null && AutomationFills && NothingLeftToPlay && !_live)
        {
            // While the rotation can't yet count the configured sources, this pass warms the pool
            // instead of picking; a later `LookAhead` tick picks once it can.
            if (_settings.AutomationSources.Sources.Count > 0 &&
                !_rotation.TryCount(_settings.AutomationSources, out _))
            {
                WarmAutomationPool();
            }
            else
            {
                var next = NextFromAutomation();
                if (next != null) { _list.Add(next); RefreshList(); UpdateStatus(); }
            }
        }
        // Queues analysis for the playing track and the next three; `Math.Max` covers a `_current`
        // of -1.
        if (_settings.SmartTransitions || _settings.EvenLoudness)
            _analyzer.Soon(_list.Skip(Math.Max(0, _current)).Take(4).Select(t => t.Path));
    }

    #endregion

    private void RecordVoiceTrack()
    {
        var index = FocusedRow;
        // Only a song after the playing one, and not itself a voice track, can be introduced.
        if (index < 0 || index >= _list.Count || index <= _current ||
            VoiceTracks.Is(_list[index]))
        {
            Say("Select an upcoming song for the voice track to introduce.", interrupt: true);
            return;
        }
        var song = _list[index];
        // The song before is passed for context only when it is not a voice track.
        var previous = index > 0 && !VoiceTracks.Is(_list[index - 1]) ? _list[index - 1] : null;
        using var recorder = new VoiceTrackForm(_settings, previous, song);
        if (recorder.ShowDialog(this) != DialogResult.OK) return;
        // The list can change while the dialog is open, so the song is found again by reference.
        // If it has started or gone, the recording stays on disk and its path is spoken.
        index = _list.FindIndex(track => track == song);
        if (index < 0 || index <= _current)
        {
            Say("The selected song is no longer upcoming. The recording was saved to " +
                recorder.RecordedFile + ".", interrupt: true);
            return;
        }
        var voice = Track.Read(recorder.RecordedFile);
        voice.Artist = "Voice track";
        voice.Title = "before " + song.Display;
        // Inserting at the song's current index puts the voice track directly before it.
        Insert(index, [voice]);
        Say("Voice track added before " + song.Display + ".");
    }

    /// <summary>Checks every song in the library, so the songs in a mostly-random
    /// rotation are checked too. Choosing it again stops it: songs coming up are still
    /// analyzed before they play.</summary>
    private void AnalyzeWholeLibrary()
    {
        // Acts as a toggle: an existing backlog is cleared and nothing new is queued.
        if (_analyzer.LaterLeft > 0)
        {
            _analyzer.ClearLater();
            Say("Stopped analyzing the library. Songs coming up are still analyzed before they play.", interrupt: true);
            return;
        }
        // Only songs with no analysis yet are queued, and the spoken count is that number.
        var todo = _library.All().Select(t => t.Path)
            .Where(p => _analyzer.Get(p) == null).ToList();
        _analyzer.Later(todo);
        Say(todo.Count == 0 ? "Every song in the library is analyzed."
            : $"Analyzing {todo.Count:N0} songs in the background. That can take many hours; " +
              "TalkCaster keeps working meanwhile, and carries on next time. Choose this again to stop.", interrupt: true);
    }

    /// <summary>Says how many songs are analyzed and what the analysis of the playing song found.</summary>
    private void SayAnalysis()
    {
        var d = _deck;
        // The spoken fade length is `End` minus `FadeStart`, never below 0.
        var text = $"{_analyzer.Count:N0} songs analyzed." +
            (_analyzer.LaterLeft > 0 ? $" {_analyzer.LaterLeft:N0} left to analyze in the library." : "");
        if (d != null)
        {
            var a = _analyzer.Get(d.Track.Path);
            if (a != null)
                text += $" Now playing: loudness {a.Loudness:0} dB, silence at the start {a.CueIn:0.0} seconds, the ending fades over {Math.Max(0, a.End - a.FadeStart):0.0} seconds.";
        }
        Say(text, interrupt: true);
    }

    #region Remote control and requests
    private void StartRemote()
    {
        // The old server is disposed first, so this can be called again after the settings change;
        // it stays null when remote control is off.
        _remote?.Dispose();
        _remote = null;
        if (!_settings.RemoteEnabled) return;
        // The callback runs work through the form's `Invoke`, which executes it on the UI thread.
        _remote = new RemoteServer(_settings, this, f => Invoke(f));
        if (!_remote.Start()) Say("Remote control could not start: " + _remote.LastError);
    }

    /// <summary>What the panel says under the buttons: the addresses to type into a browser.</summary>
    private string RemoteStatusText()
    {
        var lines = new List<string>();
        // The request example uses the first listed address followed by "request".
        if (_remote is { Running: true } server)
        {
            lines.Add("Remote control is on. On this network, open one of these in a browser:");
            lines.AddRange(RemoteServer.Addresses(_remote.Port));
            if (_settings.RequestsEnabled)
                lines.Add("Listeners request songs at the same address followed by request, for example " +
                          RemoteServer.Addresses(_remote.Port)[0] + "request");
        }
        else lines.Add(_remote?.LastError is { Length: > 0 } error
            ? "Remote control could not start: " + error : "Remote control is off.");
        // A blank line separates the status from the network hints.
        lines.Add("");
        lines.Add("Windows may ask whether TalkCaster can use the network: allow it for private networks.");
        lines.Add("For listeners on the internet, your router has to forward the port to this computer.");
        return string.Join("\n", lines);
    }

    private void ShowRemoteSettings()
    {
        // Records whether online requests were on before, so turning them on now triggers an
        // announcement.
        var wasOnline = _settings.OnlineRequests;
        using var panel = new RemoteForm(_settings, RemoteStatusText());
        if (panel.ShowDialog(this) != DialogResult.OK) return;
        // A different server clears the station, secret and song-list signature, so the next start
        // registers with the new server.
        var server = OnlineRequests.CleanServer(_settings.OnlineRequestServer);
        if (server != OnlineRequests.Server)
        {
            _settings.OnlineStation = "";
            _settings.OnlineSecret = "";
            _songsSignature = "";
        }
        OnlineRequests.Server = server;
        _settings.OnlineRequestServer = server;
        _settings.Save();
        StartRemote();
        // Runs without awaiting. It announces when online requests were just switched on or no
        // station is registered.
        _ = StartOnlineRequests(announce: !wasOnline || _settings.OnlineStation.Length == 0);
        Say(_remote is { Running: true } ? $"Remote control on, port {_remote.Port}."
            : _settings.RemoteEnabled ? "Remote control could not start." : "Remote control off.", interrupt: true);
    }

    /// <summary>Starts online requests, registering the station the first time
    /// and sending the library's songs to the request page after that.</summary>
    private async System.Threading.Tasks.Task StartOnlineRequests(bool announce)
    {
        // Does nothing unless online requests are on. A missing station or secret leads to
        // registration first.
        if (!_settings.OnlineRequests) return;
        if (_settings.OnlineStation.Length == 0 || _settings.OnlineSecret.Length == 0)
        {
            // A first station is named after the show unless a name was given.
            var name = _settings.OnlineStationName.Trim();
            // The name falls back to the first non-blank encoder station name, then to "My
            // station".
            if (name.Length == 0)
                name = _settings.Encoders.Select(e => e.StationName.Trim()).FirstOrDefault(n => n.Length > 0)
                    ?? "My station";
            Say(await OnlineRequests.Register(_settings, name), interrupt: true);
            // Still no station after registering means registration gave none, so no song list is
            // sent.
            if (_settings.OnlineStation.Length == 0) return;
        }
        else if (announce) Say("Online requests on. Your request page is " + OnlineRequests.PageFor(_settings.OnlineStation), interrupt: true);
        SendSongList(force: true, speak: announce);
    }

    private void ShowRequests()
    {
        using var dialog = new RequestsForm(Requests, AnswerRequest, _settings);
        dialog.ShowDialog(this);
    }
    #endregion

    #region IRemoteHost: the phone app

    /// <summary>
    /// A snapshot for the phone app. It reads the on-screen labels, lists up to 30 upcoming tracks,
    /// and always sends 20 cart entries, with empty strings for unset keys.
    /// </summary>
    RemoteStatus IRemoteHost.Status() => new()
    {
        NowPlaying = _nowPlaying.Text,
        TimeLeft = _timeLeft.Text,
        Next = _next.Text,
        OnAir = _onAir.Text,
        Automation = _settings.Automation,
        Plan = PlanRunner.Active(_settings, DateTime.Now)?.Name ?? "",
        Upcoming = _list.Skip(_current + 1).Take(30).Select(t => t.ToString()).ToList(),
        Carts = Enumerable.Range(0, 20).Select(i =>
            (i < _settings.Carts.Count ? _settings.Carts[i] : null) is { } cart
                ? cart.Title + " (" + Cart.KeyName(i) + ")" : "").ToList(),
        Station = _settings.Encoders.Select(e => e.StationName).FirstOrDefault(n => n.Length > 0) ?? ""
    };

    /// <summary>
    /// Maps each button name to the same key handlers the keyboard uses; each reply reads the state
    /// after the action.
    /// </summary>
    string IRemoteHost.Do(string action)
    {
        switch (action)
        {
            case "play":
                PlayKey();
                return _deck != null ? "Playing " + _deck.Track.Display : "Nothing to play.";
            case "next":
                NextKey();
                return _deck != null ? "Playing " + _deck.Track.Display : "There's no next song.";
            case "stop":
                StopKey();
                return "Stopped.";
            case "pause":
                PauseKey();
                return _engine.Paused ? "Paused." : "Playing.";
            case "automation":
                UserSetAutomation(!_settings.Automation);
                return _settings.Automation ? "Automation on." : "Automation off.";
            case "connect":
                // Acts as a toggle: if any encoder isn't off, all disconnect; otherwise they
                // connect.
                if (_settings.Encoders.Any(e => StateOf(e) != StreamState.Off)) DisconnectAll();
                else ConnectKey();
                return "Encoders: " + EncoderSummary();
        }
        return "Unknown button.";
    }

    List<Track> IRemoteHost.Search(string text, bool requestable)
    {
        // Searches the whole library unless the search is for requests and requests are limited to
        // sources; either way there are at most 200 results.
        if (!requestable || !_settings.RequestsFromSourcesOnly)
            return _library.Search(text, 200);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _rotation.Pool(_settings.AutomationSources).Where(t => t.Matches(words)).Take(200).ToList();
    }

    string IRemoteHost.AddSong(string path, bool next)
    {
        var track = _library.Find(path);
        // The song must be both in the library and present on disk.
        if (track == null || !File.Exists(path)) return "That song isn't in the library.";
        if (next) AddAsNext([track]);
        else AddToEnd([track]);
        return track.Display + " " + (next ? "plays next" : "added to the end") + ".";
    }

    string IRemoteHost.Remove(int index)
    {
        // `index` counts from the song after the playing one, matching `Upcoming` in the status:
        // with `_current` 4, index 0 is list entry 5.
        var i = _current + 1 + index;
        if (index < 0 || i >= _list.Count) return "That song is no longer in the playlist.";
        var track = _list[i];
        _list.RemoveAt(i);
        RefreshList();
        UpdateStatus();
        return "Removed " + track.Display + ".";
    }

    string IRemoteHost.PlayCart(int index)
    {
        PlayCart(index);
        return "Jingle key pressed.";
    }
    #endregion

    #region Requests

    /// <summary>
    /// Returns a new list, so callers can't change `_requests`.
    /// </summary>
    public List<SongRequest> Requests() => _requests.ToList();

    /// <summary>Grants a request, puts it aside, or refuses it; returns what listeners are told.</summary>
    public string AnswerRequest(int id, string how)
    {
        // The request is taken off the pending list whatever the answer is.
        var r = _requests.FirstOrDefault(x => x.Id == id);
        if (r == null) return "That request is gone.";
        _requests.Remove(r);
        if (how == "reject") return "Turned down " + r.Display + ".";
        if (how == "block")
            return BlockListener(r);
        // "next" maps to 1, "end" to 0, and a number is clamped to 0..5 ("7" gives 5); anything
        // else gives 0.
        var at = how switch { "next" => 1, "end" => 0, _ => int.TryParse(how, out var n) ? Math.Clamp(n, 0, 5) : 0 };
        InsertRequest(r, at);
        return r.Display + " plays " + PlaceName(at) + ".";
    }

    /// <summary>A listener's song request: only for songs that are in the library.</summary>
    public string Request(string path, string from, string ip)
    {
        // Checks run in order: blocked address, song in library and on disk, song in the source
        // pool when required, listener wait, duplicate, then recently played.
        if (_blockedIps.Contains(ip)) return "Sorry, you can't request songs here.";
        var track = _library.Find(path);
        if (track == null || !File.Exists(path)) return "Sorry, that song can't be found.";
        if (_settings.RequestsFromSourcesOnly &&
            !_rotation.Pool(_settings.AutomationSources).Any(x =>
                x.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            return "Sorry, that song can't be requested right now.";
        // The wait left is rounded up: with a 30-minute limit and a request 12.5 minutes ago, it
        // says 18 minutes.
        if (!_settings.RequestsUnlimited && _settings.RequestListenerMinutes > 0 &&
            _requestTimes.TryGetValue(ip, out var when) &&
            DateTime.Now - when < TimeSpan.FromMinutes(_settings.RequestListenerMinutes))
            return $"Thanks! You can make another request in {Math.Ceiling((TimeSpan.FromMinutes(_settings.RequestListenerMinutes) - (DateTime.Now - when)).TotalMinutes)} minutes.";
        // Skipping to `_current` counts the playing song as already coming up, along with pending
        // requests.
        if (_requests.Any(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) ||
            _list.Skip(Math.Max(0, _current)).Any(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            return track.Display + " is already coming up.";
        if (!_settings.RequestsUnlimited && _settings.RequestSongHours > 0 &&
            _rotation.PlayedWithin(path, _settings.RequestSongHours))
            return track.Display + " played recently. Please choose another song.";
        // Control characters are stripped and the name is cut to 40 characters before it is spoken
        // or logged.
        from = new string(from.Where(c => !char.IsControl(c)).ToArray());
        if (from.Length > 40) from = from[..40];
        // The time is only recorded once every check has passed, so a refused request doesn't
        // start the wait.
        _requestTimes[ip] = DateTime.Now;
        var r = new SongRequest { Id = ++_requestId, Path = path, Display = track.Display, From = from, Ip = ip };
        Log.Write($"Request: {r}");
        // With auto-add, the request goes straight into the playlist at the configured place;
        // otherwise it waits in `_requests` for the DJ.
        if (_settings.RequestsAutoAdd)
        {
            InsertRequest(r, _settings.RequestPlaceAt);
            Say($"Request{(from.Length > 0 ? " from " + from : "")}: {track.Display}. " +
                 $"It plays {PlaceName(_settings.RequestPlaceAt)}.");
            return "Thanks! " + track.Display + " is coming up.";
        }
        _requests.Add(r);
        Say($"New request{(from.Length > 0 ? " from " + from : "")}: {track.Display}. " +
             "Control+Shift+Q shows the requests.");
        return "Thanks! Your request for " + track.Display + " has been sent to the DJ.";
    }
    #endregion

    #region Hour plans

    private void ShowHourPlans()
    {
        using var dialog = new HourPlansForm(_settings);
        dialog.ShowDialog(this);
        _settings.Save();
        UpdateStatus();
    }

    /// <summary>Tells you which hour plan is running and how the rotation is built from it.</summary>
    private void SayPlanNow()
    {
        var plan = PlanRunner.Active(_settings, DateTime.Now);
        if (plan != null)
            Say("Hour plan on now: " + plan.Name + ".", interrupt: true);
        else
            Say((_settings.UseHourPlans ? "No hour plan covers this hour" : "Hour plans are off") +
                (_settings.AutomationSources.Sources.Count > 0
                    ? ". Automation plays from the automation sources."
                    : ". There are no automation sources either."), interrupt: true);
    }

    /// <summary>Queues the hour plan's timed items that are due now, to play next.</summary>
    private void RunTimedPlanItems()
    {
        // Timed items are only queued while automation runs, the show isn't live, and something is
        // playing. The upcoming tracks are passed in, and whatever is due goes right after the
        // playing song.
        if (!_settings.Automation || _live || _deck == null) return;
        var queued = _plans.DueTimed(_settings, DateTime.Now, _list.Skip(_current + 1));
        if (queued.Count == 0) return;
        Insert(_current + 1, queued);
        Log.Write("Hour plan: " + string.Join(", ", queued.Select(t => t.Display)) + " plays next.");
    }
    #endregion

    #region Jingles

    private void ShowCarts()
    {
        using var window = new CartsForm(_settings, PlayCart);
        window.ShowDialog(this);
        _settings.Save();
    }

    /// <summary>Starts or stops a jingle key. Pressing a key that is playing stops it.</summary>
    private void PlayCart(int i)
    {
        // Pressing a key that is playing removes it and fades it out, then the ducking is worked
        // out again.
        if (_cartDecks.Remove(i, out var playing))
        {
            playing.FadeOut(0.3);
            UpdateDuck();
            return;
        }
        var cart = i < _settings.Carts.Count ? _settings.Carts[i] : null;
        if (cart == null) { Say(Cart.KeyName(i) + " is empty. Set it up in Jingles, Jingle keys (Control+Shift+J)."); return; }
        if (!File.Exists(cart.Path)) { Say(cart.Title + ": the file was not found."); return; }
        try
        {
            // Uses a copy of the library entry when the file is known; otherwise a minimal track
            // is built from the cart's path and title.
            var track = _library.Find(cart.Path)?.Copy() ?? new Track { Path = cart.Path, Title = cart.Title };
            _cartDecks[i] = _engine.PlayExtra(track, 1);
            UpdateDuck();
        }
        catch (Exception ex)
        {
            Say(cart.Title + " can't be played: " + ex.Message);
        }
    }

    private void StopCarts()
    {
        // Fades every jingle, forgets them all, then lets the music back up.
        foreach (var d in _cartDecks.Values) d.FadeOut(0.3);
        _cartDecks.Clear();
        UpdateDuck();
        Say("Jingles stopped.");
    }

    /// <summary>Turns the music down while a jingle that asked for it is playing.</summary>
    private void UpdateDuck()
    {
        // Music ducks while any unfinished jingle's key has `DuckMusic` set; keys beyond the cart
        // list are ignored. The target is `MusicLevelWithMic` as a 0–1 fraction, or 1.
        var duck = _cartDecks.Any(kv => kv.Key < _settings.Carts.Count &&
            _settings.Carts[kv.Key]?.DuckMusic == true && !kv.Value.Done);
        _engine.Music.Target = duck ? _settings.MusicLevelWithMic / 100f : 1f;
    }

    private void ExtraFinished(Deck d)
    {
        // Copied with `ToList`, because removing entries while enumerating the dictionary would
        // throw.
        foreach (var kv in _cartDecks.Where(kv => kv.Value == d).ToList())
            _cartDecks.Remove(kv.Key);
        UpdateDuck();
    }
    #endregion

    #region Automation sources

    /// <summary>True while there is something automation is allowed to play from.</summary>
    private bool HaveAutomationSources =>
        _settings.AutomationSources.Sources.Count > 0 ||
        PlanRunner.Active(_settings, DateTime.Now) != null;

    /// <summary>
    /// Automation goes on playing when the list runs out, but only when the empty-list
    /// option says random songs and there is somewhere to take them from.
    /// </summary>
    private bool AutomationFills =>
        _settings.Automation && _settings.WhenListEnds == ListEndAction.RandomFromLibrary &&
        HaveAutomationSources;

    /// <summary>
    /// The hour plan's top-ups come first, then the automation sources.
    /// </summary>
    private Track NextFromAutomation()
    {
        // Plan items come before the rotation; the result is null when neither gives a track.
        var upcoming = _list.Skip(_current + 1).ToList();
        var fromPlan = _plans.Next(_settings, DateTime.Now, upcoming);
        if (fromPlan != null) return fromPlan;
        if (_settings.AutomationSources.Sources.Count == 0) return null;
        return _rotation.Next(_settings.AutomationSources, upcoming);
    }

    /// <summary>The set of sources music comes from when list automation is on.</summary>
    private void ShowAutomationSources()
    {
        // The sources are copied before the dialog. They count as changed if the count differs or
        // any position is not `Same`, and then queued automation songs are dropped.
        var before = _settings.AutomationSources.Sources.ToArray();
        using var dialog = new SourceSetForm(_settings.AutomationSources, _settings, _library, _rotation, active: true);
        dialog.ShowDialog(this);
        var after = _settings.AutomationSources.Sources;
        var changedSources = before.Length != after.Count ||
            before.Where((source, index) => !source.Same(after[index])).Any();
        if (changedSources) RemoveQueuedAutomation();
        _settings.Save();
        UpdateStatus();
        RefreshList();
    }

    /// <summary>Clears the active automation sources and turns off hour plans, after asking.</summary>
    private void ClearAutomationSources()
    {
        // Nothing changes unless the answer is Yes.
        if (MessageBox.Show(this, "Clear the active automation sources and turn off hour plans? " +
            "Saved sets, saved hour plans, and songs you added to the playlist will stay.",
            "Clear the automation sources", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        _settings.AutomationSources.Sources.Clear();
        _settings.AutomationSources.Name = "";
        _settings.UseHourPlans = false;
        _settings.Save();
        // The rotation is invalidated after the sources are cleared, and automation songs already
        // queued are removed.
        _rotation.Invalidate();
        RemoveQueuedAutomation();
        RefreshList();
        UpdateStatus();
        Say("Automation sources cleared. Hour plans are off." + (_deck != null ? " The song playing now finishes." : ""));
    }

    #endregion

    /// <summary>
    /// Songs automation queued a few minutes ago may not be the songs you want now,
    /// so throw them away and let automation refill from what is current.
    /// The song that is playing, and anything the DJ added deliberately, stays.
    /// </summary>
    private void RemoveQueuedAutomation()
    {
        // Walks backwards so `RemoveAt` doesn't shift entries not yet visited, and stops above
        // `_current`, so the playing and played entries stay.
        for (var i = _list.Count - 1; i > _current; i--)
            if (_list[i].FromAutomation) _list.RemoveAt(i);
    }
}
