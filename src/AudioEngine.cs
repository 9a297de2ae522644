/*
 * Runs the on-air output: one shared-mode WASAPI device pulls from the OnAirBus, which reads the
 * music mixer that every deck is added to. Play and PlayExtra put decks into both the mixer and
 * _decks. Each deck's Finished event is posted to the UI thread, where OnFinished removes it,
 * disposes it and raises DeckFinished. If the device stops on its own, Start is run again a second
 * later. Pause and Resume only stop and restart the device, so the decks keep their state.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TalkCaster;

/// <summary>
/// The playout mixer. One WASAPI output device runs continuously; decks (tracks) are sources
/// mixed into it. A finished deck removes itself and reports back so the playlist can move on.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    public const int Rate = 44100;

    /// <summary>
    /// Device and deck callbacks arrive on audio threads and are posted through this context, so
    /// OnFinished and restarts run on the UI thread.
    /// </summary>
    readonly SynchronizationContext _ui;

    /// <summary>Raised on the UI thread when a deck ends (naturally or skipped past).</summary>
    public event Action<Deck, bool>? DeckFinished;

    public event Action<string>? Problem;

    public Deck? Current { get; private set; }

    /// <summary>
    /// Monitor decks playing right now. Reading this never disturbs the mix — it does not promise to
    /// stay the same next time it is heard.
    /// </summary>
    public IReadOnlyList<Deck> Extras => _decks.Where(d => d.Extra).ToList();
    public bool Paused { get; private set; }

    /// <summary>
    /// ReadFully makes the mixer return full blocks of silence when no deck is playing, so the
    /// output never runs dry between tracks.
    /// </summary>
    readonly MixingSampleProvider _mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2)) { ReadFully = true };
    public OnAirBus Bus { get; }
    public MusicLevel Music { get; } = new MusicLevel();
    readonly List<Deck> _decks = [];

    WasapiOut? _out;
    bool _closing;
    string _deviceId = "";   // "" = the Windows default

    public AudioEngine(SynchronizationContext ui)
    {
        _ui = ui;
        Bus = new OnAirBus(_mixer);
    }

    // ----------------------------------------------------------------- devices

    public static List<(string Id, string Name)> Devices(bool inputs = false)
    {
        var list = new List<(string, string)>();
        try
        {
            using var en = new MMDeviceEnumerator();
            foreach (var d in en.EnumerateAudioEndPoints(inputs ? DataFlow.Capture : DataFlow.Render, DeviceState.Active))
                using (d)
                    list.Add((d.ID, d.FriendlyName));
        }
        catch (Exception e) { Log.Write("Sound devices could not be listed: " + e.Message); }
        return list;
    }

    /// <summary>
    /// Returns the device with this id if it is active. Otherwise it returns the default multimedia
    /// playback device, disposing an inactive chosen device first. It returns null only when even
    /// the default cannot be opened.
    /// </summary>
    public static MMDevice? OpenDevice(string id)
    {
        try
        {
            using var en = new MMDeviceEnumerator();
            if (!string.IsNullOrEmpty(id))
                try
                {
                    var d = en.GetDevice(id);
                    if (d.State == DeviceState.Active) return d;
                    d.Dispose();
                }
                catch (Exception) { Log.Write("Chosen sound device not found; using the Windows default."); }
            return en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception e) { Log.Write("No sound device: " + e.Message); return null; }
    }

    /// <summary>
    /// The id is stored first so the automatic restart reuses it. The old output is always torn
    /// down before a new one is opened.
    /// </summary>
    public void Start(string deviceId)
    {
        _deviceId = deviceId;
        StopOutput();
        var dev = OpenDevice(deviceId);
        if (dev is null) { Problem?.Invoke("No sound device was found."); return; }
        WasapiOut? w = null;
        try
        {
            w = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 150);
            w.PlaybackStopped += (_, e) =>
            {
                // Checked here and again after posting, because Dispose or a newer Start can
                // happen in between. StopOutput nulls _out before stopping, so a deliberate stop
                // never triggers a restart.
                if (_closing || _out != w) return;
                _ui.Post(_ =>
                {
                    if (_closing || _out != w) return;
                    Log.Write("Sound device stopped: " + e.Exception?.Message);
                    Problem?.Invoke("The sound device stopped. Starting it again.");
                    // Waits a second, then posts back to the UI thread. Start itself drops the
                    // dead output and falls back to the default device if the chosen one is gone.
                    Task.Delay(1000).ContinueWith(_ => _ui.Post(__ => { if (!_closing) Start(_deviceId); }, null));
                }, null);
            };
            w.Init(Bus);
            _out = w;
            if (!Paused) w.Play();
        }
        // A failed start keeps neither the output (_out is null or this one here) nor the device.
        catch (Exception e) { _out = null; w?.Dispose(); dev.Dispose(); Log.Write("Sound device could not start: " + e); Problem?.Invoke("The sound device could not start: " + e.Message); }
    }

    void StopOutput()
    {
        var o = _out; _out = null;
        if (o is null) return;
        try { o.Stop(); } catch (Exception) { }
        try { o.Dispose(); } catch (Exception) { }
    }

    // ----------------------------------------------------------------- playout

    public Deck Play(Track t, double fadeSeconds, TimeSpan startAt = default, float gain = 1f,
        bool letPreviousFinish = false, float initialLevel = 1f)
    {
        var deck = new Deck(t, Music, startAt: startAt, initialLevel: initialLevel) { Gain = gain };
        // Finished may be raised on the audio thread, so removal is handed to OnFinished on the UI
        // thread.
        deck.Finished += (d, natural) => _ui.Post(_ => OnFinished(d, natural), null);
        var previous = Current;
        Current = deck;                      // the newest track is the one to fade next
        _decks.Add(deck);
        _mixer.AddMixerInput(deck);
        // With letPreviousFinish, the old deck plays to its own end over the new one; otherwise it
        // fades over fadeSeconds. Only the previous Current is faded, so extras and older decks
        // are left alone.
        if (!letPreviousFinish)
            previous?.FadeOut(fadeSeconds);
        if (Paused) Resume();                // starting a track always takes you back on the air
        return deck;
    }

    /// <summary>
    /// Put a sound on top of whatever is playing without making it the current deck. Nothing else
    /// is touched — the bed under a jingle stays exactly where it is, so there is no clash and no
    /// pause.
    /// </summary>
    public Deck PlayExtra(Track t, float gain = 1f)
    {
        // The deck gets no music level and is never made Current, so a later Play never fades it.
        var deck = new Deck(t, null, extra: true) { Gain = gain };
        deck.Finished += (d, natural) => _ui.Post(_ => OnFinished(d, natural), null);
        _decks.Add(deck);
        _mixer.AddMixerInput(deck);
        if (Paused) Resume();                // still take you back on the air
        return deck;
    }

    public IReadOnlyList<Deck> Songs => _decks.Where(d => !d.Extra).ToList();

    /// <summary>
    /// The deck leaves the mixer before it is disposed, so the audio thread stops reading it first.
    /// Current is cleared only if it is still this deck, because a later Play may already have
    /// replaced it.
    /// </summary>
    void OnFinished(Deck d, bool natural)
    {
        _mixer.RemoveMixerInput(d);
        _decks.Remove(d);
        d.Dispose();
        if (d == Current) Current = null;
        DeckFinished?.Invoke(d, natural);
    }

    /// <summary>End everything that is playing (start of the day, or closing the program).</summary>
    public void Stop(double fadeSeconds)
    {
        // Extras fade too. Decks leave _decks only as their Finished events reach OnFinished.
        foreach (var d in _decks.ToList()) d.FadeOut(fadeSeconds);
        Current = null;
        if (Paused) Resume();               // a stopped programme should not be stuck in silence
    }

    /// <summary>Nothing on the air. The clock and the playlist state carry on.</summary>
    public void Pause()
    {
        if (_out is null || Paused) return;
        Paused = true;
        try { _out.Pause(); } catch (Exception) { }
    }

    public void Resume()
    {
        // Clears Paused even with no device, so a later Start begins playing.
        Paused = false;
        try { _out?.Play(); } catch (Exception) { }
    }

    public void Dispose()
    {
        // Set first so the stop caused by disposing cannot schedule a restart.
        _closing = true;
        StopOutput();
        foreach (var d in _decks) d.Dispose();
        _decks.Clear();
    }
}
