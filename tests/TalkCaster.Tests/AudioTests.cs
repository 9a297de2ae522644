/*
 * Tests for the audio pieces. Deck playback is checked from a start offset, with gain and music
 * level, through a fade-out and its finished event, and with resampling. The analyzer must find
 * cue points and loudness and keep them in its folder. The recorder's MP3 must decode to the right
 * length and level, and OnAirBus must duck the music under the microphone. The helpers write float
 * WAV tones into fresh temp folders and read decks to the end.
 */
using NAudio.Wave;
using TalkCaster;
using Xunit;

namespace TalkCaster.Tests;

public class AudioTests
{
    /// <summary>
    /// Each call makes a new folder named from a GUID, so tests don't share files or stored
    /// analyses.
    /// </summary>
    static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "tc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A WAV of a 440 Hz tone whose amplitude at each second is given by level.</summary>
    static string Tone(string path, double seconds, Func<double, double> level, int rate = 44100, int channels = 2)
    {
        // Writes 32-bit float frames that repeat one value on every channel. The frame count is
        // truncated, so 3 s at 44100 Hz gives 132300 frames.
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        for (int i = 0; i < (int)(seconds * rate); i++)
        {
            float s = (float)(level((double)i / rate) * Math.Sin(2 * Math.PI * 440 * i / rate));
            for (int c = 0; c < channels; c++) w.WriteSample(s);
        }
        return path;
    }

