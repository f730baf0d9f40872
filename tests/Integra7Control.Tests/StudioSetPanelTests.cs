/*
 * Headless UI tests for the Studio Set panel, the Part Controls and the Macros. Tests click and
 * drag in the main window the way a user does, with raw pointer events. They check the MIDI
 * messages the emulated module received and the parameter bytes it now holds. The helpers at the
 * end find a part's row by index, 0 to 15, spread over two columns. They read a row's text cells
 * and buttons and drop a tone from the search results onto a row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Integra7Control.App.Controls;
using Integra7Control.App.Views;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;

namespace Integra7Control.Tests;

/// <summary>The Studio Set panel, the Part Controls and the Macros.</summary>
public class StudioSetPanelTests
{
    [AvaloniaFact]
    public async Task Parts_show_their_tones_a_click_targets_a_part_a_dropped_tone_is_written_and_read_back_and_Send_and_Play_use_its_channel()
    {
        var w = await Ui.StartAsync();
        // Cells of part 1: channel, tone name, bank MSB:LSB, patch number. The INIT tone at 0:0
        // isn't in the sound list.
        Assert.Equal(["1", "(not in sound list)", "0:0", "1"], Cells(w, 0));

        // The click is 120 to the right in the row, away from its buttons. Part index 2 makes the
        // Part channel 3.
        Ui.ClickAt(w, PartRow(w, 2), new Point(120, 12));
        Assert.Equal(3, WorkbenchSettings.Load(out _).PartChannel);

        await DropToneAsync(w, "Marimba", 4);                               // 89:64 patch 24
        await Ui.UntilAsync(() => Cells(w, 4)[1] == "Marimba");
        // The three bytes read back from part 5's tone area are MSB 89, LSB 64 and 23, one less
        // than patch 24.
        Assert.Equal(new byte[] { 89, 64, 23 }, Ui.Module.Read([0x18, 0x00, 0x24, 0x06], 3));
        Assert.Equal(["5", "Marimba", "89:64", "24"], Cells(w, 4));

        var before = Ui.Module.Received.Count;
        Ui.Click(Row(w, 4).Send);
        // Send on part 5 uses channel 5, status nibble 4: B4 for control changes, C4 for the
        // program change.
        Assert.Equal([[0xB4, 0, 89], [0xB4, 32, 64], [0xC4, 23]], Ui.Since(before));

        Ui.Click(Row(w, 4).Play);
        // The row's Play starts a preview that sends note-ons on channel 5 (0x94). The second
        // click stops it.
        await Ui.UntilAsync(() => Ui.Since(before).Any(b => b[0] == 0x94));
        Ui.Click(Row(w, 4).Play);
        await Ui.IdleAsync(300);
        // Stopped, the button shows ▶ again.
        Assert.Equal("▶", Row(w, 4).Play.Content);
    }

    [AvaloniaFact]
    public async Task Choosing_a_Studio_Set_selects_it_on_channel_16_and_learns_its_name_and_the_scan_learns_the_others()
    {
        var w = await Ui.StartAsync();
        // FrontPanelName stores a name on the emulated module under a Studio Set number. The
        // choosing and the scan below read those names back.
        Ui.FrontPanelName(2, "Second Set");
        Ui.FrontPanelName(3, "Third Set");
        Ui.FrontPanelName(1, "First Set");

        var before = Ui.Module.Received.Count;
        w.StudioSetBox.SelectedIndex = 2;
        await Ui.UntilAsync(() => w.StudioSetTitle.Text == "Studio Set 3 - Third Set");
        // Studio Sets are chosen on channel 16 (0xBF/0xCF): bank 85:0, then program 2 for Studio
        // Set 3.
        Assert.Equal([[0xBF, 0, 85], [0xBF, 32, 0], [0xCF, 2]], Ui.Since(before).Take(3));
        Assert.Equal("Third Set", WorkbenchSettings.Load(out _).StudioSetNames[2]);
        // The box lists a set by its number and its learned name.
        Assert.Equal(" 3   Third Set", w.StudioSetBox.SelectedItem);

        // Scan Studio Set Names: confirm, let it read two sets, cancel; it goes back to set 3.
        Ui.Click(w, "Scan Studio Set Names");
        Ui.Click(await Ui.DialogAsync(w, "Scan Studio Set Names"), "Scan");
        // Polls the newest owned window, the scan's progress window, until it has read at least
        // two sets.
        await Ui.UntilAsync(() => Ui.All<ProgressBar>(w.OwnedWindows.Last()).FirstOrDefault()?.Value >= 2);
        Ui.Click(w.OwnedWindows.Last(), "Cancel");
        await Ui.UntilAsync(() => w.StatusText.Text?.StartsWith("Scan cancelled") == true);
        Assert.EndsWith("Returned to Studio Set 3.", w.StatusText.Text);
        // The two sets the scan read before the cancel got their names, along with Third Set
        // learned earlier.
        Assert.Equal(["First Set", "Second Set", "Third Set"], WorkbenchSettings.Load(out _).StudioSetNames.Take(3));
        // The module's current Studio Set is back to 85:0 program 2, set 3, after the cancel.
        Assert.Equal(new byte[] { 85, 0, 2 }, Ui.Module.Read([0x01, 0x00, 0x00, 0x04], 3));
    }

    /// <summary>
    /// Covers knobs, Reset, a macro and Resend, all on the Part channel.
    /// </summary>
    [AvaloniaFact]
    public async Task Part_control_knobs_Reset_Resend_and_a_macro_send_Control_Changes_on_the_Part_channel()
    {
        var w = await Ui.StartAsync();
        // Index 1 makes the Part channel 2, so every control change here has status 0xB1.
        w.PartBox.SelectedIndex = 1;
        var knobs = Ui.All<Knob>(w.PartControlsHost);
        var before = Ui.Module.Received.Count;
        // One wheel notch up on the first knob sends Volume, CC 7, as 101.
        w.MouseWheel(Centre(w, knobs[0]), new Vector(0, 1));                 // Volume 100 -> 101
        Ui.Click(w.PartControlsHost, "Reset");
        Assert.Equal([0xB1, 7, 101], Ui.Module.Received[before].Bytes);
        Assert.Equal([0xB1, 7, 100], Ui.Module.Received[before + 1].Bytes);   // then every control to its default
        // Reset sent 15 messages, counted after the wheel's one.
        Assert.Equal(15, Ui.Module.Received.Count - before - 1);

        // Edit Macros...: Macro 1 moves Cutoff from 64 to 110.
        Ui.Click(w.MacrosHost, "Edit Macros");
        var editor = await Ui.DialogAsync<MacroEditorWindow>(w);
        // Index 0 of the target list is left out, so 1 is added to the Cutoff index.
        Ui.All<ComboBox>(editor)[0].SelectedIndex = 1 + PartControls.Cutoff;
        Ui.All<NumericUpDown>(editor)[0].Value = 64;
        Ui.All<NumericUpDown>(editor)[1].Value = 110;
        Ui.Click(editor, "Close");
        await Ui.IdleAsync();
        Assert.Equal(110, WorkbenchSettings.Load(out _).Macros[0].Targets[0].To);

        var macro = Ui.All<Knob>(w.MacrosHost)[0];
        // Each drag sets the macro to a share of its range, 64 to 110. At 50% Cutoff is 64 + 46 /
        // 2 = 87. The vertical distance sets that share, and the change of dx keeps each press
        // apart from the last.
        foreach (var (dx, dy, cutoff) in new[] { (-10, -75, 87), (0, -300, 110), (10, 300, 64) })   // 50%, 100%, 0%
        {
            Drag(w, macro, dx, dy);
            // Each drag's last message is Cutoff, CC 74, on channel 2.
            Assert.Equal([0xB1, 74, (byte)cutoff], Ui.Module.Received[^1].Bytes);
        }

        // Resend: the part's tone (read from part 2) and the touched controls, on channel 2.
        before = Ui.Module.Received.Count;
        Ui.Click(w.PartControlsHost, "Resend");
        // Resend starts with the part's tone, 0:0 program 0 read from part 2, on channel 2.
        Assert.Equal([[0xB1, 0, 0], [0xB1, 32, 0], [0xC1, 0]], Ui.Since(before).Take(3));
    }

    [AvaloniaFact]
    public async Task Mistakes_an_unloaded_expansion_tone_dropped_an_empty_macro_name_and_no_MIDI_Out_are_caught()
    {
        var w = await Ui.StartAsync();
        var before = Ui.Module.Received.Count;
        // Santoor's expansion isn't loaded, so the drop must stop with a message and send nothing.
        await DropToneAsync(w, "Santoor", 1);                               // 89:96, an expansion not in a slot
        await Ui.IdleAsync();
        Assert.StartsWith("Santoor needs an expansion", w.StatusText.Text);
        Assert.Equal(before, Ui.Module.Received.Count);

        Ui.Click(w.MacrosHost, "Edit Macros");
        var editor = await Ui.DialogAsync<MacroEditorWindow>(w);
        // A blank name is not kept: the macro falls back to its default name.
        Ui.All<TextBox>(editor)[0].Text = "  ";
        Ui.Click(editor, "Close");
        await Ui.IdleAsync();
        Assert.Equal("Macro 1", WorkbenchSettings.Load(out _).Macros[0].Name);

        w.OutBox.SelectedItem = "(none)";
        // With no MIDI Out, a knob turn reports it in the status line instead of sending.
        w.MouseWheel(Centre(w, Ui.All<Knob>(w.PartControlsHost)[0]), new Vector(0, 1));
        Assert.StartsWith("No MIDI Out is open", w.StatusText.Text);
        Ui.Click(w, "Scan Studio Set Names");
        var message = await Ui.DialogAsync(w, "Scan Studio Set Names");
        Assert.Contains(Ui.All<TextBlock>(message), t => t.Text?.StartsWith("Choose the INTEGRA-7 for both MIDI Out and MIDI In") == true);
        Ui.Click(message, "OK");
        // Nothing reached the module in any of these cases.
        Assert.Equal(before, Ui.Module.Received.Count);
    }

    /// <summary>
    /// Checks that a part is reached on its own receive channel. When the module won't confirm a
    /// drop, the tone goes out as bank select and program change on that channel.
    /// </summary>
    [AvaloniaFact]
    public async Task A_part_is_reached_on_its_own_receive_channel_and_a_drop_the_module_does_not_confirm_goes_as_a_program_change()
    {
        var w = await Ui.StartAsync();
        // Poke writes the module's memory directly: value 8 is receive channel 9, counted from 0.
        Ui.Poke([0x18, 0x00, 0x21, 0x00], 8);                               // part 2 receives on channel 9
        Ui.Click(w, "Read Parts");
        // The panel shows channel 9 only after Read Parts reads the poked value back.
        await Ui.UntilAsync(() => Cells(w, 1)[0] == "9");
        Ui.ClickAt(w, PartRow(w, 1), new Point(120, 12));
        Assert.Equal(9, WorkbenchSettings.Load(out _).PartChannel);

        // With another device ID the module stops answering, so the dropped tone can't be
        // confirmed.
        w.DeviceIdBox.Value = 18;                                            // the module no longer answers
        var before = Ui.Module.Received.Count;
        await DropToneAsync(w, "Marimba", 1);
        await Ui.UntilAsync(() => w.StatusText.Text?.Contains("as a program change on channel 9") == true);
        Assert.Equal([[0xB8, 0, 89], [0xB8, 32, 64], [0xC8, 23]],
            Ui.Since(before).Where(b => b[0] != 0xF0));
        // Part 2's tone bytes in the module still end up as 89, 64, 23.
        Assert.Equal(new byte[] { 89, 64, 23 }, Ui.Module.Read([0x18, 0x00, 0x21, 0x06], 3));
    }

    /// <summary>Finds the tone by name and drags its row onto a part row, as a user does.</summary>
    private static async Task DropToneAsync(MainWindow w, string tone, int part)
    {
        // Typing into the search box filters the list. The wait below makes sure the tone is the
        // first row before the drag.
        w.SearchBox.Text = tone;
        await Ui.UntilAsync(() => w.ToneList.ContainerFromIndex(0) is { } c && c.DataContext is ToneRow r && r.Tone.Name == tone);
        // The press is 250 into the row and the drop 120 into the part row, in window coordinates.
        var from = w.ToneList.ContainerFromIndex(0)!.TranslatePoint(new Point(250, 12), w)!.Value;
        var to = PartRow(w, part).TranslatePoint(new Point(120, 12), w)!.Value;
        w.MouseDown(from, MouseButton.Left);
        // A short move down comes first, so the drag is under way before the pointer goes to the
        // part row.
        w.MouseMove(from + new Point(0, 20));
        w.MouseMove(to);
        w.MouseUp(to, MouseButton.Left);
    }

    /// <summary>
    /// Centre of a control, in the window's coordinates.
    /// </summary>
    private static Point Centre(Window w, Control c) => c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;

    /// <summary>
    /// A vertical drag on a knob, starting dx to the side of its centre.
    /// </summary>
    private static void Drag(Window w, Control c, double dx, double dy)
    {
        var p = Centre(w, c) + new Point(dx, 0);   // not where the last press was: that would be a double-click
        w.MouseDown(p, MouseButton.Left);
        w.MouseMove(p + new Point(0, dy));
        w.MouseUp(p + new Point(0, dy), MouseButton.Left);
    }

    /// <summary>
    /// Parts 0 to 7 are in the left column and 8 to 15 in the right. part % 8 picks the row within
    /// the column.
    /// </summary>
    private static Border PartRow(MainWindow w, int part) =>
        (part < 8 ? w.PartsLeft : w.PartsRight).Children.OfType<Border>().ElementAt(part % 8);

    /// <summary>
    /// A row's grid holds Play and then Send as its first two buttons.
    /// </summary>
    private static (Button Play, Button Send) Row(MainWindow w, int part)
    {
        var buttons = ((Grid)PartRow(w, part).Child!).Children.OfType<Button>().ToList();
        return (buttons[0], buttons[1]);
    }

    /// <summary>
    /// Skips the row's first TextBlock and returns the rest: channel, tone name, bank, patch.
    /// </summary>
    private static string?[] Cells(MainWindow w, int part) =>
        ((Grid)PartRow(w, part).Child!).Children.OfType<TextBlock>().Skip(1).Select(t => t.Text).ToArray();
}
