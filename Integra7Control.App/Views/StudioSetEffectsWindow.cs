/*
 * Reads the Studio Set's common, reverb and chorus blocks from the Integra-7 when the window
 * opens, shows them in the On switches, type boxes and level sliders, and then writes one byte
 * back for each control the user changes. The loading flag starts true, so the change events fired
 * while the fields are filled send nothing. ReadAsync clears it whether the read succeeds or
 * fails. Send shows each write's result in the status line. Master EQ opens in its own dialog over
 * the same link.
 */
namespace Integra7Control.App.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.Core;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Sounds;

/// <summary>
/// The Studio Set Reverb and Chorus, and the way to the Studio Set master EQ -
/// the whole set's effects.
///
/// The Studio Set's common holds Reverb On at byte 64 and Chorus On at byte 65.
/// The reverb and chorus blocks each start with Type (byte 0) and Level
/// (byte 1). Each control sends its own byte.
/// </summary>
public sealed class StudioSetEffectsWindow : Window
{
    /// <summary>
    /// The index of each name is the value written to byte 0 of the reverb block. ReadAsync clamps
    /// a larger value read from the device to the last entry.
    /// </summary>
    public static readonly string[] ReverbTypes =
    {
        "OFF", "ROOM 1", "ROOM 2", "HALL 1", "HALL 2", "PLATE", "GM2 REVERB",
    };

    /// <summary>
    /// The index is the chorus Type value at byte 0. Values read above 3 show as the last entry.
    /// </summary>
    public static readonly string[] ChorusTypes =
    {
        "OFF", "CHORUS", "DELAY", "GM2 CHORUS",
    };

    private readonly Integra7Link link;
    /// <summary>
    /// This stays true until ReadAsync ends, so Send drops the writes that the read-back's own
    /// control updates trigger.
    /// </summary>
    private bool loading = true;

