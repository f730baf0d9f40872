/*
 * Builds an Avalonia window that edits one 3-band EQ on the Integra-7 through Integra7Link. The
 * window has an on/off check box, frequency and Q combo boxes and gain sliders, all drawn together
 * on an EqCurve. Each control change calls Send, which writes one byte at that parameter's offset,
 * and UpdateCurve, which copies the current settings into the curve. When the window opens,
 * ReadAsync fetches the stored values and fills the controls. The loading flag blocks writes until
 * that is done, so filling the controls does not echo values back. In master mode the switch comes
 * from Studio Set Common and the other offsets shift down by one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Controls;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;

namespace Integra7Control.App.Views;

/// <summary>
/// Separate window for a 3-band EQ (low, mid, high; gains -15..+15 dB), either for a
/// Studio Set part or for the Studio Set master. Each parameter is sent as one byte when
/// it changes; the current values are read back when the window opens. The Studio Set
/// must be WRITTEN on the Integra-7 for the change to survive a restart.
/// </summary>
public sealed class PartEqWindow : Window
{
    /// <summary>
    /// The byte sent for a frequency or Q is the combo box's SelectedIndex into these tables, and
    /// ReadAsync clamps read bytes to each table's range. For example, mid frequency byte 7 selects
    /// 1000 Hz.
    /// </summary>
    public static readonly int[] LowFreqs = { 200, 400 };
    public static readonly int[] MidFreqs = { 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000 };
    public static readonly double[] MidQs = { 0.5, 1, 2, 4, 8 };
    public static readonly int[] HighFreqs = { 2000, 4000, 8000 };

    private readonly Integra7Link link;
    private readonly byte[] block;
    private readonly bool isMaster;
    /// <summary>
    /// Starts true and is cleared only at the end of ReadAsync, on both the success and the failure
    /// path; while it is true, Send returns without writing.
    /// </summary>
    private bool loading = true;

    private readonly CheckBox eqSwitch;
    private readonly ComboBox lowFreq, midFreq, midQ, highFreq;
    private readonly Slider lowGain, midGain, highGain;
    private readonly TextBlock lowGainLabel, midGainLabel, highGainLabel;
    private readonly EqCurve curve;
    private readonly TextBlock status;

    /// <summary>Tone part EQ: part is 0-based. Offsets within block:
    /// 0 Switch, 1 Low F, 2 Low G, 3 Mid F, 4 Mid G, 5 Mid Q, 6 High F, 7 High G.</summary>
    public PartEqWindow(Integra7Link link, int part, string toneTitle)
        : this(link, Integra7Addresses.StudioSetPartEq(part), "Part " + (part + 1) + " EQ - " + toneTitle, false) { }

    /// <summary>Studio Set Master EQ. The switch is at offset 66 of Studio Set Common;
    /// the other parameters sit one byte earlier in the master block than in a part block.</summary>
    public static PartEqWindow ForMasterEq(Integra7Link link)
        => new(link, Integra7Addresses.StudioSetMasterEq, "Studio Set Master EQ", true);

    private PartEqWindow(Integra7Link link, byte[] block, string title, bool isMaster)
    {
        this.link = link;
        this.block = block;
        this.isMaster = isMaster;
        Title = title;
        Width = 500;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        eqSwitch = new CheckBox { Content = "EQ on", FontWeight = FontWeight.Bold };
        lowFreq = new ComboBox { ItemsSource = LowFreqs.Select(f => f + " Hz").ToList(), Width = 120 };
        // Values under 1000 show in Hz; the rest divide by 1000.0, so 1250 shows as "1.25 kHz" and
        // 1000 as "1 kHz".
        midFreq = new ComboBox { ItemsSource = MidFreqs.Select(f => f < 1000 ? f + " Hz" : (f / 1000.0) + " kHz").ToList(), Width = 120 };
        // The "0.0" format gives one decimal place, so the entries read "Q 0.5" through "Q 8.0".
        midQ = new ComboBox { ItemsSource = MidQs.Select(q => "Q " + q.ToString("0.0")).ToList(), Width = 120 };
        // Integer division is exact here because every high frequency is a whole number of kHz,
        // e.g. 8000 shows as "8 kHz".
        highFreq = new ComboBox { ItemsSource = HighFreqs.Select(f => (f / 1000) + " kHz").ToList(), Width = 120 };
        lowGain = Gain();
        midGain = Gain();
        highGain = Gain();
        lowGainLabel = GainLabel();
        midGainLabel = GainLabel();
        highGainLabel = GainLabel();
        curve = new EqCurve { Height = 150 };

        var bands = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), Margin = new Thickness(0, 12, 0, 0) };
        AddBand(bands, 0, "Low", lowFreq, lowGain, lowGainLabel, null);
        AddBand(bands, 1, "Mid", midFreq, midGain, midGainLabel, midQ);
        AddBand(bands, 2, "High", highFreq, highGain, highGainLabel, null);

        // The offsets are part-block offsets; Send maps them for the master. The combo handlers
        // skip Send when SelectedIndex is -1 (no selection) but still redraw the curve.
        eqSwitch.IsCheckedChanged += (_, _) => { Send(0, eqSwitch.IsChecked == true ? 1 : 0); UpdateCurve(); };
        lowFreq.SelectionChanged += (_, _) => { if (lowFreq.SelectedIndex >= 0) Send(1, lowFreq.SelectedIndex); UpdateCurve(); };
        midFreq.SelectionChanged += (_, _) => { if (midFreq.SelectedIndex >= 0) Send(3, midFreq.SelectedIndex); UpdateCurve(); };
        midQ.SelectionChanged += (_, _) => { if (midQ.SelectedIndex >= 0) Send(5, midQ.SelectedIndex); UpdateCurve(); };
        highFreq.SelectionChanged += (_, _) => { if (highFreq.SelectedIndex >= 0) Send(6, highFreq.SelectedIndex); UpdateCurve(); };
        HookGain(lowGain, lowGainLabel, 2);
        HookGain(midGain, midGainLabel, 4);
        HookGain(highGain, highGainLabel, 7);

        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MinHeight = 20 };
        status.Classes.Add("sub");

        var flatButton = new Button { Content = "Flat" };
        ToolTip.SetTip(flatButton, "Set all three gains to 0 dB.");
        flatButton.Click += (_, _) =>
        {
            lowGain.Value = 0;
            midGain.Value = 0;
            highGain.Value = 0;
            status.Text = "All gains set to 0 dB.";
        };

        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { flatButton } });

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { eqSwitch, new Border { Height = 8 }, curve, bands, status, footer },
        };
        // Reading waits until the window is open, so the read results land in controls that
        // already exist.
        Opened += async (_, _) => await ReadAsync();
    }

    /// <summary>
    /// Snapping to ticks keeps the slider on whole dB steps from -15 to +15, which matches the 31
    /// byte values sent.
    /// </summary>
    private static Slider Gain() => new()
    {
        Orientation = Orientation.Vertical,
        Minimum = -15, Maximum = 15, Value = 0, Height = 120,
        TickFrequency = 1, IsSnapToTickEnabled = true,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    private static TextBlock GainLabel() => new()
    {
        Text = "0 dB", HorizontalAlignment = HorizontalAlignment.Center, FontWeight = FontWeight.Bold,
    };

    private static void AddBand(Grid grid, int column, string name,
        ComboBox freq, Slider gain, TextBlock gainLabel, ComboBox? q)
    {
        var heading = new TextBlock { Text = name, HorizontalAlignment = HorizontalAlignment.Center };
        heading.Classes.Add("heading");
        freq.HorizontalAlignment = HorizontalAlignment.Center;
        if (q != null)
            q.HorizontalAlignment = HorizontalAlignment.Center;
        // For bands without a Q box, a 32-high Border fills its place, so the low and high sliders
        // line up with the mid slider.
        var stack = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                heading,
                freq,
                q != null ? (Control)q : new Border { Height = 32 },
                gain,
                gainLabel,
            },
        };
        Grid.SetColumn(stack, column);
        grid.Children.Add(stack);
    }

    /// <summary>
    /// Positive values get a plus sign: 3 gives "+3 dB", 0 gives "0 dB" and -4 gives "-4 dB".
    /// </summary>
    private static string DbText(int db) => (db > 0 ? "+" : "") + db + " dB";

    private void HookGain(Slider gain, TextBlock label, int offset)
    {
        // Starting at int.MinValue makes the first change differ from last. During loading, last
        // still tracks the read value even though Send writes nothing.
        int last = int.MinValue;
        gain.ValueChanged += (_, _) =>
        {
            var db = (int)Math.Round(gain.Value);
            label.Text = DbText(db);
            UpdateCurve();
            // The label and curve update on every ValueChanged event, but a byte goes out only
            // when the rounded dB changes. The byte is db + 15, so -15..+15 maps to 0..30, e.g. -6
            // dB is sent as 9.
            if (db == last)
                return;
            last = db;
            Send(offset, db + 15);
        };
    }

    /// <summary>
    /// In master mode, offset 0 writes the switch byte in Studio Set Common, and every other offset
    /// drops by one in the master block. For example, Mid G at part offset 4 becomes master offset
    /// 3. Write returns null on success or an error text, which is shown in the status line.
    /// </summary>
    private void Send(int partEqOffset, int value)
    {
        if (loading)
            return;
        var error = isMaster
            ? (partEqOffset == 0
                ? link.Write(Integra7Addresses.StudioSetCommon, Integra7Addresses.CommonMasterEqSwitch, new[] { (byte)value })
                : link.Write(block, partEqOffset - 1, new[] { (byte)value }))
            : link.Write(block, partEqOffset, new[] { (byte)value });
        status.Text = error == null
            ? "Sent. (WRITE the Studio Set on the Integra-7 to keep it.)"
            : "Could not send: " + error;
    }

    private async Task ReadAsync()
    {
        status.Text = "Reading the EQ...";
        byte[]? values;
        if (isMaster)
        {
            // Two separate reads are combined into an 8-byte array in the part layout: the switch
            // from Common, then seven master EQ bytes. That lets the rest of ReadAsync treat both
            // modes the same. If either read is missing or too short, values becomes null.
            var eq = await link.ReadAsync(block, Integra7Addresses.StudioSetMasterEqSize, 600);
            var common = await link.ReadAsync(Integra7Addresses.StudioSetCommon, Integra7Addresses.StudioSetCommonSize, 600);
            values = eq == null || common == null || eq.Length < Integra7Addresses.StudioSetMasterEqSize || common.Length <= Integra7Addresses.CommonMasterEqSwitch
                ? null
                : new byte[] { common[Integra7Addresses.CommonMasterEqSwitch], eq[0], eq[1], eq[2], eq[3], eq[4], eq[5], eq[6] };
        }
        else
        {
            values = await link.ReadAsync(block, Integra7Addresses.StudioSetPartEqSize, 600);
        }
        // On failure loading is still cleared, so later edits are sent. The controls keep their
        // defaults: gains at 0 and combo boxes unselected.
        if (values == null || values.Length < 8)
        {
            status.Text = "Could not read the EQ from the Integra-7 (check the MIDI In port).";
            loading = false;
            UpdateCurve();
            return;
        }
        eqSwitch.IsChecked = values[0] != 0;
        // Setting each control fires its handler, which redraws but sends nothing because loading
        // is still true. Gain bytes are unshifted by 15, so byte 21 becomes +6 dB.
        lowFreq.SelectedIndex = Math.Clamp(values[1], 0, LowFreqs.Length - 1);
        lowGain.Value = Math.Clamp(values[2] - 15, -15, 15);
        midFreq.SelectedIndex = Math.Clamp(values[3], 0, MidFreqs.Length - 1);
        midGain.Value = Math.Clamp(values[4] - 15, -15, 15);
        midQ.SelectedIndex = Math.Clamp(values[5], 0, MidQs.Length - 1);
        highFreq.SelectedIndex = Math.Clamp(values[6], 0, HighFreqs.Length - 1);
        highGain.Value = Math.Clamp(values[7] - 15, -15, 15);
        status.Text = "";
        // Clearing loading only after every control is set keeps the whole fill from writing back
        // to the device.
        loading = false;
        UpdateCurve();
    }

    /// <summary>
    /// If a combo box has no selection, the curve keeps its previous value for that field. Gains
    /// are rounded the same way as the sent values, and InvalidateVisual triggers the redraw.
    /// </summary>
    private void UpdateCurve()
    {
        curve.EqOn = eqSwitch.IsChecked == true;
        if (lowFreq.SelectedIndex >= 0)
            curve.LowFreq = LowFreqs[lowFreq.SelectedIndex];
        if (midFreq.SelectedIndex >= 0)
            curve.MidFreq = MidFreqs[midFreq.SelectedIndex];
        if (midQ.SelectedIndex >= 0)
            curve.MidQ = MidQs[midQ.SelectedIndex];
        if (highFreq.SelectedIndex >= 0)
            curve.HighFreq = HighFreqs[highFreq.SelectedIndex];
        curve.LowGain = Math.Round(lowGain.Value);
        curve.MidGain = Math.Round(midGain.Value);
        curve.HighGain = Math.Round(highGain.Value);
        curve.InvalidateVisual();
    }
}