    /// <summary>Reads the deck in 10 ms blocks until it gives nothing; returns the frames and the loudest sample.</summary>
    static (int Frames, float Peak) Drain(Deck deck)
    {
        // 882 floats are 441 stereo frames, 10 ms at 44100 Hz. The frame count adds n / 2 because
        // the deck's output is interleaved stereo.
        var buffer = new float[882];
        int frames = 0, n;
        float peak = 0;
        while ((n = deck.Read(buffer, 0, buffer.Length)) > 0)
        {
            frames += n / 2;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buffer[i]));
        }
        return (frames, peak);
    }

    /// <summary>
    /// An endless source: every read fills all the requested samples with the value and returns the
    /// full count.
    /// </summary>
    sealed class Constant(float value) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
        public int Read(float[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++) buffer[offset + i] = value;
            return count;
        }
    }

    [Fact]
    public void Deck_starts_at_startAt_fades_out_and_reports_how_it_finished()
    {
        string dir = TempDir();
        // Silent for the first second, then at 0.5 for two seconds.
        var track = new Track { Path = Tone(Path.Combine(dir, "a.wav"), 3, t => t < 1 ? 0 : 0.5) };
        var ends = new List<bool>();
        var skipped = new Deck(track, null, startAt: TimeSpan.FromSeconds(1));
        skipped.Finished += (_, natural) => ends.Add(natural);
        // Starting at 1 s into a 3 s file leaves 2 s.
        Assert.Equal(2, skipped.Left.TotalSeconds, 2);
        var (frames, peak) = Drain(skipped);
        // 2 s × 44100 = 88200 frames. The peak is the tone's full 0.5, and reading to the end
        // reports a natural finish.
        Assert.Equal((88200, 0.5), (frames, Math.Round(peak, 2)));
        Assert.Equal([true], ends);

        // Gain 0.5 and a music level of 0.5 give a quarter of the tone.
        var fading = new Deck(track, new MusicLevel { Target = 0.5f }) { Gain = 0.5f };
        fading.Finished += (_, natural) => ends.Add(natural);
        // 88200 floats are one second of stereo. The first read covers the silent second, and the
        // next covers the tone at 0.5 × 0.5 × 0.5 = 0.125.
        var second = new float[88200];
        fading.Read(second, 0, second.Length);
        Assert.Equal(0f, second.Max(Math.Abs));
        fading.Read(second, 0, second.Length);
        Assert.Equal(0.125, second.Max(Math.Abs), 2);
        // After a 0.1 s fade, the read still returns the full count. Its first 4000 floats still
        // carry the tone, and all after 8820 floats (0.1 s) is silent. Only the next read returns
        // 0, and Finished then reports false.
        fading.FadeOut(0.1);
        Assert.True(fading.FadingOut);
        Assert.Equal(second.Length, fading.Read(second, 0, second.Length));
        Assert.True(second.Take(4000).Max(Math.Abs) > 0.1f);
        Assert.Equal(0f, second.Skip(8820).Max(Math.Abs));
        Assert.Equal(0, fading.Read(second, 0, second.Length));
        Assert.Equal([true, false], ends);
        Assert.True(fading.Done);

        // A mono file at another rate comes out at 44100 Hz stereo, just as long.
        var mono = new Deck(new Track { Path = Tone(Path.Combine(dir, "m.wav"), 1, _ => 0.5, 22050, 1) }, null);
        Assert.Equal((44100, 2), (mono.WaveFormat.SampleRate, mono.WaveFormat.Channels));
        Assert.InRange(Drain(mono).Frames, 44000, 44200);
    }

    [Fact]
    public void Analyzer_finds_cue_in_fade_and_end_and_keeps_them_for_next_time()
    {
        string dir = TempDir();
        // 1 s of silence, 4 s of tone, a 2 s fade and 1 s of silence.
        string song = Tone(Path.Combine(dir, "song.wav"), 8, t => t < 1 || t > 7 ? 0 : t < 5 ? 0.5 : 0.5 * (7 - t) / 2);
        // A new analyzer has nothing yet; Soon starts the work, and the loop waits up to 200 × 50
        // ms = 10 s.
        var analyzer = new Analyzer(dir);
        Assert.Null(analyzer.Get(song));
        analyzer.Soon([song]);
        for (int i = 0; i < 200 && analyzer.Get(song) == null; i++) Thread.Sleep(50);
        var a = analyzer.Get(song)!;
        // With precision 1, both sides are rounded to one decimal, so cue-in and end must fall
        // within about 50 ms of 1 s and 7 s.
        Assert.Equal(1, a.CueIn, 1);
        Assert.Equal(7, a.End, 1);
        Assert.InRange(a.FadeStart, 4.9, 5.2);
        // A 440 Hz sine at half scale on both sides is -6.7 LUFS; the louder part of the fade
        // counts too and brings it down a little.
        Assert.InRange(a.Loudness, -8, -7);
        // A second analyzer on the same folder returns an equal result and holds one entry without
        // analyzing again, so results are read back from the folder.
        var again = new Analyzer(dir);
        Assert.Equal(a, again.Get(song));
        Assert.Equal(1, again.Count);
    }

    [Fact]
    public void Recorder_writes_an_mp3_that_decodes_to_the_same_length()
    {
        var recorder = new Recorder();
        recorder.Start(TempDir(), "Test show", 0, false);
        // 1764 floats are 882 stereo frames, 20 ms, so 100 blocks make 2 s. The phase b × 882 + i
        // / 2 gives both channels of a frame the same sample and carries the sine across blocks.
        var block = new float[1764];
        for (int b = 0; b < 100; b++)
        {
            for (int i = 0; i < block.Length; i++) block[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (b * 882 + i / 2) / 44100);
            recorder.Feed(block, 0, block.Length);
        }
        string file = recorder.Stop();
        using var reader = new AudioFileReader(file);
        var buffer = new float[8820];
        int samples = 0, n;
        float peak = 0;
        while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            samples += n;
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buffer[i]));
        }
        // Decoded length may run a little over 2 s, and the peak may stray around 0.5 through
        // lossy coding.
        Assert.InRange(samples / 2 / 44100.0, 2, 2.15);
        Assert.InRange(peak, 0.45f, 0.56f);
    }

    [Fact]
    public void OnAirBus_ducks_the_music_while_the_microphone_is_on()
    {
        // Music is a steady 1, and OnAir keeps the last sample of each block sent to air. 44100
        // floats are half a second of stereo, long enough for the level to settle.
        var bus = new OnAirBus(new Constant(1f)) { DuckLevel = 0.3f };
        float air = 0;
        bus.OnAir = (b, o, c) => air = b[o + c - 1];
        var buffer = new float[44100];
        bus.Read(buffer, 0, buffer.Length);
        Assert.Equal((1f, 1f), (buffer[buffer.Length - 1], air));
        var mic = new Constant(0.2f);
        bus.SetMic(mic, true);
        bus.Read(buffer, 0, buffer.Length);
        // With the mic on, the returned buffer holds only the music ducked to 0.3, while the air
        // mix adds the mic: 0.3 + 0.2 = 0.5.
        Assert.Equal(0.3f, buffer[buffer.Length - 1], 3);
        Assert.Equal(0.5f, air, 3);
        bus.SetMic(mic, false);
        bus.Read(buffer, 0, buffer.Length);
        Assert.Equal((1f, 1f), (buffer[buffer.Length - 1], air));
    }
}
