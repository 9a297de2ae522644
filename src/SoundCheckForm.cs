/*
 * Listens to the chosen microphone for about ten seconds without broadcasting, then writes and
 * speaks advice about the level. Each 100 ms it reads a block, runs it through MicProcessor when
 * the user's processing is enabled, so the verdict reflects the processed sound, and feeds a
 * LevelMeter. Every fifth read takes one meter reading, and Verdict turns the collected peaks and
 * louder RMS values into advice. The Start button stays disabled while a check runs.
 */
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>
/// Ten seconds of listening to the microphone, then whether it's too quiet,
/// too loud, or just right. Nothing is broadcast while it runs.
/// </summary>
public sealed class SoundCheckForm : SimpleDialog
{
    private readonly TextBox _result;
    private readonly Button _start;
    private readonly string _device;
    private readonly MicFxSettings _fx;

    public SoundCheckForm(string micDevice, MicFxSettings fx) : base("Sound check", 600, 340)
    {
        _result = new TextBox { Width = 520, Height = 160, Multiline = true, ReadOnly = true,
            BackColor = System.Drawing.SystemColors.Window };
        _device = micDevice;
        _fx = fx;
        Add("&Result", _result);
        _result.Text = "Press Start, then talk as you would on the air for ten seconds. " +
            "Nothing goes on the air during the check.";
        // Start is also the accept button, so Enter begins the check.
        _start = AddButton("&Start the sound check", DialogResult.None, Run);
        CancelButton = AddButton("Close", DialogResult.Cancel, null);
        AcceptButton = _start;
    }

    private async void Run()
    {
        _start.Enabled = false;
        ScreenReader.Speak(this, "Talk now, for ten seconds.", true);
        MicInput? mic = null;
        var meter = new LevelMeter();
        // The null-conditional comparison also covers a null fx, leaving processing off.
        MicProcessor? processor = _fx?.Enabled == true ? new MicProcessor(_fx) : null;
        try
        {
            mic = new MicInput(_device);
            var buf = new float[8820];
            var peaks = new List<double>();
            var rms = new List<double>();
            // A hundred waits of 100 ms give the ten seconds the user is asked to talk for.
            for (int i = 0; i < 100; i++)
            {
                await Task.Delay(100);
                // n can be less than the buffer length, and only those n samples are processed and
                // measured.
                int n = mic.Read(buf, 0, buf.Length);
                processor?.Process(buf, 0, n);
                meter.Measure(buf, 0, n);
                // Fires at i = 4, 9, … 99: twenty readings, each covering five reads, about half a
                // second.
                if (i % 5 == 4)
                {
                    var r = meter.Take();
                    peaks.Add(r.PeakDb);
                    // Readings at or below -60 dB RMS are treated as pauses and left out, so the
                    // average reflects speech.
                    if (r.RmsDb > -60) rms.Add(r.RmsDb);
                }
            }
            _result.Text = Verdict(peaks, rms);
        }
        catch (Exception ex) { _result.Text = "The microphone couldn't be opened: " + ex.Message; }
        finally { mic?.Dispose(); _start.Enabled = true; }
        // Focus moves to the result box so its text can be read again after it is spoken.
        _result.Focus();
        ScreenReader.Speak(this, _result.Text, true);
    }

    private static string Verdict(List<double> peaks, List<double> rms)
    {
        // Fewer than three speech readings means under about a second and a half of audible voice.
        if (rms.Count < 3) return "TalkCaster heard almost nothing. Check that the right microphone is chosen in Tools, Options, and that it isn't muted.";
        double avg = rms.Average(), top = peaks.Max();
        string say = $"Your voice averaged {LevelMeter.Say(avg)} decibels, with peaks at {LevelMeter.Say(top)}. ";
        // The order of checks matters: with an average of -30 and a peak of -2, the peak is not
        // above -1 and the average is not below -38, but it is below -28, so "a little quiet" wins
        // over the near-distortion warning.
        if (top > -1) say += "It's too loud: it reached full scale and will sound distorted. Turn the microphone or mixer down a little.";
        else if (avg < -38) say += "It's too quiet. Turn the microphone or mixer up, or move closer to the microphone.";
        else if (avg < -28) say += "It's a little quiet. Turn the microphone up a bit, or use microphone processing with more makeup gain.";
        else if (top > -4) say += "Good level, but the loudest moments are close to distorting. Turning down a touch would be safer.";
        else say += "That's a good level. You're ready to go on the air.";
        return say;
    }
}
