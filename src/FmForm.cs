/*
 * Shows a dialog that edits a copy of the given FmSettings and, when OK is pressed, replaces
 * Result with new settings read back from the controls. The station list's item 0 is "None", so
 * every station index is shifted by one, both when the list is filled and when it is read. A local
 * Refresh routine keeps the description box and the Style list's enabled state in step with the
 * station choice. Result starts as a copy of the input, so cancelling leaves it equal to the
 * original settings.
 */
using System;
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>The FM radio sound's options: a station list (pick the sound of a classic
/// Dallas-Fort Worth FM station, or 'None' for TalkCaster's own sound by Style), then
/// brightness, bass, stereo width, the noise gate and the radio voice.</summary>
public sealed class FmForm : SimpleDialog
{
    public FmSettings Result { get; private set; }

    public FmForm(FmSettings s) : base("FM radio sound", 600, 560)
    {
        Result = s.Copy();

        var station = Add("Classic Dallas-Fort Worth &station sound", new ComboBox
        { DropDownStyle = ComboBoxStyle.DropDownList, Width = 460 });
        station.Items.Add("None: use the Style below");
        foreach (FmStation t in FmStations.All) station.Items.Add(t.Name);
        // Array.IndexOf returns -1 for a station that is not in FmStations.All, so adding one
        // selects "None" (index 0) in that case as well.
        station.SelectedIndex = s.StationSound == null ? 0 : Array.IndexOf(FmStations.All, s.StationSound) + 1;

        var about = Add("What this station sounds like", new TextBox
        {
            ReadOnly = true, Multiline = true, Width = 460, Height = 70, TabStop = true,
        });
        var style = Add("S&tyle (when no station is chosen)", new ComboBox
        { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 });
        style.Items.AddRange(new object[]
        {
            "Clean (light compression, natural)",
            "Classic FM (dense and punchy, like most FM stations)",
            "Loud (as loud as the loudest stations)",
        });
        // Math.Max turns a -1 from a Style missing in FmSettings.Styles into the first entry.
        style.SelectedIndex = Math.Max(0, Array.IndexOf(FmSettings.Styles, s.Style));

        void Refresh()
        {
            // Subtracting one skips the "None" item, so list index 3 maps to FmStations.All[2].
            FmStation f = station.SelectedIndex > 0 ? FmStations.All[station.SelectedIndex - 1] : null;
            // The format "+0.#;-0.#;0" forces a sign, so 2.5 shows as "+2.5", -3 as "-3" and 0 as
            // "0".
            about.Text = f == null
                ? "TalkCaster's own FM sound, set by the Style below."
                : f.About + " Microphone gate: " + f.GateDb.ToString("0") + " dB, turns the room down " + f.GateRangeDb.ToString("0") + " dB, closes in " + f.GateReleaseMs + " ms. "
                  + "Voice: bass " + f.Mic.Bass.ToString("+0.#;-0.#;0") + " dB at " + f.Mic.BassHz.ToString("0") + " Hz, presence " + f.Mic.Presence.ToString("+0.#;-0.#;0") + " dB at " + f.Mic.PresenceHz.ToString("0") + " Hz, highs " + f.Mic.Treble.ToString("+0.#;-0.#;0") + " dB, compression " + f.Mic.Ratio.ToString("0.#") + " to 1.";
            // Style only applies when no station is chosen, so it is disabled otherwise.
            style.Enabled = f == null;
        }
        station.SelectedIndexChanged += (_, _) => Refresh();
        // The event fires only on later changes, so this call fills the box for the starting
        // selection.
        Refresh();

        var bright = Add("&Brightness of the highs, 0 to 10 (6 = as the station or style sounds)", new NumericUpDown
        { Minimum = 0, Maximum = 10, Value = Math.Clamp(s.Brightness, 0, 10), Width = 80 });
        var bass = Add("Bass &punch, 0 to 10 (5 = as the station or style sounds)", new NumericUpDown
        { Minimum = 0, Maximum = 10, Value = Math.Clamp(s.Bass, 0, 10), Width = 80 });
        var wide = Add("", new CheckBox
        {
            Text = "A little extra stereo &width for music (the microphone always stays centered)",
            AutoSize = true, Checked = s.Wide,
        });
        var gate = Add("", new CheckBox
        {
            Text = "FM station noise &gate on the microphone and line in (with a station chosen, that station's own gate)",
            AutoSize = true, Checked = s.RadioGate,
        });
        var dry = Add("", new CheckBox
        {
            Text = "Radio &voice on the microphone: the station's own mic bass, presence, highs, compression and de-esser, or the dry radio voice (used instead of Microphone processing)",
            AutoSize = true, MaximumSize = new System.Drawing.Size(560, 0), Checked = s.DryVoice,
        });
        Body.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new System.Drawing.Size(540, 0),
            Text = "When your microphone is on, the FM sound automatically eases the bass boom and the sparkle, so your voice stays clear. Changes are heard as soon as you press OK."
        });

        OkCancel(delegate
        {
            Result = new FmSettings
            {
                Style = FmSettings.Styles[Math.Max(0, style.SelectedIndex)],
                Brightness = (int)bright.Value,
                Bass = (int)bass.Value, Wide = wide.Checked, RadioGate = gate.Checked, DryVoice = dry.Checked,
                Station = station.SelectedIndex > 0 ? FmStations.All[station.SelectedIndex - 1].Name : "",
            };
            return true;
        });
    }
}
