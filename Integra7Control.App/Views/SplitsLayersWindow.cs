/*
 * Builds a window that shows and edits the key range, key fades, velocity range and velocity fades
 * of the sixteen Studio Set parts, one row per part. When the window opens, and when Read is
 * pressed, ReadAsync fetches each part's parameter block and fills the bars and number boxes.
 * While it does this, the loading flag stops those updates from being sent back. After that, each
 * user edit is written straight away through the shared Integra7Link, one byte for a number box,
 * or a two-byte lower/upper pair for a bar drag or a reset. Dragging a bar, pressing it or editing
 * a number box records that part in lastPart, which the Full Range button then resets.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Integra7Control.App.Controls;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;

namespace Integra7Control.App.Views;

/// <summary>Split &amp; Layer windows written into the sixteen Studio Set parts.</summary>
public sealed class SplitsLayersWindow : Window
{
    private readonly Integra7Link link;
    /// <summary>
    /// Starts true so that the Value = min set on every box during construction sends nothing. It
    /// stays true until the first read finishes.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Counts ReadAsync calls still running. The window's Opened event and the Read button can
    /// overlap, so loading stays set until the last of them ends.
    /// </summary>
    private int reads;
    /// <summary>
    /// Part last pressed, dragged or edited. It starts at 0, so Full Range targets part 1 until the
    /// user picks another part.
    /// </summary>
    private int lastPart;
    private readonly KeyRangeBar[] bars = new KeyRangeBar[16];
    private readonly TextBlock[] toneLabels = new TextBlock[16];
    private readonly NumericUpDown[] keyFadeLo = new NumericUpDown[16];
    private readonly NumericUpDown[] keyFadeHi = new NumericUpDown[16];
    private readonly NumericUpDown[] velLo = new NumericUpDown[16];
    private readonly NumericUpDown[] velHi = new NumericUpDown[16];
    private readonly NumericUpDown[] velFadeLo = new NumericUpDown[16];
    private readonly NumericUpDown[] velFadeHi = new NumericUpDown[16];
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 8, 0, 0), MinHeight = 20 };
    /// <summary>
    /// Nine columns shared by the header and every row so that they line up: number, tone name, key
    /// bar, then the six fade and velocity boxes in header order.
    /// </summary>
    private const string Columns = "30,150,560,62,62,62,62,62,62";

    /// <summary>
    /// Only eight colours, picked by part % 8, so parts 9 to 16 reuse the colours of parts 1 to 8.
    /// </summary>
    private static readonly Color[] PartColours =
    {
        Color.FromRgb(60, 140, 230),
        Color.FromRgb(230, 120, 40),
        Color.FromRgb(60, 170, 90),
        Color.FromRgb(200, 60, 90),
        Color.FromRgb(140, 90, 200),
        Color.FromRgb(40, 160, 170),
        Color.FromRgb(200, 170, 40),
        Color.FromRgb(120, 120, 120),
    };

    public SplitsLayersWindow(Integra7Link link, string[] toneNames)
    {
        this.link = link;
        Title = "Splits & Layers";
        Width = 1140;
        Height = 790;
        CanResize = false;
        FontFamily = ThemeManager.UiFont;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var intro = new TextBlock { Inlines = new InlineCollection(), TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 10), LineHeight = 19 };
        Bold("Splits & Layers", intro);
        Plain(" decides which part plays which keys, and how hard you have to play.", intro);
        Break(intro);
        Bold("Split:", intro);
        Plain(" parts side by side on the keyboard. For example, click part 1's bar, then drag its right-hand end left to about C4 (middle C). Part 1 now plays only below middle C, and a part set from C4 upwards plays above it - bass in the left hand, piano in the right.", intro);
        Break(intro);
        Bold("Layer:", intro);
        Plain(" parts on the same keys, which sound together (strings under a piano). Use the velocity numbers to layer by how hard you play: one part only for soft notes, another only for hard notes.", intro);
        Break(intro);
        Plain("Drag a bar's ends to change its range, or drag the middle to move it. ", intro);
        Bold("Full Range", intro);
        Plain(" puts the selected part back to the whole keyboard and all velocities. Changes edit the current Studio Set - WRITE it on the INTEGRA-7 to keep them.", intro);

        var header = new Grid
        {
            Height = 34,
            ColumnDefinitions = new ColumnDefinitions(Columns),
        };
        HeaderCell("Part / Tone", 0, HorizontalAlignment.Left, header);
        // Children[0] is the cell just added. Spanning two columns puts the label across both the
        // number column and the tone column.
        header.Children[0].SetValue(Grid.ColumnSpanProperty, 2);
        var keyHeader = new KeyRangeBar { ShowLabels = true, Height = 30, Margin = new Avalonia.Thickness(0, 2, 0, 2) };
        Grid.SetColumn(keyHeader, 2);
        header.Children.Add(keyHeader);
        string[] cols = { "Key Fade\nLow", "Key Fade\nHigh", "Velocity\nLow", "Velocity\nHigh", "Vel Fade\nLow", "Vel Fade\nHigh" };
        for (int index = 0; index < cols.Length; index++)
        {
            HeaderCell(cols[index], 3 + index, HorizontalAlignment.Center, header);
        }

        var rows = new StackPanel();
        for (int part = 0; part < 16; part++)
        {
            // A tone-name array shorter than sixteen, or a null entry, leaves that row's label
            // empty.
            rows.Children.Add(BuildRow(part, toneNames.Length > part ? (toneNames[part] ?? "") : ""));
        }

        status.Classes.Add("sub");
        var read = new Button { Content = "Read from Integra-7" };
        read.Click += async (_, _) => await ReadAsync();
        var reset = new Button { Content = "Full Range (selected part)" };
        ToolTip.SetTip(reset, "Set the last-clicked part back to the whole keyboard and all velocities.");
        reset.Click += (_, _) => ResetPart(lastPart);
        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();

        var footer = new DockPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { read, reset } });

        var top = new StackPanel();
        top.Children.Add(intro);
        top.Children.Add(header);

        var bottom = new StackPanel { Children = { status, footer } };

        var shell = new DockPanel { Margin = new Avalonia.Thickness(16) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        shell.Children.Add(top);
        shell.Children.Add(bottom);
        shell.Children.Add(new ScrollViewer { Content = rows });
        Content = shell;

        // Reads the current values as soon as the window is shown, so the rows do not keep their
        // construction defaults.
        Opened += async (_, _) => await ReadAsync();
    }

    private Grid BuildRow(int p, string tone)
    {
        int part = p;
        var row = new Grid { Height = 30, ColumnDefinitions = new ColumnDefinitions(Columns) };

        var number = new TextBlock { Text = (p + 1).ToString(), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 0, 6, 0) };
        toneLabels[p] = new TextBlock { Text = tone, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Avalonia.Thickness(0, 0, 6, 0) };
        Grid.SetColumn(toneLabels[p], 1);
        row.Children.Add(number);
        row.Children.Add(toneLabels[p]);

        var bar = new KeyRangeBar { BarColor = PartColours[p % PartColours.Length], Margin = new Avalonia.Thickness(0, 3) };
        // Only a finished drag writes the range to the device. A simple press just selects the
        // part for Full Range.
        bar.RangeCommitted += () => { lastPart = part; SendRange(part); };
        bar.Pressed += () => lastPart = part;
        ToolTip.SetTip(bar, $"Part {p + 1} key range - drag the ends, or drag the middle to move it.");
        Grid.SetColumn(bar, 2);
        row.Children.Add(bar);
        bars[p] = bar;

        // Velocity boxes start at 1 and fade boxes at 0. These minimums are also the values shown
        // before the first read.
        keyFadeLo[p] = MakeNumber(row, 3, 0, 127, part, Integra7Addresses.PartKeyFadeLower);
        keyFadeHi[p] = MakeNumber(row, 4, 0, 127, part, Integra7Addresses.PartKeyFadeUpper);
        velLo[p] = MakeNumber(row, 5, 1, 127, part, Integra7Addresses.PartVelLower);
        velHi[p] = MakeNumber(row, 6, 1, 127, part, Integra7Addresses.PartVelUpper);
        velFadeLo[p] = MakeNumber(row, 7, 0, 127, part, Integra7Addresses.PartVelFadeLower);
        velFadeHi[p] = MakeNumber(row, 8, 0, 127, part, Integra7Addresses.PartVelFadeUpper);
        return row;
    }

    /// <summary>
    /// Creates one 0-decimal box in the given column. Its handler writes the value to the given
    /// offset of that part's block.
    /// </summary>
    private NumericUpDown MakeNumber(Grid row, int column, int min, int max, int part, int offset)
    {
        var box = new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            Value = min,
            Increment = 1,
            FormatString = "0",
            FontSize = 11,
            Margin = new Avalonia.Thickness(2, 1),
            ShowButtonSpinner = false,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        box.ValueChanged += (_, _) =>
        {
            // Values set by ReadAsync or ResetPart arrive while loading is true and are not echoed
            // back to the device.
            if (loading || box.Value is null)
            {
                return;
            }
            lastPart = part;

            int value = (int)box.Value.Value;
            // Keeps velocity low at or below velocity high. For example, setting low to 100 while
            // high is 80 raises high to 100. That change fires high's own handler, which sends it
            // as well.
            if (offset == Integra7Addresses.PartVelLower && velHi[part].Value is { } h && h < value)
            {
                velHi[part].Value = value;
            }

            if (offset == Integra7Addresses.PartVelUpper && velLo[part].Value is { } l && l > value)
            {
                velLo[part].Value = value;
            }

            // Key fade values are copied into the bar so it can draw them. Velocity values have no
            // visual counterpart on the bar.
            if (offset == Integra7Addresses.PartKeyFadeLower)
            {
                bars[part].FadeLower = value;
            }

            if (offset == Integra7Addresses.PartKeyFadeUpper)
            {
                bars[part].FadeUpper = value;
            }

            bars[part].InvalidateVisual();
            Send(part, offset, value);
        };
        Grid.SetColumn(box, column);
        row.Children.Add(box);
        return box;
    }

    private void Send(int part, int offset, int value)
    {
        // Writes a single byte at the offset inside the part's block, then reports success or the
        // returned error text in the status line.
        string? error = link.Write(Integra7Addresses.StudioSetPart(part), offset, new byte[] { (byte)value });
        status.Text = error is null ? $"Part {part + 1} updated. (WRITE the Studio Set on the Integra-7 to keep it.)" : "Could not send: " + error;
    }

    private string? SendRange(int part)
    {
        var bar = bars[part];
        // Lower and upper go out as one two-byte write starting at the key-lower offset. A reset
        // or drag therefore updates both ends in a single message.
        string? error = link.Write(Integra7Addresses.StudioSetPart(part), Integra7Addresses.PartKeyLower, new byte[] { (byte)bar.Lower, (byte)bar.Upper });
        status.Text = error is null
            ? $"Part {part + 1} key range {Integra7Addresses.NoteName(bar.Lower)} - {Integra7Addresses.NoteName(bar.Upper)}. (WRITE the Studio Set to keep it.)"
            : "Could not send: " + error;
        return error;
    }

    /// <summary>
    /// Restores key range 0–127 and velocity 1–127 on screen and on the device. It leaves the key
    /// fade and velocity fade boxes unchanged.
    /// </summary>
    private void ResetPart(int part)
    {
        bars[part].Lower = 0;
        bars[part].Upper = 127;
        bars[part].InvalidateVisual();
        string? error = SendRange(part);
        // Setting the boxes while loading is true keeps their handlers from sending separate
        // writes. The combined velocity write below replaces them.
        loading = true;
        velLo[part].Value = 1;
        velHi[part].Value = 127;
        // Restores loading to whether any read is still running, instead of simply clearing it.
        loading = reads > 0;
        // Keeps the first error found: the velocity write's error if there is one, otherwise the
        // earlier range error.
        error = link.Write(Integra7Addresses.StudioSetPart(part), Integra7Addresses.PartVelLower, new byte[] { 1, 127 }) ?? error;
        status.Text = error is null ? $"Part {part + 1} set to the full keyboard and all velocities." : "Could not send: " + error;
    }

    private async Task ReadAsync()
    {
        status.Text = "Reading the 16 parts...";
        loading = true;
        reads++;
        int read = 0;
        try
        {
            for (int p = 0; p < 16; p++)
            {
                var data = await link.ReadAsync(Integra7Addresses.StudioSetPart(p), Integra7Addresses.StudioSetPartSize, 600);
                // A part counts as read only if a block came back that is long enough to include
                // the velocity-fade-upper offset. Otherwise its controls are disabled so they
                // cannot be edited.
                bool hasData = data is not null && data.Length > Integra7Addresses.PartVelFadeUpper;
                foreach (var control in new Control[] { bars[p], keyFadeLo[p], keyFadeHi[p], velLo[p], velHi[p], velFadeLo[p], velFadeHi[p] })
                {
                    control.IsEnabled = hasData;
                }

                if (hasData)
                {
                    read++;
                    bars[p].Lower = data![Integra7Addresses.PartKeyLower];
                    bars[p].Upper = data[Integra7Addresses.PartKeyUpper];
                    bars[p].FadeLower = data[Integra7Addresses.PartKeyFadeLower];
                    bars[p].FadeUpper = data[Integra7Addresses.PartKeyFadeUpper];
                    bars[p].InvalidateVisual();
                    keyFadeLo[p].Value = data[Integra7Addresses.PartKeyFadeLower];
                    keyFadeHi[p].Value = data[Integra7Addresses.PartKeyFadeUpper];
                    // The velocity boxes have a minimum of 1, so a stored 0 is shown as 1 to stay
                    // inside their range.
                    velLo[p].Value = Math.Max(1, (int)data[Integra7Addresses.PartVelLower]);
                    velHi[p].Value = Math.Max(1, (int)data[Integra7Addresses.PartVelUpper]);
                    velFadeLo[p].Value = data[Integra7Addresses.PartVelFadeLower];
                    velFadeHi[p].Value = data[Integra7Addresses.PartVelFadeUpper];
                }
            }
        }
        finally
        {
            // Runs even if a read throws, so the counter cannot stay raised and block every later
            // edit.
            loading = --reads > 0;
        }

        // Reports how many of the sixteen parts returned usable data. Zero means none answered.
        status.Text = read == 0 ? "Could not read the parts (check the MIDI In port)." : $"Read {read} parts from the Integra-7.";
    }

    /// <summary>
    /// Replaces the tone labels in place, up to the shorter of sixteen and the array length. Rows
    /// beyond the array keep their previous text.
    /// </summary>
    public void ShowToneNames(string[] toneNames)
    {
        for (int p = 0; p < 16 && p < toneNames.Length; p++)
        {
            toneLabels[p].Text = toneNames[p] ?? "";
        }
    }

    private static void Bold(string text, TextBlock target)
    {
        target.Inlines!.Add(new Run(text) { FontWeight = FontWeight.Bold });
    }

    private static void Plain(string text, TextBlock target)
    {
        target.Inlines!.Add(new Run(text));
    }

    /// <summary>
    /// Two line breaks leave a blank line between the paragraphs of the intro text.
    /// </summary>
    private static void Break(TextBlock target)
    {
        target.Inlines!.Add(new LineBreak());
        target.Inlines.Add(new LineBreak());
    }

    /// <summary>
    /// Adds one bold, bottom-aligned header label to the given column. Every call in this window
    /// passes the header grid.
    /// </summary>
    private static void HeaderCell(string text, int column, HorizontalAlignment align = HorizontalAlignment.Center, Grid? header = null)
    {
        var cell = new TextBlock { Text = text, FontWeight = FontWeight.Bold, FontSize = 11, TextAlignment = TextAlignment.Center, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(cell, column);
        header!.Children.Add(cell);
    }
}
