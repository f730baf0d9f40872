/*
 * Shows a mixer window of sixteen part strips and a master strip, and sends edits as single-byte
 * writes through the link to Studio Set part, Studio Set common or system addresses. ShowParts
 * loads the per-part byte arrays, the common block and the system block into the controls, with
 * the updating flag set so the change handlers don't write those values back. Faders and knobs
 * only record a value in a pending slot (-1 means none), and a 40 ms timer sends and clears those
 * slots; mute, solo and output choices are written at once. The owner calls ShowControllerValue
 * and SetHighlights to push live controller values and channel highlights, and strip colouring is
 * worked out from stripRead, the receive-off tag and those two channels. ControlBuilding supplies
 * the chaining helpers used to build the control tree.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Integra7Control.App.Controls;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;

namespace Integra7Control.App.Views;

/// <summary>
/// A 16-strip virtual mixer - pan, levels, reverb/chorus sends, mute/solo,
/// output and EQ for every part of the current Studio Set. Drag a fader or
/// knob with the mouse, spin the wheel over one, or use the arrow keys; a
/// double-click puts it back at its default.
/// The Master strip on the right holds the Integra-7 master level and key
/// shift. Touching a control tells the Integra-7 shortly afterwards, but the
/// Studio Set is not saved - WRITE it on the Integra-7 to keep it. Part Controls'
/// CC 10/91/93 values are shown on the strips that receive their channel.
/// </summary>
public sealed class MixerWindow : Window
{
    /// <summary>
    /// Layout sizes: the window width is 74 * 16 + 96 + 98 = 1378 and its height is 560 + 130 =
    /// 690, and the window can't be resized.
    /// </summary>
    const int StripWidth = 74;
    const int StripHeight = 560;
    const int MasterWidth = 96;
    /// <summary>80% of the 0-127 level range, 102.</summary>
    public const int ResetLevel = 102;

    /// <summary>
    /// Owner callbacks. readParts is only started by the Read button, and its result never comes
    /// back through this field; the other two open overlays for a 0-based part index.
    /// </summary>
    readonly Integra7Link link;
    readonly Func<Task> readParts;
    readonly Action<int> openPartEq;
    readonly Action<int> openPartSettings;

    /// <summary>
    /// Every per-strip array below is indexed by part 0-15 and is filled by BuildStrip.
    /// </summary>
    readonly Border[] strips = new Border[16];
    readonly TextBlock[] channelLabels = new TextBlock[16];
    readonly TextBlock[] toneLabels = new TextBlock[16];
    readonly TextBlock[] sendLabels = new TextBlock[16];
    readonly TextBlock[] panLabels = new TextBlock[16];
    readonly TextBlock[] levelLabels = new TextBlock[16];
    readonly Knob[] revKnobs = new Knob[16];
    readonly Knob[] choKnobs = new Knob[16];
    readonly Knob[] panKnobs = new Knob[16];
    readonly Fader[] faders = new Fader[16];
    readonly ToggleButton[] muteButtons = new ToggleButton[16];
    readonly ToggleButton[] soloButtons = new ToggleButton[16];
    readonly ComboBox[] outputBoxes = new ComboBox[16];
    readonly Button[] eqButtons = new Button[16];
    readonly Button[] partButtons = new Button[16];
    /// <summary>
    /// True once ShowParts delivered usable data for the strip; it controls enabling, the lit
    /// background, live controller display and Reset.
    /// </summary>
    readonly bool[] stripRead = new bool[16];
    readonly Border[] headerBands = new Border[16];
    readonly Border[] playBars = new Border[16];
    readonly TextBlock[] numberLabels = new TextBlock[16];
    /// <summary>
    /// Receive channel taken from the part data, or p + 1 while the strip has not been read.
    /// </summary>
    readonly int[] stripChannel = new int[16];   // 1-16
    /// <summary>
    /// Receive switch from the part data; Receives ignores the channel of a strip whose switch is
    /// off.
    /// </summary>
    readonly bool[] stripReceiveOn = new bool[16];
    int targetChannel;                           // the Part channel (0 = none)
    int playingChannel;                          // the channel a preview plays on (0 = nothing)

    /// <summary>
    /// The range 40-88 centred on 64 maps to -24..+24 semitones through KeyShiftText, so a value of
    /// 52 is shown as -12.
    /// </summary>
    readonly Knob keyShiftKnob = new()
    {
        Width = 42, Height = 42,
        Minimum = 40,
        Maximum = 88,
        DefaultValue = 64, ArcFromCenter = true,
    };
    readonly TextBlock keyShiftLabel = new() { Text = "0", FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// The master fader starts at 127 and double-clicks back to 127, unlike the part faders, which
    /// use 100.
    /// </summary>
    readonly Fader masterFader = new()
    {
        Width = 50, Height = 210,
        DefaultValue = 127,
    };
    readonly TextBlock masterLevelLabel = new()
    {
        Text = "127",
        FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center,
    };
    /// <summary>
    /// Assigned in the constructor before RefreshColours first runs, because RefreshColours paints
    /// it.
    /// </summary>
    Border masterStrip;

    // Pending values sent on a short timer, so a drag doesn't flood MIDI:
    // -1 = nothing pending.
    readonly int[] pendingLevel = new int[16], pendingPan = new int[16];
    /// <summary>
    /// These follow the same -1 rule. They must be set to -1 before first use, since new int arrays
    /// hold 0, which would look like a pending zero.
    /// </summary>
    readonly int[] pendingRev = new int[16], pendingCho = new int[16];
    /// <summary>
    /// Master Level and Key Shift slots, sent to the system block rather than the Studio Set part
    /// block.
    /// </summary>
    int pendingMasterLevel = -1, pendingKeyShift = -1;
    /// <summary>
    /// At 40 ms a continuous drag sends at most about 25 writes a second for each control, each
    /// carrying only the latest value.
    /// </summary>
    readonly DispatcherTimer sendTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };

    readonly TextBlock title = new()
    {
        FontWeight = FontWeight.Bold,
        FontSize = 16,
        Text = "Studio Set:",
    };
    readonly TextBlock status = new TextBlock
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Text = "Drag a fader or knob - double-click resets it.",
    };

    bool updating;   // true while loading - the handlers ignore their change echoes
    /// <summary>
    /// Mirrors the solo part byte. SetSolo and ShowParts keep it in step with the S buttons, which
    /// are always set so that only one is checked.
    /// </summary>
    int soloPart;    // 1..16, 0 = none

    /// <summary>
    /// openEffects and openSplitsLayers are not stored; they are bound straight to their buttons.
    /// </summary>
    public MixerWindow(Integra7Link link, Func<Task> readParts, Action<int> openPartEq, Action<int> openPartSettings, Action openEffects,
        Action openSplitsLayers)
    {
        this.link = link;
        this.readParts = readParts;
        this.openPartEq = openPartEq;
        this.openPartSettings = openPartSettings;
        Title = "Mixer";
        Width = StripWidth * 16 + MasterWidth + 98;
        Height = StripHeight + 130;
        CanResize = false;
        // The theme's UI typeface, the same one the rest of the app uses.
        FontFamily = ThemeManager.UiFont;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        status.WithClass("sub");

        var stripRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        for (int p = 0; p < 16; p++)
        {
            // Clears every pending slot to -1 before the timer starts, so the first tick sends
            // nothing.
            pendingLevel[p] = pendingPan[p] = pendingRev[p] = pendingCho[p] = -1;
            stripRow.Children.Add(BuildStrip(p));
        }
        masterStrip = BuildMasterStrip();
        masterStrip.Margin = new Thickness(8, 0, 0, 0);
        stripRow.Children.Add(masterStrip);

        // readParts is started without awaiting, so the status text only says a read began.
        var read = Btn("Read from Integra-7", "Read every part's mixer settings from the Integra-7.",
            () => { status.Text = "Reading the 16 parts..."; readParts(); });
        // Reset asks for confirmation first and changes only strips that have been read.
        var reset = Btn("Reset", $"Centre every pan knob and set every level fader to 80% ({ResetLevel} of 127).", async () => await ResetAll());
        var effects = Btn("Effects...", "Studio Set reverb, chorus and Master EQ.", openEffects);
        var splits = Btn("Splits & Layers...", "Key range and velocity range of every part.", openSplitsLayers);
        var close = Btn("Close", null, Close);

        // Status flows beside the title; the action bar is a separate row
        // at the bottom.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // In a DockPanel the last child fills the remaining space, so the status text takes the
        // rest of the header and right-aligns in it.
        DockPanel.SetDock(title, Dock.Left);
        header.Children.Add(title);
        header.Children.Add(status);

        var actionRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Close is docked right and the unanchored button stack fills the rest of the row.
        DockPanel.SetDock(close, Dock.Right);
        actionRow.Children.Add(close);
        actionRow.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }
            .With(read, reset, effects, splits));

        // Header and action bar are added before the ScrollViewer so that the ScrollViewer, as the
        // last child, fills the space between them.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(actionRow, Dock.Bottom);
        Content = new DockPanel { Margin = new Thickness(12) }
            .With(header, actionRow)
            .With(new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = stripRow,
            });

        // The timer runs for the window's whole lifetime and sends whatever is pending on each
        // tick.
        sendTimer.Tick += (_, _) => FlushPending();
        sendTimer.Start();
        ThemeManager.Changed += RefreshColours;
        // Flushing on Closing sends a value moved within the last 40 ms, which the timer would
        // otherwise miss once Closed stops it.
        Closing += (_, _) => FlushPending();
        // Unsubscribing from the static theme event keeps a closed window from being repainted and
        // held alive by that event.
        Closed += (_, _) => { sendTimer.Stop(); ThemeManager.Changed -= RefreshColours; };
        // Gives the strips and master strip their first colours, which also hides every play bar.
        RefreshColours();
    }

    /// <summary>
    /// Centred text block helper used for strip and master labels.
    /// </summary>
    static TextBlock Text(string text, double size = 11, bool bold = false)
        => new() { Text = text, FontSize = size, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = Avalonia.Media.TextAlignment.Center };

    /// <summary>
    /// Builds one strip and stores each control in its per-part array. Knobs and the fader only
    /// queue values; mute, solo and output write immediately unless ShowParts is loading.
    /// </summary>
    Border BuildStrip(int p)
    {
        int part = p;   // captured by the handlers below
        var number = numberLabels[p] = Text((p + 1).ToString(), 16, true);
        // Until the strip is read, it is assumed to receive its own channel, part 1 on channel 1.
        stripChannel[p] = p + 1;
        channelLabels[p] = Text("Ch " + (p + 1)).WithClass("sub");
        var channel = channelLabels[p];
        // Channel number inside a band that takes the synth-channel-open colour
        // (strip border + tinted header) and stays transparent otherwise.
        headerBands[p] = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(6, 0),
            Padding = new Thickness(0, 0, 0, 1),
            Child = new StackPanel().With(number, channel),
        };
        // A fixed 30-pixel height holds two wrapped lines at size 11; SetToneLabel resizes single
        // words instead of wrapping them.
        toneLabels[p] = new TextBlock { FontSize = 11, TextWrapping = Avalonia.Media.TextWrapping.Wrap, TextAlignment = Avalonia.Media.TextAlignment.Center, Height = 30, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 0) };

        // REV / CHO sends (CC 91 / 93), 0-127 - small knobs side by side.
        revKnobs[p] = new Knob { Width = 32, Height = 32, DefaultValue = 0 };
        // The send knobs only queue the value and refresh the "R x C y" text; FlushPending writes
        // it to the reverb send offset.
        revKnobs[p].ValueChangedByUser += v => { pendingRev[part] = v; UpdateSendLabel(part); };
        ToolTip.SetTip(revKnobs[p], $"Part {p + 1} reverb send (0-127). Double-click = 0.");
        choKnobs[p] = new Knob { Width = 32, Height = 32, DefaultValue = 0 };
        choKnobs[p].ValueChangedByUser += v => { pendingCho[part] = v; UpdateSendLabel(part); };
        ToolTip.SetTip(choKnobs[p], $"Part {p + 1} chorus send (0-127). Double-click = 0.");
        sendLabels[p] = Text("R 0   C 0", 10).WithClass("sub");

        // 64 is centre pan, and ArcFromCenter draws the arc outward from that centre.
        panKnobs[p] = new Knob
        {
            Width = 42, Height = 42,
            DefaultValue = 64,
            ArcFromCenter = true,
            Value = 64,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The label is updated at once, so the display leads the send by up to one timer tick.
        panKnobs[p].ValueChangedByUser += v => { panLabels[part].Text = PanText(v); pendingPan[part] = v; };
        ToolTip.SetTip(panKnobs[p], $"Part {p + 1} pan. Drag up/right or down/left, mouse wheel; double-click = centre.");
        panLabels[p] = Text("C", 11, true);
        // Double-click returns the fader to 100, while the Reset button uses ResetLevel (102).
        faders[p] = new Fader
        {
            Width = 50, Height = 210,
            DefaultValue = 100,
            Value = 100,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        faders[p].ValueChangedByUser += v => { levelLabels[part].Text = v.ToString(); pendingLevel[part] = v; };
        ToolTip.SetTip(faders[p], $"Part {p + 1} level (0-127). Drag, mouse wheel or arrow keys; double-click = 100.");
        levelLabels[p] = Text("100", 12, true);
        // M / S on one row (Mute left, Solo right).
        muteButtons[p] = Toggle("M", "mute", $"Mute part {p + 1}.");
        // Mute writes 1 or 0 straight away. The updating check stops ShowParts, when it sets
        // IsChecked, from echoing a write back.
        muteButtons[p].IsCheckedChanged += (_, _) => { if (!updating) Write(Integra7Addresses.StudioSetPart(part), Integra7Addresses.PartMute, muteButtons[part].IsChecked == true ? 1 : 0); };
        soloButtons[p] = Toggle("S", "solo", $"Solo part {p + 1} (only one part can be soloed).");
        // Checking S solos this part. Unchecking it clears solo only if this part was the soloed
        // one; otherwise soloPart is kept. For example, with part 3 soloed, checking part 5 calls
        // SetSolo(5), which unchecks part 3 with updating set, so part 3's handler does not call
        // SetSolo(0).
        soloButtons[p].IsCheckedChanged += (_, _) =>
        {
            if (!updating) SetSolo(soloButtons[part].IsChecked == true ? part + 1 : (soloPart == part + 1 ? 0 : soloPart));
        };
        // The list position is the value written to the output assign offset, so the items must
        // stay in OutputNames order.
        outputBoxes[p] = new ComboBox
        {
            ItemsSource = Integra7Addresses.OutputNames.Select(o => "Out" + o).ToList(),
            SelectedIndex = 0,
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(2, 0),
            MinHeight = 0,
            Padding = new Thickness(3, 1),
        };
        outputBoxes[p].SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; without this check, Write would mask
            // -1 to 127.
            if (!updating && outputBoxes[part].SelectedIndex >= 0)
                Write(Integra7Addresses.StudioSetPart(part), Integra7Addresses.PartOutputAssign, outputBoxes[part].SelectedIndex);
        };
        ToolTip.SetTip(outputBoxes[p], $"Part {p + 1} output: A-D (stereo outputs) or 1-8 (individual outputs).");
        // EQ / Part on one row - the two overlays this window itself opens.
        eqButtons[p] = Small("EQ", $"Part {p + 1} EQ (low / mid / high).");
        // Both buttons pass the 0-based part index to the owner's callbacks.
        eqButtons[p].Click += (_, _) => openPartEq(part);
        partButtons[p] = Small("Part", $"Part {p + 1} settings: tuning, mono/poly, legato, portamento, bend range, tone name.");
        partButtons[p].Click += (_, _) => openPartSettings(part);

        // Control order from top to bottom. The master strip uses spacer borders to line up with
        // this order.
        var stackPanel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 7, 0, 4),
            Children =
            {
                headerBands[p],
                toneLabels[p],
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 2 }.With(revKnobs[p], choKnobs[p]),
                sendLabels[p],
                panKnobs[p],
                panLabels[p],
                faders[p],
                levelLabels[p],
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 }.With(muteButtons[p], soloButtons[p]),
                outputBoxes[p],
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 }.With(eqButtons[p], partButtons[p]),
            },
        };

        // The Panel stacks the play bar over the top edge of the column. Because the bar is not
        // hit-testable, clicks on the header still get through.
        strips[p] = new Border
        {
            Width = StripWidth,
            Height = StripHeight,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            // A 5px band that lights up while a preview plays on the strip.
            Child = new Panel
            {
                Children =
                {
                    stackPanel,
                    (playBars[p] = new Border
                    {
                        Height = 5,
                        VerticalAlignment = VerticalAlignment.Top,
                        CornerRadius = new CornerRadius(5, 5, 0, 0),
                        IsVisible = false,
                        IsHitTestVisible = false,
                    }),
                },
            },
        };
        // Every strip starts disabled and unlit until ShowParts supplies its data.
        SetStripEnabled(p, false, false);
        return strips[p];
    }

    /// <summary>
    /// Small fixed-size toggle for M or S, with cls added as a style class.
    /// </summary>
    static ToggleButton Toggle(string text, string cls, string tip)
    {
        var t = new ToggleButton
        {
            Content = text,
            Width = 30, Height = 22, Padding = new Thickness(0),
            FontSize = 11, FontWeight = FontWeight.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        }.WithClass(cls);
        ToolTip.SetTip(t, tip);
        return t;
    }

    /// <summary>
    /// Compact fixed-size button for the EQ and Part row.
    /// </summary>
    static Button Small(string text, string tip)
    {
        var b = new Button
        {
            Content = text,
            Width = 32, Height = 22, Padding = new Thickness(0),
            FontSize = 10, FontWeight = FontWeight.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>
    /// Key Shift and Master Level follow the strips' pending-value pattern, but FlushPending sends
    /// them to the system block.
    /// </summary>
    Border BuildMasterStrip()
    {
        keyShiftKnob.Value = 64;
        keyShiftKnob.HorizontalAlignment = HorizontalAlignment.Center;
        keyShiftKnob.ValueChangedByUser += v =>
        {
            pendingKeyShift = v;
            keyShiftLabel.Text = KeyShiftText(v);
        };
        ToolTip.SetTip(keyShiftKnob, "Master Key Shift (transpose) -24 to +24 semitones. Double-click = 0.");

        masterFader.Value = 127;
        masterFader.HorizontalAlignment = HorizontalAlignment.Center;
        masterFader.ValueChangedByUser += v =>
        {
            pendingMasterLevel = v;
            masterLevelLabel.Text = v.ToString();
        };
        ToolTip.SetTip(masterFader, "Integra-7 Master Level (0-127). Double-click = 127.");

        var masterStack = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 6),
            Children =
            {
                Text("Master", 15, true),
                Text("Integra-7").WithClass("sub"),
                // Gap where the per-strip number chip / channel label sit, so the
                // Key Shift knob lines up with the strips' controls.
                new Border { Height = 46 },
                Text("Key Shift").WithClass("sub"),
                keyShiftKnob,
                keyShiftLabel,
                new Border { Height = 36 }, // gap where the pan-label sits on a strip
                masterFader,
                masterLevelLabel,
                Text("system settings", 10).WithClass("sub"),
            },
        };
        return new Border
        {
            Width = MasterWidth,
            Height = StripHeight,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = masterStack,
        };
    }

    /// <summary>Re-paints the strips for the theme's colours - their borders
    /// mark the Part channel.</summary>
    void RefreshColours()
    {
        var palette = ThemeManager.Current;
        for (int p = 0; p < 16; p++) ColourStrip(p);
        masterStrip.Background = ThemeManager.Brush(palette.Tile);
        masterStrip.BorderBrush = ThemeManager.Brush(palette.TileBorder);
    }

    /// <summary>
    /// Background is lit only for a read strip not tagged "off". The target channel's strips get a
    /// 2px accent border and a selection-coloured header band, and the play bar shows on strips
    /// that receive the playing channel.
    /// </summary>
    void ColourStrip(int p)
    {
        var palette = ThemeManager.Current;
        // The Tag is written only by SetStripEnabled, with "off" for a read strip whose receive
        // switch is off.
        bool lit = stripRead[p] && !(strips[p].Tag is string t && t == "off");
        bool target = IsTarget(p);
        strips[p].Background = ThemeManager.Brush(lit ? palette.Panel : palette.Window);
        strips[p].BorderBrush = ThemeManager.Brush(target ? palette.Accent : palette.PanelBorder);
        strips[p].BorderThickness = new Thickness(target ? 2 : 1);
        // The 2px border already costs Avalonia 2px of content width.
        strips[p].Padding = new Thickness(target ? 0 : 1);
        headerBands[p].Background = target ? ThemeManager.Brush(palette.Selection) : Avalonia.Media.Brushes.Transparent;
        if (target)
        {
            numberLabels[p].Foreground = ThemeManager.Brush(palette.SelectionText);
            channelLabels[p].Foreground = ThemeManager.Brush(palette.SelectionText);
        }
        else
        {
            // Clearing the local value returns the labels to their styled or inherited foreground
            // rather than fixing a colour.
            numberLabels[p].ClearValue(TextBlock.ForegroundProperty);
            channelLabels[p].ClearValue(TextBlock.ForegroundProperty);
        }
        // The currently sounding preview - lights up in the tone
        // colour, so it's still unmistakable inside the highlighted target.
        playBars[p].Background = ThemeManager.Brush(palette.CurrentTone);
        // Example: playingChannel 1 lights every read, receive-on strip set to channel 1,
        // whichever part it is.
        playBars[p].IsVisible = playingChannel > 0 && Receives(p, playingChannel);
    }

    /// <summary>Does this strip receive the given MIDI channel?</summary>
    bool Receives(int p, int channel) => stripRead[p]
        ? stripReceiveOn[p] && stripChannel[p] == channel
        : p + 1 == channel;   // blank set - strip N is the conventional channel N

    /// <summary>True when this strip is the target Part channel (0 = none).</summary>
    bool IsTarget(int p) => targetChannel > 0 && Receives(p, targetChannel);

    /// <summary>A controller moved on this channel - show the pan and
    /// send values actually being heard on the strips that receive it. A
    /// value still waiting to be sent from this window is not overwritten.</summary>
    public void ShowControllerValue(int channel, int cc, int value)
    {
        // Out-of-range controller values are clamped, so 200 is shown as 127.
        value = Math.Clamp(value, 0, 127);
        for (int p = 0; p < 16; p++)
        {
            // Unread strips never show live values, even though Receives would map them to their
            // own channel.
            if (!stripRead[p] || !Receives(p, channel)) continue;
            switch (cc)
            {
                case 10:
                    // This continue moves on to the next strip, so a value the user has just moved
                    // but not yet sent wins over the incoming controller value. Controller numbers
                    // other than 10, 91 and 93 are ignored.
                    if (pendingPan[p] >= 0) continue;
                    panKnobs[p].Value = value; panLabels[p].Text = PanText(value); break;
                case 91:
                    if (pendingRev[p] >= 0) continue;
                    revKnobs[p].Value = value; UpdateSendLabel(p); break;
                case 93:
                    if (pendingCho[p] >= 0) continue;
                    choKnobs[p].Value = value; UpdateSendLabel(p); break;
            }
        }
    }

    /// <summary>
    /// The Part channel and the one sounding from a
    /// preview (0 = none); the strips are only repainted when either changes.
    /// </summary>
    public void SetHighlights(int target, int playing)
    {
        // Skips the repaint of all sixteen strips when neither channel changed.
        if (target == targetChannel && playing == playingChannel) return;
        targetChannel = target;
        playingChannel = playing;
        for (int p = 0; p < 16; p++) ColourStrip(p);
    }

    /// <summary>
    /// Sets the tone name and tooltip. A single word is kept on one line and shrunk to fit, while
    /// several words wrap at size 11.
    /// </summary>
    void SetToneLabel(int p, string tone)
    {
        var label = toneLabels[p];
        label.Text = tone;
        ToolTip.SetTip(label, tone);

        // A single word reads better larger than wrapped onto two lines -
        // step the size down until it fits the column.
        bool singleWord = !tone.Trim().Contains(' ');
        label.TextWrapping = singleWord ? Avalonia.Media.TextWrapping.NoWrap : Avalonia.Media.TextWrapping.Wrap;
        // The size is reset to 11 on every call so an earlier shrink does not stay for a later
        // name.
        label.FontSize = 11;
        if (singleWord && tone.Length > 0)
        {
            const double maxWidth = 66;
            // Tries 11, then 10, then 9, and stops at the first size whose measured width fits 66.
            // If none fits, the label stays at 9 and the ellipsis trimming shortens it.
            foreach (double size in new[] { 11.0, 10, 9 })
            {
                label.FontSize = size;
                // The measurement uses the label's font family at regular weight; the brush plays
                // no part in the width.
                var formatted = new Avalonia.Media.FormattedText(
                    tone, System.Globalization.CultureInfo.CurrentCulture,
                    Avalonia.Media.FlowDirection.LeftToRight,
                    new Avalonia.Media.Typeface(label.FontFamily), size, Avalonia.Media.Brushes.Black);
                if (formatted.Width <= maxWidth) break;
            }
        }
    }

    /// <summary>
    /// Examples: 64 is "C", 0 is "L64" and 127 is "R63".
    /// </summary>
    public static string PanText(int v) => v == 64 ? "C" : (v < 64 ? "L" + (64 - v) : "R" + (v - 64));
    /// <summary>
    /// Turns the raw 40-88 value into signed semitones; 76 gives "+12" and 40 gives "-24".
    /// </summary>
    static string KeyShiftText(int v)
    {
        int semitones = v - 64;
        return semitones == 0 ? "0" : semitones > 0 ? "+" + semitones : semitones.ToString();
    }

    /// <summary>Update the REV / CHO pair under the sends knobs.</summary>
    void UpdateSendLabel(int p) => sendLabels[p].Text = "R " + revKnobs[p].Value + "   C " + choKnobs[p].Value;

    /// <summary>
    /// The enabled flag also becomes stripRead. A receive-off strip stays editable but unlit, and
    /// the strip is repainted at the end.
    /// </summary>
    void SetStripEnabled(int p, bool enabled, bool receiveOff)
    {
        stripRead[p] = enabled;
        strips[p].Tag = receiveOff ? "off" : null;   // marks a receive-off strip
        foreach (var c in new Control[] { revKnobs[p], choKnobs[p], panKnobs[p], faders[p],
                     muteButtons[p], soloButtons[p], outputBoxes[p], eqButtons[p], partButtons[p] })
            c.IsEnabled = enabled;
        ColourStrip(p);
    }

    /// <summary>Send one byte to a Studio Set offset. The Studio Set isn't
    /// saved - the user presses WRITE on the Integra-7 to keep it.</summary>
    void Write(byte[] block, int offset, int value)
    {
        // Only the low 7 bits are sent, so 128 would go out as 0. A failure is reported in the
        // status line instead of being thrown.
        var error = link.Write(block, offset, new[] { (byte)(value & 0x7F) });
        if (error != null) status.Text = "Could not send: " + error;
    }

    /// <summary>
    /// Sets soloPart (0 means none) and syncs the S buttons with updating set, so their handlers do
    /// not call SetSolo again. It then writes the solo part byte once and reports it in the status
    /// line.
    /// </summary>
    void SetSolo(int part)
    {
        soloPart = part;
        updating = true;
        for (int p = 0; p < 16; p++) soloButtons[p].IsChecked = part == p + 1;
        updating = false;
        Write(Integra7Addresses.StudioSetCommon, Integra7Addresses.CommonSoloPart, soloPart);
        status.Text = soloPart == 0 ? "Solo off." : "Part " + soloPart + " soloed.";
    }

    /// <summary>Send pending level / pan / send changes (and the Master Level /
    /// Key Shift) to the Integra-7, called from the sendTimer.</summary>
    void FlushPending()
    {
        // Each pending slot is cleared before its Write, so a failed send is not retried; only a
        // later change queues it again.
        for (int p = 0; p < 16; p++)
        {
            FlushOne(pendingLevel, p, Integra7Addresses.PartLevel);
            FlushOne(pendingPan, p, Integra7Addresses.PartPan);
            FlushOne(pendingRev, p, Integra7Addresses.PartReverbSend);
            FlushOne(pendingCho, p, Integra7Addresses.PartChorusSend);
        }
        // Master Level and Key Shift are sent once each, only when pending, to the system common
        // block.
        if (pendingMasterLevel >= 0) { int v = pendingMasterLevel; pendingMasterLevel = -1; Write(Integra7Addresses.SystemCommon, Integra7Addresses.SystemMasterLevel, v); }
        if (pendingKeyShift >= 0) { int v = pendingKeyShift; pendingKeyShift = -1; Write(Integra7Addresses.SystemCommon, Integra7Addresses.SystemMasterKeyShift, v); }
    }

    void FlushOne(int[] pending, int p, int offset)
    {
        // Sends and clears one part's slot. The part's own block is chosen from p, so the same
        // offset means a different part per strip.
        if (pending[p] >= 0) { int v = pending[p]; pending[p] = -1; Write(Integra7Addresses.StudioSetPart(p), offset, v); }
    }

    /// <summary>
    /// After confirmation, sets every read strip to level 102 and centre pan. The pending values
    /// are flushed at once rather than on the next tick, and the count of changed strips is
    /// reported.
    /// </summary>
    async Task ResetAll()
    {
        if (!await Dialogs.Confirm(this, "Reset Mixer", $"Centre all 16 pan knobs and set all 16 level faders to 80% ({ResetLevel})?", "Reset", "Cancel")) return;
        int done = 0;
        for (int p = 0; p < 16; p++)
        {
            // Unread strips are left alone; if none were read, done stays 0 and the status text
            // asks for a read first.
            if (!stripRead[p]) continue;
            faders[p].Value = ResetLevel;
            levelLabels[p].Text = ResetLevel.ToString();
            pendingLevel[p] = ResetLevel;
            panKnobs[p].Value = 64;
            panLabels[p].Text = PanText(64);
            pendingPan[p] = 64;
            done++;
        }
        FlushPending();
        status.Text = done == 0 ? "Nothing to reset - press Read from Integra-7 first."
            : $"Reset {done} parts: pans centred, faders at 80% ({ResetLevel}).";
    }

    /// <summary>Load the parts just read from the Integra-7 - edits made here
    /// only reach the Studio Set in the Integra-7's memory.</summary>
    public void ShowParts(string studioSetTitle, byte[][] parts, string[] toneNames,
        byte[] common, byte[] system)
    {
        // An empty or null set name falls back to the plain label.
        title.Text = string.IsNullOrEmpty(studioSetTitle) ? "Studio Set:" : studioSetTitle;
        int ok = 0;
        // Set for the whole load so that setting mute, output and solo fires no writes. The
        // finally clause clears it even if reading an index throws.
        updating = true;
        try
        {
            for (int p = 0; p < 16; p++)
            {
                // A missing entry in either array counts as a missing part: an empty tone name and
                // a disabled strip.
                var data = parts.Length > p ? parts[p] : null;
                string tone = toneNames.Length > p ? toneNames[p] ?? "" : "";
                SetToneLabel(p, tone);
                // Part data shorter than 11 bytes is treated as not received, and the strip
                // returns to its default channel.
                if (data == null || data.Length < 11)
                {
                    // The slot never arrived - keep the strip visible for
                    // context but disabled.
                    stripChannel[p] = p + 1;
                    stripReceiveOn[p] = true;
                    channelLabels[p].Text = "Ch " + (p + 1);
                    SetStripEnabled(p, false, false);
                    continue;
                }
                ok++;
                bool receiveOn = data[Integra7Addresses.PartReceiveSwitch] != 0;
                // Only the low four bits are used. For example, a raw 0x09 becomes channel 10.
                stripChannel[p] = (data[Integra7Addresses.PartReceiveChannel] & 0x0F) + 1;
                stripReceiveOn[p] = receiveOn;
                channelLabels[p].Text = "Ch " + ((data[Integra7Addresses.PartReceiveChannel] & 0x0F) + 1) + (receiveOn ? "" : " off");
                SetStripEnabled(p, true, !receiveOn);
                // A level still pending from a drag is kept, so the read does not snap the fader
                // back before the new value is sent.
                if (pendingLevel[p] < 0)
                {
                    faders[p].Value = data[Integra7Addresses.PartLevel];
                    levelLabels[p].Text = data[Integra7Addresses.PartLevel].ToString();
                }
                if (pendingPan[p] < 0)
                {
                    panKnobs[p].Value = data[Integra7Addresses.PartPan];
                    panLabels[p].Text = PanText(data[Integra7Addresses.PartPan]);
                }

                // Short part data still fills level and pan, but the sends, mute, solo and output
                // stay disabled even though SetStripEnabled just enabled them.
                bool hasExtendedFields = data.Length > Integra7Addresses.PartOutputAssign;   // mute/outputs are beyond the basic fields
                revKnobs[p].IsEnabled = choKnobs[p].IsEnabled = muteButtons[p].IsEnabled = soloButtons[p].IsEnabled = outputBoxes[p].IsEnabled = hasExtendedFields;
                if (hasExtendedFields)
                {
                    if (pendingRev[p] < 0) revKnobs[p].Value = data[Integra7Addresses.PartReverbSend];
                    if (pendingCho[p] < 0) choKnobs[p].Value = data[Integra7Addresses.PartChorusSend];
                    UpdateSendLabel(p);
                    muteButtons[p].IsChecked = data[Integra7Addresses.PartMute] != 0;
                    int outIdx = data[Integra7Addresses.PartOutputAssign];
                    // An output index outside the name list falls back to the first entry.
                    outputBoxes[p].SelectedIndex = outIdx >= 0 && outIdx < Integra7Addresses.OutputNames.Length ? outIdx : 0;
                }
            }

            if (common != null && common.Length > Integra7Addresses.CommonSoloPart)
            {
                int solo = common[Integra7Addresses.CommonSoloPart];
                // A solo byte outside 0-16 is treated as no solo, and the S buttons are rebuilt to
                // match.
                soloPart = solo is >= 0 and <= 16 ? solo : 0;
                for (int p = 0; p < 16; p++) soloButtons[p].IsChecked = p + 1 == soloPart;
            }
            if (system != null && system.Length > Integra7Addresses.SystemMasterLevel)
            {
                // Pending system values win over the read ones, just as pending part values do.
                if (pendingKeyShift < 0)
                {
                    keyShiftKnob.Value = system[Integra7Addresses.SystemMasterKeyShift];
                    keyShiftLabel.Text = KeyShiftText(keyShiftKnob.Value);
                }
                if (pendingMasterLevel < 0)
                {
                    masterFader.Value = system[Integra7Addresses.SystemMasterLevel];
                    masterLevelLabel.Text = masterFader.Value.ToString();
                }
            }
        }
        finally { updating = false; }
        // Zero usable parts is reported as a read failure; otherwise the status shows the time of
        // the read.
        status.Text = ok == 0 ? "Could not read the parts - check the MIDI In port."
            : $"Read {DateTime.Now:h:mm:ss tt}.  Changes edit the current Studio Set - WRITE it on the Integra-7 to keep them.";
    }

    /// <summary>
    /// Shared button helper. A null tip leaves the button without a tooltip, and the click runs the
    /// given action with no arguments.
    /// </summary>
    internal static Button Btn(string text, string tip, Action click)
    {
        var b = new Button { Content = text };
        if (tip != null) ToolTip.SetTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }
}

/// <summary>Builds control trees in line: a panel with its children, an element with a class.</summary>
internal static class ControlBuilding
{
    /// <summary>
    /// Adds the children in the order given and returns the same panel, so building calls can be
    /// chained.
    /// </summary>
    public static T With<T>(this T panel, params Control[] children) where T : Panel
    {
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Adds one style class and returns the element, so it can be used inside initialisers and
    /// chained calls.
    /// </summary>
    public static T WithClass<T>(this T element, string name) where T : StyledElement
    {
        element.Classes.Add(name);
        return element;
    }
}