    private readonly CheckBox reverbOn = new() { Content = "On" };
    private readonly CheckBox chorusOn = new() { Content = "On" };
    private readonly ComboBox reverbType = new() { ItemsSource = ReverbTypes, Width = 160 };
    private readonly ComboBox chorusType = new() { ItemsSource = ChorusTypes, Width = 160 };
    /// <summary>
    /// Each call builds a separate slider, so reverb and chorus never share one control.
    /// </summary>
    private readonly Slider reverbLevel = Level();
    private readonly Slider chorusLevel = Level();
    private readonly TextBlock reverbLevelLabel = new() { Width = 36, VerticalAlignment = VerticalAlignment.Center, Text = "0" };
    private readonly TextBlock chorusLevelLabel = new() { Width = 36, VerticalAlignment = VerticalAlignment.Center, Text = "0" };
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 0),
        MinHeight = 20,
    };

    public StudioSetEffectsWindow(Integra7Link link, string studioSetTitle)
    {
        this.link = link;
        Title = "Studio Set Effects - " + studioSetTitle;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = Integra7Control.App.Theme.ThemeManager.UiFont;

        // EffectSection only lays the controls out. Their handlers are wired below.
        var reverbSection = EffectSection(
            "Reverb", reverbOn, reverbType, reverbLevel, reverbLevelLabel,
            "The sense of room or space. Each part's amount = its mixer R knob.");
        var chorusSection = EffectSection(
            "Chorus", chorusOn, chorusType, chorusLevel, chorusLevelLabel,
            "Thickens / shimmers the sound. Each part's amount = its mixer C knob.");

        // Checked writes 1 and anything else writes 0, including an indeterminate null.
        reverbOn.IsCheckedChanged += (_, _) =>
            Send(Integra7Addresses.StudioSetCommon, Integra7Addresses.CommonReverbSwitch, reverbOn.IsChecked == true ? 1 : 0);
        chorusOn.IsCheckedChanged += (_, _) =>
            Send(Integra7Addresses.StudioSetCommon, Integra7Addresses.CommonChorusSwitch, chorusOn.IsChecked == true ? 1 : 0);
        reverbType.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected. This guard keeps that from being cast
            // to a byte and written.
            if (reverbType.SelectedIndex >= 0)
            {
                Send(Integra7Addresses.StudioSetReverb, 0, reverbType.SelectedIndex);
            }
        };
        chorusType.SelectionChanged += (_, _) =>
        {
            if (chorusType.SelectedIndex >= 0)
            {
                Send(Integra7Addresses.StudioSetChorus, 0, chorusType.SelectedIndex);
            }
        };
        // Level is byte 1 of each effect block. The block decides which effect the slider writes
        // to.
        HookLevel(reverbLevel, reverbLevelLabel, Integra7Addresses.StudioSetReverb);
        HookLevel(chorusLevel, chorusLevelLabel, Integra7Addresses.StudioSetChorus);

        // Master EQ, edited in its own dialog.
        var masterEqLabel = new TextBlock { Text = "Master EQ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        masterEqLabel.Classes.Add("heading");
        var masterEqButton = new Button { Content = "Master EQ..." };
        // ShowDialog(this) opens the EQ dialog modal over this window. Nothing here waits on its
        // result.
        masterEqButton.Click += async (_, _) => await PartEqWindow.ForMasterEq(link).ShowDialog(this);
        var masterEqHint = new TextBlock
        {
            Text = "Tone control for the whole Studio Set.",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        masterEqHint.Classes.Add("sub");

        status.Classes.Add("sub");

        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 4,
            Children =
            {
                reverbSection,
                new Border { Height = 10 },
                chorusSection,
                new Border { Height = 14 },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { masterEqLabel, masterEqButton, masterEqHint },
                },
                status,
                close,
            },
        };

        // The read starts only after the window is shown. Until it finishes, every control change
        // is display only.
        Opened += async (_, _) => await ReadAsync();
    }

    /// <summary>
    /// The range 0 to 127 with whole-number snapping keeps every value within one 7-bit MIDI data
    /// byte.
    /// </summary>
    private static Slider Level() => new()
    {
        Minimum = 0,
        Maximum = 127,
        Value = 0,
        Width = 170,
        TickFrequency = 1,
        IsSnapToTickEnabled = true,
    };

    /// <summary>One section: a heading and its On toggle, with the note
    /// under and the type / level controls beneath.</summary>
    private static StackPanel EffectSection(string name, CheckBox on,
        ComboBox type, Slider level, TextBlock levelLabel, string note)
    {
        var heading = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, Width = 80, Margin = new Thickness(0) };
        heading.Classes.Add("heading");
        var noteLabel = new TextBlock { Text = note, Margin = new Thickness(0, 2, 0, 6) };
        noteLabel.Classes.Add("sub");
        return new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { heading, on },
                },
                noteLabel,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(16, 0, 0, 0),
                    Children =
                    {
                        new TextBlock { Text = "Type:", VerticalAlignment = VerticalAlignment.Center },
                        type,
                        new TextBlock { Text = "Level:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) },
                        level,
                        levelLabel,
                    },
                },
            },
        };
    }

    /// <summary>
    /// `last` is captured per slider, so a ValueChanged that rounds to the same integer sends
    /// nothing again. When ReadAsync sets 100, `last` becomes 100 and Send returns early. A later
    /// drag that rounds to 100 again stays silent.
    /// </summary>
    private void HookLevel(Slider level, TextBlock label, byte[] block)
    {
        var last = -1;
        level.ValueChanged += (_, _) =>
        {
            // The label follows every change, even while loading, so it shows the value read back.
            var value = (int)Math.Round(level.Value);
            label.Text = value.ToString();
            if (value != last)
            {
                last = value;
                Send(block, 1, value);
            }
        };
    }

    /// <summary>
    /// The offset is counted from the start of the block, and exactly one byte is written. A null
    /// error means the write succeeded.
    /// </summary>
    private void Send(byte[] block, int offset, int value)
    {
        if (loading)
        {
            return; // populating the fields, not the player
        }

        // Every caller passes 0 or 1, a type index inside its list, or a slider value from 0 to
        // 127, so the byte cast keeps the value.
        var error = link.Write(block, offset, new[] { (byte)value });
        status.Text = error == null
            ? "Sent. (WRITE the Studio Set on the Integra-7 to keep it.)"
            : "Could not send: " + error;
    }

    private async Task ReadAsync()
    {
        status.Text = "Reading the effects...";

        // Whole blocks: the common through Reverb On (byte 64) / Chorus On (65),
        // and each effect's block, of which Type and Level are used.
        var common = await link.ReadAsync(Integra7Addresses.StudioSetCommon, Integra7Addresses.StudioSetCommonSize, 600);
        var reverb = await link.ReadAsync(Integra7Addresses.StudioSetReverb, Integra7Addresses.StudioSetReverbSize, 600);
        var chorus = await link.ReadAsync(Integra7Addresses.StudioSetChorus, Integra7Addresses.StudioSetChorusSize, 600);
        // The length checks make the Chorus On byte and bytes 0 and 1 of both effect blocks safe
        // to index before they are used.
        if (common == null || reverb == null || chorus == null
            || common.Length <= Integra7Addresses.CommonChorusSwitch || reverb.Length < 2 || chorus.Length < 2)
        {
            status.Text = "Could not read the effects from the Integra-7 (check the MIDI In port).";
            // Loading is cleared even on failure, so the controls still send from their defaults.
            loading = false;
            return;
        }

        reverbOn.IsChecked = common[Integra7Addresses.CommonReverbSwitch] != 0;
        chorusOn.IsChecked = common[Integra7Addresses.CommonChorusSwitch] != 0;
        // Math.Min clamps an out-of-list type. For example, a reverb byte of 9 becomes index 6.
        reverbType.SelectedIndex = Math.Min(reverb[0], ReverbTypes.Length - 1);
        chorusType.SelectedIndex = Math.Min(chorus[0], ChorusTypes.Length - 1);
        // Setting Value raises ValueChanged, which updates the label and `last` while Send still
        // returns early.
        reverbLevel.Value = Math.Min((int)reverb[1], 127);
        chorusLevel.Value = Math.Min((int)chorus[1], 127);

        status.Text = "";
        // This is cleared only after every control is set, so none of the assignments above is
        // written back.
        loading = false;
    }
}
