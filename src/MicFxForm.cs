/*
 * Edits microphone processing settings by filling the controls from a MicFxSettings through Fill,
 * and by rebuilding one when OK is pressed. Choosing a preset refills every control from
 * MicFxSettings.For but keeps the on/off box as the user left it. Fill itself changes the preset
 * selection, so the _filling flag stops the preset handler from reacting to it. On OK the result
 * starts from the chosen preset, so settings with no control here, such as the filter frequencies
 * and the leveller, take the preset's values, and the control values are laid over them.
 */
using System.Windows.Forms;

namespace TalkCaster;

/// <summary>Microphone processing setup. Picking a preset fills everything in.</summary>
public sealed class MicFxForm : SimpleDialog
{
    /// <summary>
    /// True only while Fill runs, so the preset handler ignores the selection change that Fill
    /// makes.
    /// </summary>
    private bool _filling;

    public MicFxForm(MicFxSettings s) : base("Microphone processing", 560, 680)
    {
        // Result holds s.Copy() until OK replaces it, so it is never null after construction.
        Result = s.Copy();

        Add("", _on);
        _preset.Items.AddRange(MicFxSettings.PresetNames); Add("Pre&set (choosing one fills in the settings below)", _preset);
        Add("", _hp);
        Add("Noise &gate: turn the microphone down below this level, in dB (minus 90 is off)", _gate);
        Add("&Bass, in dB", _bass);
        Add("Pr&esence (clearer speech), in dB", _presence);
        Add("&Treble, in dB", _treble);
        Add("&Compressor starts at this level, in dB", _thresh);
        Add("Compressor r&atio", _ratio);
        Add("&Makeup gain after the compressor, in dB", _makeup);
        Add("&De-esser: turn S sounds down by up to this many dB (0 is off)", _deEss);
        // The handler is attached after this first Fill, so seeding the form can't overwrite the
        // incoming values with a preset's.
        Fill(s);
        _preset.SelectedIndexChanged += (_, _) =>
        {
            if (_filling || _preset.SelectedItem is not string p) return;
            // The on/off state is saved and put back because Fill also sets the check box from the
            // preset.
            bool e = _on.Checked;
            Fill(MicFxSettings.For(p));
            _on.Checked = e;
        };

        OkCancel(() =>
        {
            // Settings that have no control on this form take the chosen preset's values.
            var r = MicFxSettings.For(_preset.SelectedItem as string ?? "Natural");
            // The fallback to "Natural" applies only when nothing is selected; Fill always selects
            // an index of at least 0.
            r.Enabled = _on.Checked;
            r.HighPass = _hp.Checked; r.GateThreshold = (double)_gate.Value;
            r.Bass = (double)_bass.Value; r.Presence = (double)_presence.Value; r.Treble = (double)_treble.Value;
            r.Threshold = (double)_thresh.Value; r.Ratio = (double)_ratio.Value; r.Makeup = (double)_makeup.Value;
            r.DeEss = (double)_deEss.Value;
            Result = r;
            return true;
        });
    }

    public MicFxSettings Result { get; private set; }

    private void Fill(MicFxSettings s)
    {
        // Clamps each value into its control's range so setting Value can't throw; a stored Bass
        // of 15 shows as 12.
        decimal C(NumericUpDown n, double v) => Math.Clamp((decimal)v, n.Minimum, n.Maximum);
        _filling = true;
        _on.Checked = s.Enabled;
        // IndexOf gives -1 for a preset name not in the list, which Math.Max turns into the first
        // preset.
        _preset.SelectedIndex = Math.Max(0, Array.IndexOf(MicFxSettings.PresetNames, s.Preset));
        _hp.Checked = s.HighPass;
        _gate.Value = C(_gate, s.GateThreshold);
        _bass.Value = C(_bass, s.Bass); _presence.Value = C(_presence, s.Presence); _treble.Value = C(_treble, s.Treble);
        _thresh.Value = C(_thresh, s.Threshold); _ratio.Value = C(_ratio, s.Ratio); _makeup.Value = C(_makeup, s.Makeup);
        _deEss.Value = C(_deEss, s.DeEss);
        _filling = false;
    }

    private readonly CheckBox _on = new() { Text = "&Process my microphone", AutoSize = true };
    private readonly ComboBox _preset = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly CheckBox _hp = new() { Text = "Cut &rumble below 80 Hz", AutoSize = true };
    private readonly NumericUpDown _gate = Num(-90, -20, 1);
    private readonly NumericUpDown _bass = Num(-12, 12, .5m);
    private readonly NumericUpDown _presence = Num(-12, 12, .5m);
    private readonly NumericUpDown _treble = Num(-12, 12, .5m);
    private readonly NumericUpDown _thresh = Num(-50, 0, 1);
    private readonly NumericUpDown _ratio = Num(1, 20, .5m);
    private readonly NumericUpDown _makeup = Num(0, 24, .5m);
    private readonly NumericUpDown _deEss = Num(0, 12, 1);

    /// <summary>
    /// Half-step controls show one decimal place so values like 2.5 are visible; whole-step
    /// controls show integers.
    /// </summary>
    private static NumericUpDown Num(decimal min, decimal max, decimal step) => new()
    {
        Minimum = min, Maximum = max, Increment = step,
        DecimalPlaces = step < 1 ? 1 : 0, Width = 90,
    };
}
