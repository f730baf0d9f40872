/*
 * Opens the mixer and the windows reached from it against Ui.Module, then checks the bytes each
 * control writes into the module's memory. Module values are set with Ui.Poke and read with
 * Ui.Module.Read, and Written polls until the expected bytes appear, since writes land some time
 * after a control changes. OpenMixerAsync and OpenedAsync wait until a window has finished reading
 * its values before a test touches any control, so every change starts from loaded values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Integra7Control.App.Controls;
using Integra7Control.App.Views;

namespace Integra7Control.Tests;

public class MixerJobsTests
{
    /// <summary>
    /// Part1 is the first part's block and Common the Studio Set Common block; Part(p) steps the
    /// third address byte, so Part(0) equals Part1 and Part(5) is the sixth part.
    /// </summary>
    static readonly byte[] Part1 = [0x18, 0x00, 0x20, 0x00], Common = [0x18, 0x00, 0x00, 0x00];

    static byte[] Part(int p) => [0x18, 0x00, (byte)(0x20 + p), 0x00];

    static async Task<MixerWindow> OpenMixerAsync(MainWindow w)
    {
        Ui.Click(w, "Mixer");
        var m = Ui.Open<MixerWindow>(w).Single();
        // The mixer is used only once its first fader has become enabled.
        await Ui.UntilAsync(() => Ui.All<Fader>(m)[0].IsEnabled);
        return m;
    }

    /// <summary>
    /// The click must open a dialog of type T owned by owner; the helper then waits until no text
    /// starting with Reading is left in it.
    /// </summary>
    static async Task<T> OpenedAsync<T>(Window owner, Action click) where T : Window
    {
        click();
        var opened = await Ui.DialogAsync<T>(owner);
        await Ui.UntilAsync(() => !Says(opened, "Reading"));   // it reads its values on opening
        return opened;
    }

    /// <summary>A key pressed on a fader or knob that has the focus.</summary>
    static void Press(Control c, Key key) => c.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });

    /// <summary>
    /// Reads offset + length bytes at the address and compares the slice from offset on, polling
    /// until it equals expected.
    /// </summary>
    static Task Written(byte[] address, int offset, params byte[] expected) =>
        Ui.UntilAsync(() => Ui.Module.Read(address, offset + expected.Length)[offset..].SequenceEqual(expected));

    static bool Says(Control root, string text) => Ui.All<TextBlock>(root).Any(t => t.Text?.StartsWith(text) == true);

    [AvaloniaFact]
    public async Task Mixer_writes_strip_and_master_controls_resets_and_reads_again()
    {
        var w = await Ui.StartAsync();
        var m = await OpenMixerAsync(w);
        var faders = Ui.All<Fader>(m);
        var knobs = Ui.All<Knob>(m);   // rev, cho, pan for each strip, then key shift

        Press(faders[0], Key.PageUp);            // level 0 -> 8
        Press(knobs[2], Key.Up);                 // pan 0 -> 1
        Press(knobs[0], Key.PageUp);             // reverb send 8
        Press(knobs[1], Key.Up);                 // chorus send 1
        var toggles = Ui.All<ToggleButton>(m);   // mute, solo for each strip
        toggles[0].IsChecked = true;
        toggles[3].IsChecked = true;             // solo part 2
        Ui.All<ComboBox>(m)[0].SelectedIndex = 4;   // Out1
        // faders[16] is the one after the 16 strip faders, the master; knobs[48] follows the 16 x
        // 3 strip knobs, the key shift.
        Press(faders[16], Key.PageUp);           // master level 8
        Press(knobs[48], Key.Up);                // key shift 40 -> 41
        // Level 8 and pan 1 land at offset 9 of part 1 and the other strip changes in the five
        // bytes from offset 37; the solo of part 2 is stored as 2 at offset 63 of Common, and key
        // shift 41 and master level 8 go to 02 00 00 00.
        await Written(Part1, 9, 8, 1);
        await Written(Part1, 37, 1, 0, 1, 8, 4);
        await Written(Common, 63, 2);
        await Written([0x02, 0x00, 0x00, 0x00], 4, 41, 8);

        Ui.Click(m, "Reset");
        // The confirmation is already open from the click on Reset, so the action passed is empty.
        var confirm = await OpenedAsync<Window>(m, () => { });
        Ui.Click(confirm, "Reset");
        // Reset leaves part 6 holding MixerWindow.ResetLevel and 64 at offset 9.
        await Written(Part(5), 9, MixerWindow.ResetLevel, 64);

        // 77 goes to offset 9 of the fourth part (third address byte 0x23); Read from brings it
        // into the fourth fader.
        Ui.Poke([0x18, 0x00, 0x23, 0x09], 77);
        Ui.Click(m, "Read from");
        await Ui.UntilAsync(() => faders[3].Value == 77);
    }

    [AvaloniaFact]
    public async Task Part_EQ_and_Master_EQ_read_and_write_their_blocks()
    {
        var w = await Ui.StartAsync();
        // Eight EQ bytes at 18 00 51 00, the block behind the second EQ button in the mixer.
        Ui.Poke([0x18, 0x00, 0x51, 0x00], 1, 1, 20, 3, 15, 2, 1, 15);
        var m = await OpenMixerAsync(w);
        var eq = await OpenedAsync<PartEqWindow>(w, () => Ui.Click(Ui.All<Button>(m).Where(b => "EQ".Equals(b.Content)).ElementAt(1)));
        Assert.True(Ui.All<CheckBox>(eq).Single().IsChecked);
        // The stored 20 shows as gain 5, and later -3 is written as 12: the stored gain is the
        // shown one plus 15.
        Assert.Equal(5, Ui.All<Slider>(eq)[0].Value);
        Assert.Equal(1, Ui.All<ComboBox>(eq)[0].SelectedIndex);

        Ui.All<ComboBox>(eq)[2].SelectedIndex = 4;   // mid Q 8
        Ui.All<Slider>(eq)[2].Value = -3;            // high gain
        // From offset 5: mid Q index 4, the poked 1 left as it was, and high gain 12.
        await Written([0x18, 0x00, 0x51, 0x00], 5, 4, 1, 12);
        eq.Close();

        var fx = await OpenedAsync<StudioSetEffectsWindow>(w, () => Ui.Click(m, "Effects"));
        // Master EQ opens from the effects window; its switch goes to offset 66 of Common and the
        // mid frequency index 9 to offset 2 of 18 00 09 00.
        var master = await OpenedAsync<PartEqWindow>(w, () => Ui.Click(fx, "Master EQ"));
        Ui.All<CheckBox>(master).Single().IsChecked = true;
        Ui.All<ComboBox>(master)[1].SelectedIndex = 9;   // mid 1.6 kHz
        await Written(Common, 66, 1);
        await Written([0x18, 0x00, 0x09, 0x00], 2, 9);
    }

    [AvaloniaFact]
    public async Task Part_settings_write_tuning_play_and_the_tone_name_but_not_an_empty_name()
    {
        var w = await Ui.StartAsync();
        Ui.Poke([0x18, 0x00, 0x20, 0x06], 89, 64, 0);       // part 1 holds an SN-A tone
        Ui.Poke([0x19, 0x02, 0x00, 0x00], "Old Name    "u8.ToArray());
        var m = await OpenMixerAsync(w);
        // Reading first makes bank 89:64 show in the main window's parts panel before Part
        // settings is opened.
        Ui.Click(m, "Read from");
        await Ui.UntilAsync(() => Ui.All<TextBlock>(w.PartsLeft).Any(t => t.Text == "89:64"));
        var ps = await OpenedAsync<PartSettingsWindow>(w, () => Ui.Click(Ui.All<Button>(m).First(b => "Part".Equals(b.Content))));
        var name = Ui.All<TextBox>(ps).Single();
        // The tone name is shown without its trailing spaces.
        Assert.Equal("Old Name", name.Text);

        var numbers = Ui.All<NumericUpDown>(ps);     // octave, coarse, fine, portamento time
        // Coarse 5 is stored as 69, that is 64 + 5, at offset 11; the combo and portamento values
        // fill offsets 13 to 18.
        numbers[1].Value = 5;
        numbers[3].Value = 100;
        var combos = Ui.All<ComboBox>(ps);           // mono/poly, legato, bend range, portamento
        combos[0].SelectedIndex = 1;
        combos[1].SelectedIndex = 1;
        combos[2].SelectedIndex = 12;
        combos[3].SelectedIndex = 1;
        await Written(Part1, 11, 69);
        await Written(Part1, 13, 1, 1, 12, 1, 6, 4);

        // Rename pads the name with spaces to 12 bytes, as the expected bytes show.
        name.Text = "Bright Pad";
        Ui.Click(ps, "Rename");
        await Written([0x19, 0x02, 0x00, 0x00], 0, "Bright Pad  "u8.ToArray());
        // A name of only spaces is refused with a message and nothing is written.
        name.Text = "  ";
        Ui.Click(ps, "Rename");
        Assert.True(Says(ps, "Type a name first."));
    }

    [AvaloniaFact]
    public async Task Studio_set_effects_write_switch_type_and_level()
    {
        var w = await Ui.StartAsync();
        var m = await OpenMixerAsync(w);
        var fx = await OpenedAsync<StudioSetEffectsWindow>(w, () => Ui.Click(m, "Effects"));
        var on = Ui.All<CheckBox>(fx);               // reverb, chorus
        var types = Ui.All<ComboBox>(fx);
        var levels = Ui.All<Slider>(fx);
        on[0].IsChecked = true;
        on[1].IsChecked = true;
        types[0].SelectedIndex = 3;                  // HALL 1
        types[1].SelectedIndex = 2;                  // DELAY
        levels[0].Value = 90;
        levels[1].Value = 40;
        // Both switches go to offsets 64 and 65 of Common; type and level fill the first two bytes
        // of 18 00 06 00 for the first effect and of 18 00 04 00 for the second.
        await Written(Common, 64, 1, 1);
        await Written([0x18, 0x00, 0x06, 0x00], 0, 3, 90);
        await Written([0x18, 0x00, 0x04, 0x00], 0, 2, 40);
    }

    [AvaloniaFact]
    public async Task Splits_and_layers_write_ranges_and_fades_and_Full_Range_resets_the_part_last_clicked()
    {
        var w = await Ui.StartAsync();
        var s = await OpenedAsync<SplitsLayersWindow>(w, () => Ui.Click(w, "Splits"));
        var boxes = Ui.All<NumericUpDown>(s);        // per part: key fade lo/hi, velocity lo/hi, vel fade lo/hi
        // Six boxes per part, so the third part's boxes start at index 12.
        boxes[2 * 6 + 0].Value = 12;
        boxes[2 * 6 + 3].Value = 100;
        boxes[2 * 6 + 2].Value = 110;                // above the high end: the high end follows
        boxes[2 * 6 + 5].Value = 20;
        // Offsets 31 to 36 of Part(2): key fades 12 and 0, velocity range 110 to 110, velocity
        // fades 0 and 20.
        await Written(Part(2), 31, 12, 0, 110, 110, 0, 20);

        var bar = Ui.All<KeyRangeBar>(s)[1 + 3];     // the first is the keyboard header
        // Clicking 60.5 key widths into the bar sets the fourth part's upper key to 60, with its
        // lower key 0 at offset 29.
        Ui.ClickAt(s, bar, new Point(60.5 * bar.Bounds.Width / 128, bar.Bounds.Height / 2));
        await Written(Part(3), 29, 0, 60);

        Ui.Poke([0x18, 0x00, 0x29, 0x1F], 5);           // part 10's key fade, changed on the module
        Ui.Click(s, "Read from");                    // reading the parts leaves the part last clicked alone
        await Ui.UntilAsync(() => Says(s, "Read 16"));
        // Full Range acts on the fourth part, the last clicked, setting keys 0 to 127 and
        // velocities 1 to 127, while the third part's 110 at offset 34 stays as written.
        Ui.Click(s, "Full Range");
        await Written(Part(3), 29, 0, 127);
        await Written(Part(3), 33, 1, 127);
        Assert.Equal(110, Ui.Module.Read(Part(2), 35)[34]);
    }

    [AvaloniaFact]
    public async Task Without_MIDI_In_or_Out_the_windows_say_so()
    {
        var w = await Ui.StartAsync();
        // With MIDI In set to none the reads fail: the mixer, EQ, effects and splits windows each
        // report it, and the key range bars are disabled.
        w.InBox.SelectedItem = "(none)";
        await Ui.IdleAsync();
        var m = await OpenMixerAsync(w);
        Assert.StartsWith("The mixer needs the INTEGRA-7's MIDI In", w.StatusText.Text);
        var eq = await OpenedAsync<PartEqWindow>(w, () => Ui.Click(Ui.All<Button>(m).First(b => "EQ".Equals(b.Content))));
        Assert.True(Says(eq, "Could not read the EQ"));
        eq.Close();
        var fx = await OpenedAsync<StudioSetEffectsWindow>(w, () => Ui.Click(m, "Effects"));
        Assert.True(Says(fx, "Could not read the effects"));
        fx.Close();
        var s = await OpenedAsync<SplitsLayersWindow>(w, () => Ui.Click(m, "Splits"));
        Assert.True(Says(s, "Could not read the parts"));
        Assert.False(Ui.All<KeyRangeBar>(s)[1].IsEnabled);

        // With MIDI Out also none, a fader change shows that it could not be sent.
        w.OutBox.SelectedItem = "(none)";
        await Ui.IdleAsync();
        Press(Ui.All<Fader>(m)[0], Key.Up);
        await Ui.UntilAsync(() => Says(m, "Could not send: No MIDI Out"));
    }
}
