/*
 * Shows one rotary knob per part control, a checkbox for the portamento switch, and a row of macro
 * knobs, and turns each user move into a Control Change on the Part channel. Knob and checkbox
 * moves go through OnKnob, which records the value, marks it touched and sends it through
 * SendControl. Macro knobs go through OnMacro, which blends each target between its From and To
 * values. The arrays values, sent and touched are all indexed by position in PartControls.All.
 * ResetAll and Resend read them back to send defaults or repeat what the player changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Controls;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;

namespace Integra7Control.App.Views;

/// <summary>
/// The Part Controls: a grid of rotary knobs, one per <see cref="PartControl"/>, that send Control Changes
/// on the Part channel live as the knob moves so the player can shape the sound.
/// <para>Nothing here is saved in the Studio Set, so the knobs start at their defaults.  "Resend"
/// re-sends the tone and any control the player moved, which is what you want after the Integra-7 has been
/// switched on.</para>
/// </summary>
public sealed class PartControlsPanel : Grid
{
    readonly Integra7Midi midi;
    readonly WorkbenchSettings settings;
    readonly Action<string> status;
    readonly Action onEditMacros;
    readonly Func<bool> resendTone;

    /// <summary>
    /// Fixed when the panel is built; every per-control array below has this length and is indexed
    /// by position in PartControls.All.
    /// </summary>
    readonly int count = PartControls.All.Count;
    /// <summary>
    /// Raw value the player last chose for each control, with the switch held as 0 or 1; Resend
    /// sends these.
    /// </summary>
    readonly int[] values;
    /// <summary>
    /// Value that last went out successfully for each control (switch as 0 or 127), or -1 if
    /// nothing has been sent yet; OnMacro uses it to skip repeats.
    /// </summary>
    readonly int[] sent;
    /// <summary>
    /// Set when the player moves a control and cleared by ResetAll; Resend only sends controls that
    /// are flagged here.
    /// </summary>
    readonly bool[] touched;
    /// <summary>
    /// The slot for the switch stays null because it has a checkbox instead of a knob.
    /// </summary>
    readonly Knob[] knobs;
    readonly TextBlock[] valueTexts;
    readonly CheckBox portamento = new();

    readonly Knob[] macroKnobs = new Knob[PartControls.NumMacros];
    readonly TextBlock[] macroNames = new TextBlock[PartControls.NumMacros];
    readonly TextBlock[] macroValues = new TextBlock[PartControls.NumMacros];
    /// <summary>
    /// Each macro knob's current position from 0 to 100; Resend replays the positions that are
    /// above zero.
    /// </summary>
    readonly int[] macroPercent = new int[PartControls.NumMacros];

    /// <summary>The Part channel the knobs send to.</summary>
    int Channel => settings.PartChannel;

    /// <summary>The "Edit Macros..." button, macro heading and macro knobs, for the owner to place.</summary>
    public Control MacrosView { get; }

    /// <summary>Raised after a control actually goes out on the wire (channel, CC number, value).</summary>
    public event Action<int, int, int>? ControlSent;

    public PartControlsPanel(Integra7Midi midi, WorkbenchSettings settings, Action<string> status,
        Action onEditMacros, Func<bool> resendTone)
    {
        this.midi = midi;
        this.settings = settings;
        this.status = status;
        this.onEditMacros = onEditMacros;
        this.resendTone = resendTone;
        values = PartControls.All.Select(c => c.Default).ToArray();
        // -1 never equals a CC value, so the first macro move always sends every target.
        sent = Enumerable.Repeat(-1, count).ToArray();
        touched = new bool[count];
        knobs = new Knob[count];
        valueTexts = new TextBlock[count];

        RowDefinitions = new RowDefinitions("Auto,Auto,Auto");

        // The knobs, four across, leaving the switch (portamento) to its own row below them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*")
        };
        // cell counts only the knobs placed, so skipping the switch leaves no gap; if control 5 is
        // the switch, control 6 lands in cell 5, which is row 1, column 1.
        var cell = 0;
        for (var i = 0; i < count; i++)
        {
            if (PartControls.All[i].IsSwitch)
                continue;                                            // Portamento Switch gets the switch row
            // A new grid row starts at every multiple of four placed knobs.
            if (cell % 4 == 0)
                grid.RowDefinitions!.Add(new RowDefinition(GridLength.Auto));

            var pc = PartControls.All[i];
            // Copied because the for variable is shared by every iteration, so a lambda capturing
            // i directly would see count after the loop ends.
            var index = i;
            var box = MakeKnobCell(pc.Name, out var knob, out var valueText);
            knob.Minimum = 0;
            knob.Maximum = 127;
            knob.DefaultValue = pc.Default;
            knob.Value = pc.Default;
            knob.ArcFromCenter = pc.IsOffset;                       // bipolar controls fill the arc from centre
            knob.ValueChangedByUser += v => OnKnob(index, v);
            ToolTip.SetTip(knob,
                $"{pc.Name} - CC {pc.Cc}" + (pc.IsOffset ? " (0 = the tone's own setting)" : "")
                + ". Drag, mouse wheel or arrow keys; double-click to reset.");
            valueText.Text = pc.ValueText(pc.Default);
            knobs[i] = knob;
            valueTexts[i] = valueText;
            Grid.SetColumn(box, cell % 4);
            Grid.SetRow(box, cell / 4);
            grid.Children.Add(box);
            cell++;
        }

        // The Portamento Switch: on/off, clearly labelled.
        var portaIndex = Enumerable.Range(0, count).First(i => PartControls.All[i].IsSwitch);
        var porta = PartControls.All[portaIndex];
        portamento.Content = porta.Name;
        ToolTip.SetTip(portamento, $"{porta.Name} - CC {porta.Cc} (on = 127, off = 0)");
        // The checkbox passes 1 or 0 as the raw value; SendControl turns any nonzero value into
        // 127.
        portamento.IsCheckedChanged += (_, _) => OnKnob(portaIndex, portamento.IsChecked == true ? 1 : 0);

        // Reset / Resend.
        var reset = new Button { Content = "Reset" };
        ToolTip.SetTip(reset, "Set all part controls back to their defaults (and send them).");
        reset.Click += (_, _) => ResetAll();
        var resend = new Button { Content = "Resend" };
        ToolTip.SetTip(resend, "Send the tone and the part controls you've changed again (e.g. after switching the Integra-7 on).");
        resend.Click += (_, _) => Resend();
        var buttons = new DockPanel { Margin = new Thickness(0, 4, 0, 2) };
        var resetRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        resetRow.Children.Add(reset);
        resetRow.Children.Add(resend);
        DockPanel.SetDock(resetRow, Dock.Right);
        buttons.Children.Add(resetRow);
        buttons.Children.Add(portamento);

        var heading = new TextBlock { Text = "Part Controls", Classes = { "heading" } };
        ToolTip.SetTip(heading, "Control Changes on the Part channel - they shape the sound live and aren't stored in the Studio Set.");

        // Macros. Each macro's name belongs with its own knob.
        var editButton = new Button { Content = "Edit Macros..." };
        ToolTip.SetTip(editButton, "Name the macros and choose the part controls each one moves.");
        editButton.Click += (_, _) => onEditMacros();
        var macroHeading = new TextBlock { Text = "Macros", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0), Classes = { "heading" } };
        ToolTip.SetTip(macroHeading, "Each macro knob moves up to 4 part controls together.");

        var macros = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto")
        };
        for (var m = 0; m < PartControls.NumMacros; m++)
        {
            var macro = m;
            var cellPanel = MakeKnobCell("", out var knob, out var valueText);
            // Index 0 is the empty name label that MakeKnobCell puts above the knob.
            cellPanel.Children.RemoveAt(0);                          // the name label goes below the knob instead
            var name = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12, FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };
            cellPanel.Children.Add(name);
            knob.Minimum = 0;
            // Macro knobs read as a percentage, which OnMacro scales to 0.0 to 1.0.
            knob.Maximum = 100;
            knob.DefaultValue = 0;
            knob.Value = 0;
            knob.ValueChangedByUser += v => OnMacro(macro, v);
            macroKnobs[m] = knob;
            macroNames[m] = name;
            macroValues[m] = valueText;
            valueText.Text = "0%";
            Grid.SetColumn(cellPanel, m);
            macros.Children.Add(cellPanel);
        }

        DockPanel.SetDock(editButton, Dock.Right);
        var macroTop = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 6),
            Children = { editButton, macroHeading }
        };
        DockPanel.SetDock(macroTop, Dock.Top);
        // It is not added to this panel's children; the owner places it through the public
        // property.
        MacrosView = new DockPanel
        {
            Children =
            {
                macroTop,
                macros
            }
        };

        Children.Add(heading);
        Grid.SetRow(heading, 0);
        Children.Add(grid);
        Grid.SetRow(grid, 1);
        Children.Add(buttons);
        Grid.SetRow(buttons, 2);

        // Sets the macro names and tooltips from the current settings once the cells exist.
        RefreshMacroLabels();
    }

    /// <summary>
    /// Builds a name label, then the knob, then the value text; the macro loop depends on the label
    /// being child 0.
    /// </summary>
    static StackPanel MakeKnobCell(string name, out Knob knob, out TextBlock valueText)
    {
        knob = new Knob { Width = 42, Height = 42, HorizontalAlignment = HorizontalAlignment.Center };
        valueText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12 };
        return new StackPanel
        {
            Margin = new Thickness(2, 2, 2, 4),
            Children =
            {
                new TextBlock { Text = name, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis },
                knob,
                valueText
            }
        };
    }

    /// <summary>Sends one part control (switches are 0/127).</summary>
    string? SendControl(int index, int raw)
    {
        var pc = PartControls.All[index];
        // For the switch, any nonzero raw value sends 127 and zero sends 0.
        var value = pc.IsSwitch ? (raw == 0 ? 0 : 127) : raw;
        var error = midi.SendControlChange(Channel, pc.Cc, value);
        if (error is null)
        {
            // sent is updated and ControlSent is raised only on success, so after a failure the
            // next macro move tries that value again.
            sent[index] = value;
            ControlSent?.Invoke(Channel, pc.Cc, value);
        }
        return error;
    }

    void OnKnob(int index, int value)
    {
        values[index] = value;
        touched[index] = true;
        // The switch's slot is null because the checkbox shows its own state.
        if (valueTexts[index] is not null)
            valueTexts[index]!.Text = PartControls.All[index].ValueText(value);

        // The value and touched flag are already stored, so a later Resend still sends this move
        // even if no port is open now.
        if (!midi.IsOpen)
        {
            status("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.");
            return;
        }
        var error = SendControl(index, value);
        if (error is not null)
            status(error);
    }

    void OnMacro(int macro, int percent)
    {
        macroPercent[macro] = percent;
        macroValues[macro].Text = percent + "%";
        if (!midi.IsOpen)
        {
            status("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.");
            return;
        }

        // Example: From 20, To 100 at 25% gives 20 + 80 × 0.25 = 40; a reversed range, From 100
        // and To 0, gives 75 at the same position.
        var t = percent / 100.0;
        foreach (var target in settings.Macros[macro].Targets)
        {
            // Targets that point outside PartControls.All are ignored rather than indexed.
            if (target.Control < 0 || target.Control >= count)
                continue;
            var pc = PartControls.All[target.Control];
            // Macro sends do not change values, touched or the part knobs' display, so Resend
            // replays macros separately.
            var value = (int)Math.Round(target.From + (target.To - target.From) * t);
            // A switch target counts as on from 64 upward.
            if (pc.IsSwitch)
                value = value >= 64 ? 127 : 0;
            // Many percent steps round to the same CC value, for example over a range of 0 to 10,
            // and those are not sent again.
            if (value == sent[target.Control])
                continue;
            var error = SendControl(target.Control, value);
            if (error is not null)
                status(error);
        }
    }

    void ResetAll()
    {
        if (!midi.IsOpen)
        {
            status("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.");
            return;
        }
        // The loop keeps going after a failed send; the ?? keeps the most recent error for the
        // status line.
        string? error = null;
        for (var i = 0; i < count; i++)
        {
            var pc = PartControls.All[i];
            values[i] = pc.Default;
            touched[i] = false;
            if (knobs[i] is not null) knobs[i]!.Value = pc.Default;
            if (valueTexts[i] is not null) valueTexts[i]!.Text = pc.ValueText(pc.Default);
            // Every control is sent at its default, whether or not it was touched.
            error = SendControl(i, pc.Default) ?? error;
        }
        // Unchecking the switch goes through OnKnob, which marks it touched; clear that flag again.
        portamento.IsChecked = false;
        touched[Enumerable.Range(0, count).First(i => PartControls.All[i].IsSwitch)] = false;
        // Reports the last error if there was one, otherwise the channel used.
        status(error ?? $"Part controls reset to their defaults on channel {Channel}.");
    }

    void Resend()
    {
        if (!midi.IsOpen)
        {
            status("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.");
            return;
        }
        // The tone goes first; its result only changes the wording of the status message.
        var toneResent = resendTone();
        var resent = 0;
        string? error = null;
        for (var i = 0; i < count; i++)
        {
            if (!touched[i])
                continue;
            // resent counts every attempt, including failed ones.
            error = SendControl(i, values[i]) ?? error;
            resent++;
        }
        // Macros: re-send their current position too.
        for (var m = 0; m < PartControls.NumMacros; m++)
            foreach (var t in settings.Macros[m].Targets)
                if (t.Control >= 0 && t.Control < count)
                    sent[t.Control] = -1;                              // force re-send
        // A macro at 0% is not replayed, so its targets only go out if they are touched part
        // controls.
        for (var m = 0; m < PartControls.NumMacros; m++)
            if (macroPercent[m] > 0)
                OnMacro(m, macroPercent[m]);
        status(error ?? $"Resent {(toneResent ? "the tone and " : "")}{resent} part control{(resent == 1 ? "" : "s")} on channel {Channel}.");
    }

    /// <summary>Refreshes the knob tooltips/names from the macro settings (after Edit Macros).</summary>
    public void RefreshMacroLabels()
    {
        for (var m = 0; m < PartControls.NumMacros; m++)
        {
            var macro = settings.Macros[m];
            var targets = macro.Targets.Where(t => t.Control >= 0 && t.Control < count)
                .Select(t => PartControls.All[t.Control].Name).ToList();
            // A macro shows its name only if it has a non-blank name and at least one valid
            // target; a named macro whose targets are all out of range still shows as "not used",
            // dimmed.
            var used = targets.Count > 0 && !string.IsNullOrWhiteSpace(macro.Name);
            macroNames[m].Text = used ? macro.Name : "not used";
            macroNames[m].Opacity = used ? 1 : 0.55;
            // The tooltip lists every valid target's name even when the macro has no name.
            ToolTip.SetTip(macroKnobs[m],
                targets.Count == 0
                    ? "No part controls assigned - click Edit Macros..."
                    : $"{macro.Name}: {string.Join(", ", targets)}. Double-click = 0%.");
        }
    }
}
