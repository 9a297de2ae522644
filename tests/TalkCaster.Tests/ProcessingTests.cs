/*
 * Unit-tests the FM processor and noise gate on generated tones, and the DSP chain whose plug-ins
 * run in a separate helper process.
 */
using System.Diagnostics;
using Xunit;

namespace TalkCaster.Tests;

public class ProcessingTests
{
    static float[] Tone(float level, int seconds = 2) =>
        Enumerable.Range(0, 44100 * seconds * 2).Select(i => level * (float)Math.Sin(2 * Math.PI * 1000 * (i / 2) / 44100.0)).ToArray();

    static float[] Fm(FmSettings s, float[] input)
    {
        var fm = new FmProcessor(s);
        float[] b = (float[])input.Clone();
        // Blocks of 8820 floats (0.1 s of stereo), with a shorter last block, as playback would
        // feed them.
        for (int i = 0; i < b.Length; i += 8820) fm.Process(b, i, Math.Min(8820, b.Length - i));
        return b;
    }

    [Fact]
    public void Fm_sound_keeps_a_ceiling_and_each_profile_sounds_its_own()
    {
        float[] loud = Fm(new FmSettings(), Tone(1f));
        // Only the second half is checked, after the processor has settled.
        Assert.True(loud.Skip(loud.Length / 2).Max(Math.Abs) <= 0.9f);
        float[] input = Tone(0.1f);
        double Rms(float[] b) => Math.Sqrt(b.Skip(b.Length / 2).Average(x => x * x));
        var levels = FmSettings.Styles.Select(style => Rms(Fm(new FmSettings { Style = style }, input)))
            .Concat(FmStations.All.Select(st => Rms(Fm(new FmSettings { Station = st.Name }, input)))).ToList();
        // Rounded to four places, each style and station must give a different level.
        Assert.Equal(levels.Count, levels.Select(l => Math.Round(l, 4)).Distinct().Count());
        foreach (FmStation st in FmStations.All)
        {
            var gate = new NoiseGate(st.GateDb, st.GateRangeDb, st.GateReleaseMs);
            float[] hiss = Tone(0.0005f, 1);
            gate.Process(hiss, 0, hiss.Length);
            Assert.False(gate.Open, st.Name);
        }
    }

    [Fact]
    public void Dsp_chain_runs_through_the_helper_and_says_once_when_it_dies()
    {
        using var chain = new DspChain([new DspPlugin { Path = "/plugins/dsp_one.dll" }]);
        Assert.Equal([(true, "dsp_one")], chain.Status);
        float[] b = [0.8f, -0.4f];
        Assert.True(chain.Process(b, 0, 2));
        Assert.Equal([0.4f, -0.2f], b);
        int died = 0;
        chain.Died += _ => died++;
        int me = Process.GetCurrentProcess().Id;
        foreach (string dir in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
            try
            {
                // Kills helper processes that are children of this test: field 4 of /proc/pid/stat
                // is the parent id. Processes that vanish mid-scan throw IOException and are
                // skipped.
                if (File.ReadAllText(dir + "/cmdline").Contains("DspHost.exe") && File.ReadAllText(dir + "/stat").Split(' ')[3] == me.ToString())
                    Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            }
            catch (IOException) { }
        // Waits up to 2 seconds (100 × 20 ms) for the chain to notice.
        for (int i = 0; i < 100 && !chain.Dead; i++) Thread.Sleep(20);
        Assert.False(chain.Process(b, 0, 2));
        Thread.Sleep(200);
        Assert.True(chain.Dead);
        // Died fires exactly once, even after a later failed Process call.
        Assert.Equal(1, died);
    }
}
