/*
 * Reads one Studio Set part's parameter block from the Integra-7 when the window opens, converts
 * the raw bytes into control values, and then turns each later edit into a single write at that
 * field's offset in the part's block. The loading flag links the two directions: it stays set
 * until the read ends, so values placed into controls while loading are not sent back. The
 * tone-name row reads the part's temporary tone name when an address exists for this part and
 * bank. Rename pads or truncates the typed text to that name's length and writes it, then asks the
 * link to refresh its part list.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;

namespace Integra7Control.App.Views;

/// <summary>
///     Performance-mode (Studio Set) settings of one part: tuning (octave shift, coarse /
///     fine tune), play (mono/poly, legato, bend range, portamento), and rename. Every control
///     writes its Studio Set field right away; nothing is saved to the Integra-7 until the
///     user writes the Studio Set there (TONE WRITE), after which the settings persist on the
///     unit. The tone selection itself stays on the synthesizer (the part's own screen).
/// </summary>
public sealed class PartSettingsWindow : Window
{
    private readonly NumericUpDown octave;
    private readonly NumericUpDown coarse;
    private readonly NumericUpDown fine;
    private readonly NumericUpDown portaTime;
    private readonly ComboBox monoPoly;
    private readonly ComboBox legato;
    private readonly ComboBox bendRange;
    private readonly ComboBox portaSwitch;
    private readonly CheckBox portaTimeTone;
    private readonly TextBox toneName;
    private readonly Button rename;
    private readonly TextBlock status;
    private readonly Integra7Link link;
    private readonly int part;
    private readonly int bankMsb;
    /// <summary>
    /// True from construction until ReadAsync finishes, whether it succeeds or fails; Send does
    /// nothing while it is set.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Overwritten by the out value of TemporaryToneNameAddress in ReadAsync, then used as both the
    /// read length and the text box's MaxLength.
    /// </summary>
    private int toneNameLength = 12;

    public PartSettingsWindow(Integra7Link link, int part, string toneTitle, int bankMsb)
    {
        this.link = link;
        this.part = part;
        this.bankMsb = bankMsb;
        // Set before any handler is attached, so no control change can reach the synthesizer until
        // the part has been read.
        loading = true;

        Title = $"Part {part + 1} Settings - {toneTitle}";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        octave = Number(-3, 3);
        coarse = Number(-48, 48);
        fine = Number(-50, 50);
        portaTime = Number(0, 127);
        // Item order matches the stored byte values, because Send writes SelectedIndex directly: 0
        // is MONO, 1 is POLY and 2 is TONE.
        monoPoly = Combo("MONO", "POLY", "TONE (the tone's setting)");
        legato = Combo("OFF", "ON", "TONE (the tone's setting)");
        // Indexes 0 to 24 are the semitone values and index 25 is TONE, so the selected index is
        // also the byte that is written.
        bendRange = Combo(Enumerable.Range(0, 25).Select(i => $"{i} semitones")
            .Append("TONE (the tone's setting)").ToArray());
        portaSwitch = Combo("OFF", "ON", "TONE (the tone's setting)");
        portaTimeTone = new CheckBox { Content = "TONE", Margin = new Thickness(10, 0, 0, 0) };
        toneName = new TextBox { Width = 170, FontFamily = new FontFamily("Consolas, Menlo, monospace") };
        rename = new Button { Content = "Rename" };
        ToolTip.SetTip(rename,
            "Rename the part's tone. To keep the name, save the tone on the Integra-7 (TONE WRITE).");
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), MinHeight = 34 };
        status.Classes.Add("sub");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("200,*") };
        var row = 0;
        // Adds a heading row that spans both columns; only the first heading has no top margin.
        void Section(string text)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = text, Margin = new Thickness(0, row == 0 ? 0 : 10, 0, 4) };
            label.Classes.Add("heading");
            Grid.SetRow(label, row++);
            Grid.SetColumnSpan(label, 2);
            grid.Children.Add(label);
        }

        // Places the label in column 0 and the control in column 1 on the same new row, then
        // advances the shared row counter.
        void Pair(string label, Control c, string? tip = null)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var text = new TextBlock { Text = label + ":", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 3, 8, 3) };
            c.Margin = new Thickness(0, 3);
            c.HorizontalAlignment = HorizontalAlignment.Left;
            if (tip is not null)
                ToolTip.SetTip(c, tip);
            Grid.SetRow(text, row);
            Grid.SetRow(c, row++);
            Grid.SetColumn(c, 1);
            grid.Children.Add(text);
            grid.Children.Add(c);
        }

        Section("Tuning");
        Pair("Octave Shift", octave, "Octave shift of the part (-3 to +3 octaves).");
        Pair("Coarse Tune (semitones)", coarse, "Coarse tune (-48 to +48 semitones).");
        Pair("Fine Tune (cents)", fine, "Fine tune (-50 to +50 cents).");
        Section("Play");
        Pair("Mono / Poly", monoPoly);
        Pair("Legato", legato);
        Pair("Pitch Bend Range", bendRange);
        Pair("Portamento", portaSwitch);
        Pair("Portamento Time", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { portaTime, portaTimeTone }
        }, "Portamento (glide) time, 0-127. TONE = the tone's own time.");
        Section("Tone name");
        Pair("Name of the part's tone", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { toneName, rename }
        });

        // Each handler passes its own control so that Send can identify the field by reference.
        octave.ValueChanged += (_, _) => Send(octave);
        coarse.ValueChanged += (_, _) => Send(coarse);
        fine.ValueChanged += (_, _) => Send(fine);
        portaTime.ValueChanged += (_, _) => Send(portaTime);
        monoPoly.SelectionChanged += (_, _) => Send(monoPoly);
        legato.SelectionChanged += (_, _) => Send(legato);
        bendRange.SelectionChanged += (_, _) => Send(bendRange);
        portaSwitch.SelectionChanged += (_, _) => Send(portaSwitch);
        portaTimeTone.IsCheckedChanged += (_, _) =>
        {
            // While TONE is checked, the numeric time is disabled because the tone's own
            // portamento time applies instead.
            portaTime.IsEnabled = portaTimeTone.IsChecked != true;
            Send(portaTimeTone);
        };
        rename.Click += (_, _) => Rename();

        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { grid, status, close }
        };

        // The read starts only after the window opens; until it finishes, the controls stay inert
        // because loading is still set.
        Opened += async (_, _) => await ReadAsync();
    }

    private static NumericUpDown Number(int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = 0,
        Increment = 1,
        FormatString = "0",
        Width = 120
    };

    private static ComboBox Combo(params string[] items) => new() { ItemsSource = items, Width = 240 };

    /// <summary>
    /// Keeps out-of-range bytes from the device inside control limits, e.g. Clamp(130, 0, 127)
    /// gives 127.
    /// </summary>
    private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);

    private async Task ReadAsync()
    {
        status.Text = $"Reading part {part + 1}...";
        var p = await link.ReadAsync(Integra7Addresses.StudioSetPart(part), Integra7Addresses.StudioSetPartSize, 600);
        // A null result, or a block too short to contain the octave shift byte, counts as a failed
        // read; loading is still cleared so later edits are sent.
        if (p is null || p.Length <= Integra7Addresses.PartOctaveShift)
        {
            status.Text = $"Could not read part {part + 1} from the Integra-7 (check the MIDI In port).";
            loading = false;
            return;
        }

        // Signed values are stored with an offset of 64: a byte of 61 gives -3 and 64 gives 0.
        octave.Value = Clamp(p[Integra7Addresses.PartOctaveShift] - 64, -3, 3);
        coarse.Value = Clamp(p[Integra7Addresses.PartCoarseTune] - 64, -48, 48);
        fine.Value = Clamp(p[Integra7Addresses.PartFineTune] - 64, -50, 50);
        monoPoly.SelectedIndex = Clamp(p[Integra7Addresses.PartMonoPoly], 0, 2);
        legato.SelectedIndex = Clamp(p[Integra7Addresses.PartLegato], 0, 2);
        bendRange.SelectedIndex = Clamp(p[Integra7Addresses.PartBendRange], 0, 25);
        portaSwitch.SelectedIndex = Clamp(p[Integra7Addresses.PartPortaSwitch], 0, 2);
        // Portamento time is held in two bytes of four bits each: 0x07 and 0x0F give 7*16+15 =
        // 127, while 0x08 and 0x00 give 128, which this window treats as TONE.
        var pt = (p[Integra7Addresses.PartPortaTime] & 15) * 16 + (p[Integra7Addresses.PartPortaTime + 1] & 15);
        portaTimeTone.IsChecked = pt >= 128;
        portaTime.Value = Clamp(pt, 0, 127);
        portaTime.IsEnabled = pt < 128;

        // A null address means this part and bank have no temporary tone name to edit, so the name
        // controls are disabled.
        var nameAddress = Integra7Addresses.TemporaryToneNameAddress(part, bankMsb, out toneNameLength);
        if (nameAddress is not null)
        {
            var raw = await link.ReadAsync(nameAddress, toneNameLength, 600);
            toneName.MaxLength = toneNameLength;
            // If the name read fails, the box is left empty rather than keeping stale text.
            toneName.Text = raw is null ? "" : Integra7Addresses.Ascii(raw, 0, raw.Length);
        }
        else
        {
            toneName.IsEnabled = false;
            rename.IsEnabled = false;
        }

        status.Text = "";
        loading = false;
    }

    private void Send(Control changed)
    {
        if (loading)
            return;
        // An empty NumericUpDown value is sent as 0.
        int Num(NumericUpDown n) => (int)(n.Value ?? 0m);
        var address = Integra7Addresses.StudioSetPart(part);
        string? error = null;
        // Only the field of the changed control is written. For combo boxes, an index of -1 (no
        // selection) writes nothing.
        if (ReferenceEquals(changed, octave))
            error = link.Write(address, Integra7Addresses.PartOctaveShift, (byte)(64 + Num(octave)));
        else if (ReferenceEquals(changed, coarse))
            error = link.Write(address, Integra7Addresses.PartCoarseTune, (byte)(64 + Num(coarse)));
        else if (ReferenceEquals(changed, fine))
            error = link.Write(address, Integra7Addresses.PartFineTune, (byte)(64 + Num(fine)));
        else if (ReferenceEquals(changed, monoPoly) && monoPoly.SelectedIndex >= 0)
            error = link.Write(address, Integra7Addresses.PartMonoPoly, (byte)monoPoly.SelectedIndex);
        else if (ReferenceEquals(changed, legato) && legato.SelectedIndex >= 0)
            error = link.Write(address, Integra7Addresses.PartLegato, (byte)legato.SelectedIndex);
        else if (ReferenceEquals(changed, bendRange) && bendRange.SelectedIndex >= 0)
            error = link.Write(address, Integra7Addresses.PartBendRange, (byte)bendRange.SelectedIndex);
        else if (ReferenceEquals(changed, portaSwitch) && portaSwitch.SelectedIndex >= 0)
            error = link.Write(address, Integra7Addresses.PartPortaSwitch, (byte)portaSwitch.SelectedIndex);
        else if (ReferenceEquals(changed, portaTime) || ReferenceEquals(changed, portaTimeTone))
        {
            // TONE is sent as 128 and split back into the two four-bit bytes: 100 becomes 6 and 4,
            // and 128 becomes 8 and 0.
            var pt = portaTimeTone.IsChecked == true ? 128 : Num(portaTime);
            error = link.Write(address, Integra7Addresses.PartPortaTime, (byte)(pt >> 4), (byte)(pt & 15));
        }

        // The status line reports the result of the last write, or the link's error text when the
        // write fails.
        status.Text = error is null
            ? "Sent. (WRITE the Studio Set on the Integra-7 to keep it.)"
            : "Could not send: " + error;
    }

    private void Rename()
    {
        // The address and length are looked up again rather than taken from ReadAsync; with no
        // address the button does nothing.
        var address = Integra7Addresses.TemporaryToneNameAddress(part, bankMsb, out var length);
        if (address is null)
            return;
        // Leading and trailing spaces are trimmed, so a name of only spaces counts as empty.
        var text = (toneName.Text ?? "").Trim();
        if (text.Length == 0)
        {
            status.Text = "Type a name first.";
            return;
        }

        // The name always fills exactly the device's length. With a length of 12, "Piano" becomes
        // "Piano" followed by seven spaces, and longer text is cut off at twelve characters.
        var bytes = new byte[length];
        for (var i = 0; i < length; i++)
        {
            var c = i < text.Length ? text[i] : ' ';
            // Characters outside printable ASCII (space through tilde) are replaced with spaces so
            // that every byte stays in that range.
            bytes[i] = c is < ' ' or > '~' ? (byte)' ' : (byte)c;
        }

        // The whole name is written in one message starting at offset 0 of the name address.
        var error = link.Write(address, 0, bytes);
        status.Text = error is null
            ? "Renamed. To keep the name, save the tone on the Integra-7 (TONE WRITE) to a user tone."
            : "Could not rename: " + error;
        // The part list is refreshed only after a successful write, and only if a refresh callback
        // is set.
        if (error is null)
            link.RefreshParts?.Invoke();
    }
}
