/*
 * Builds the per-part rows of the part panel, scans the INTEGRA-7's Studio Set names over MIDI,
 * and handles the buttons on Sound List rows. BuildPartRow returns a horizontal panel and hands
 * back a PartRow that keeps each cell, so later code can fill the cells in directly.
 * ScanStudioSetsAsync opens a modal progress window whose Opened handler does the MIDI work. That
 * handler shares the cancelled flag and the scanFinished field with the window's Cancel and
 * Closing handlers, and it must set scanFinished before it closes the window. After the dialog
 * returns, the names read are copied into settings, saved and applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;

namespace Integra7Control.App.Views;

/// <summary>The main window.</summary>
public partial class MainWindow : Window, IStudioSetHost
{
    private enum SortColumn
    {
        None,
        ListNo,
        Bank,
        Patch,
        Name,
        Category,
        Needs
    }

    /// <summary>
    /// ToString puts Mark and a space before Text only when Mark is non-empty, so Mark "*" with
    /// Text "User" shows "* User" and an empty Mark shows just "User".
    /// </summary>
    private sealed record BankItem(string Mark, string Text, int Group)
    {
        public override string ToString() =>
            (Mark.Length > 0 ? Mark + " " : "") + Text;
    }

    /// <summary>
    /// Only Text is shown; Key is carried alongside it.
    /// </summary>
    private sealed record RecentItem(string Key, string Text)
    {
        public override string ToString() => Text;
    }

    private sealed class PartInfo
    {
        public bool Read;
        public int Channel;
        public bool ReceiveOn;
        public int Msb, Lsb, Patch;
        public string ToneName = "";
        public string SoundBank = "";
    }

    /// <summary>
    /// Holds the controls made by BuildPartRow; Root is the Border around the grid, not the
    /// StackPanel that BuildPartRow returns.
    /// </summary>
    private sealed class PartRow
    {
        public Border Root = null!;
        public Grid Grid = null!;
        public TextBlock Part = null!, Channel = null!, Tone = null!, Bank = null!, Patch = null!;
        public Button Play = null!, Send = null!;
    }

    /// <summary>Five cells, one role each. Every cell is its own <see cref="TextBlock"/> so it sizes to
    /// its own content.</summary>
    private StackPanel BuildPartRow(int part, out PartRow row)
    {
        row = new PartRow();
        var grid = new Grid();
        // Fixed pixel widths for part, channel, bank and patch (26, 36, 56, 48). The star column
        // for the tone name takes whatever is left of the Border's fixed width.
        grid.ColumnDefinitions.Add(new ColumnDefinition(26, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(36, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(56, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(48, GridUnitType.Pixel));

        // Local helper that adds a trimmed TextBlock to the given grid column, so a long value
        // ends in an ellipsis instead of widening its column.
        TextBlock Cell(int column, HorizontalAlignment align = HorizontalAlignment.Left)
        {
            var t = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = align,
                Margin = PartCellMargin,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(t, column);
            grid.Children.Add(t);
            return t;
        }

        row.Part = Cell(0);
        row.Channel = Cell(1, HorizontalAlignment.Center);
        row.Tone = Cell(2);
        row.Bank = Cell(3, HorizontalAlignment.Center);
        row.Patch = Cell(4);
        row.Grid = grid;

        // The send button sits beside the Border, not inside it, and is labelled with the
        // one-based part number (part 0 shows "1").
        var send = new Button
        {
            Content = (part + 1).ToString(),
            Classes = { "send" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(2, 0, 6, 0),
        };
        send.Click += (_, e) =>
        {
            // Marks the click handled so it goes no further up the tree.
            e.Handled = true;
            SendPart(part);
        };

        // Click anywhere else on a row to target that part for sending tones and the Part Controls.
        var border = new Border
        {
            Width = PartCellWidth,
            Padding = new Thickness(6, 3),
            Margin = PartCellMargin,
            Child = grid,
        };
        border.PointerPressed += (_, e) =>
        {
            // A press that starts on a Button, or on anything inside one, does not retarget the
            // part.
            if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) is not null)
            {
                return;
            }
            TargetPart(part);
        };
        // Double-tap toggles the preview of this part; Handled stops the event from going on up
        // the tree.
        border.DoubleTapped += async (_, e) =>
        {
            e.Handled = true;
            await TogglePartPreviewAsync(part);
        };
        row.Root = border;
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { send, border } };
    }

    /// <summary>Read the current Studio Set, then step all 64 registers so the picker can label them.</summary>
    public async Task ScanStudioSetsAsync()
    {
        // MIDI Out selects each set and MIDI In reads its name back, so both ports must be open.
        if (!midi.IsOpen || !midi.IsInputOpen)
        {
            await Dialogs.ShowMessage(this, "Scan Studio Set Names",
                "Choose the INTEGRA-7 for both MIDI Out and MIDI In first (Sound Module panel) - MIDI In is needed to read the names.");
            return;
        }
        if (!await Dialogs.Confirm(this, "Scan Studio Set Names",
            "This selects each of the Integra-7's 64 Studio Sets in turn to read its name "
            + $"(about a minute), then goes back to the Studio Set you're using now.\n\n"
            + $"Unsaved edits to the current Studio Set will be lost - save them on the Integra-7 first.\n\n"
            + $"Studio Sets are selected on the Studio Set channel ({settings.StudioSetChannel}), "
            + "which must match the Integra-7's Studio Set Control Channel (SYSTEM setting, factory default 16).\n\n"
            + "Continue?", "Scan", "Cancel"))
        {
            return;
        }

        // Slot i holds the name of Studio Set i+1. It stays null where the module gave no reply.
        var names = new string?[StudioSetCount];
        bool cancelled = false;
        string result = "";
        var label = new TextBlock { Text = "Reading the current Studio Set...",
            Margin = new Thickness(0, 0, 0, 8) };
        var bar = new ProgressBar { Minimum = 0, Maximum = StudioSetCount, Value = 0, Height = 18 };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        var w = new Window { Title = "Scan Studio Set Names", Width = 440, SizeToContent = SizeToContent.Height,
            CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = Integra7Control.App.Theme.ThemeManager.UiFont,
            Content = new StackPanel { Margin = new Thickness(20), Children = { label, bar, cancel } } };
        // The loop checks the flag only between sets, so the set in progress still finishes before
        // the scan stops.
        cancel.Click += (_, _) => { cancelled = true; cancel.IsEnabled = false; label.Text = "Stopping..."; };
        // While the scan runs, closing the window becomes a cancel request and the close is
        // refused; the finally block sets scanFinished first, so its own Close goes through.
        w.Closing += (_, ce) =>
        {
            if (!scanFinished)
            {
                cancelled = true;   // X is Cancel here - never leave a half-finished scan behind
                ce.Cancel = true;
            }
        };

        // Reset before the window opens; scanFinished is a field that the Closing handler reads.
        scanFinished = false;
        // The scan runs once the dialog is showing; ShowDialog below waits until the finally block
        // closes the window.
        w.Opened += async (_, _) =>
        {
            try
            {
                int ch = settings.StudioSetChannel;

                var current = await midi.RequestAsync(Integra7Addresses.SetupStudioSet, 3, 800);
                var cmn = await midi.RequestAsync(Integra7Addresses.StudioSetCommon, 16, 800);
                byte[] sel = current.Data;
                // The three selection bytes are bank MSB, LSB and program. They are trusted only
                // when MSB is 0x55 (85, the MSB used below) and LSB is 0: [0x55, 0x00, 0x04] gives
                // returnTo 4, later sent as program 5. Any other reply gives -1.
                int returnTo = sel is { Length: >= 3 } && sel[0] == 0x55 && sel[1] == 0x00
                    ? sel[2] : -1;
                // The current set's name is kept as a fallback for finding the set again if the
                // selection bytes can't be used.
                string? startName = cmn.Data is not null
                    ? Integra7Addresses.Ascii(cmn.Data, 0, 16)
                    : null;

                // A name equal to the previous one may mean the selection has not landed yet:
                // wait and re-read once.
                string? previous = null;
                int read = 0;
                for (int i = 0; i < StudioSetCount && !cancelled; i++)
                {
                    // Programs are one-based here (i+1), matching returnTo + 1 later. The 600 ms
                    // pause gives the module time to switch before the name is requested.
                    midi.SendBankAndProgram(ch, 85, 0, i + 1);
                    await Task.Delay(600);
                    var nameRead = await midi.RequestAsync(Integra7Addresses.StudioSetCommon, 16, 1000);
                    string? name = nameRead.Data is not null ? Integra7Addresses.Ascii(nameRead.Data, 0, 16) : null;
                    // Only one retry is made. Two neighbouring sets with truly equal names still
                    // keep the repeated name.
                    if (name is not null && name == previous)
                    {
                        await Task.Delay(700);
                        var retry = await midi.RequestAsync(Integra7Addresses.StudioSetCommon, 16, 1000);
                        if (retry.Data is not null)
                        {
                            name = Integra7Addresses.Ascii(retry.Data, 0, 16);
                        }
                    }
                    names[i] = name;
                    previous = name;
                    if (name is not null)
                    {
                        read++;
                    }
                    bar.Value = i + 1;
                    if (!cancelled)
                    {
                        label.Text = $"Studio Set {i + 1}: {name ?? "(no reply)"}";
                    }
                    // If the first three sets (i = 0, 1, 2) all give no reply, the scan stops and
                    // keeps this message.
                    if (read == 0 && i >= 2)
                    {
                        result = "No reply from the Integra-7 - check the MIDI In port and the Device ID.";
                        break;   // three sets silent: stop waiting out the clock on all 64
                    }
                }

                if (returnTo < 0 && startName is not null)
                {
                    // Fallback: the first scanned set whose name equals the starting name. With
                    // duplicate names this may not be the set that was in use.
                    returnTo = Array.IndexOf(names, startName);
                }
                if (returnTo >= 0 && returnTo < StudioSetCount)
                {
                    // Selects the starting set again. This also runs after a cancel or an early
                    // stop.
                    midi.SendBankAndProgram(ch, 85, 0, returnTo + 1);
                }
                // result is already set after an early stop, so the summary is built only when
                // result is still empty.
                if (result.Length == 0)
                {
                    result = (cancelled ? $"Scan cancelled after {read} Studio Sets. " : $"Read {read} Studio Set names. ")
                             + (returnTo >= 0 ? $"Returned to Studio Set {returnTo + 1}." : "Could not tell which Studio Set was selected before - please re-select it.");
                }
            }
            catch (Exception ex) { result = "Scan failed: " + ex.Message; }
            finally
            {
                // Must come before Close, or the Closing handler would refuse the close and the
                // dialog would stay open.
                scanFinished = true;
                w.Close();
            }
        };
        await w.ShowDialog(this);

        int found = 0;
        // Names that are null or empty leave the stored name for that slot as it was.
        for (int i = 0; i < StudioSetCount; i++)
        {
            if (!string.IsNullOrEmpty(names[i]))
            {
                settings.StudioSetNames[i] = names[i]!;
                found++;
            }
        }
        // Settings are saved and the labels refreshed only when at least one name was read; the
        // list is filtered again only while it is visible.
        if (found > 0)
        {
            ApplyStudioSetNames();
            SaveSettings();
            if (ListPanel.IsVisible)
            {
                ApplyFilter();
            }
        }
        SetStatus(result, true);
        // The scan changed the selected Studio Set, so the parts are scheduled to be read again.
        ScheduleReadParts(1000);
    }

    private async void OnScanStudioSets(object? sender, RoutedEventArgs e) => await ScanStudioSetsAsync();

    /// <summary>The star, play, send and save buttons on a Sound List row.</summary>
    private async void ToneRowButton_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks whose source is not a Button bound to a ToneRow; the button's class
        // decides the action.
        if (e.Source is not Button button || button.DataContext is not ToneRow row)
        {
            return;
        }
        e.Handled = true;
        if (button.Classes.Contains("star"))
        {
            settings.ToggleFavourite(row.Tone.Key);
            // Favourite state is read back from settings rather than flipped locally, so the row
            // matches what is stored.
            row.IsFavourite = settings.IsFavourite(row.Tone.Key);
            SaveSettings();
            SetStatus(row.IsFavourite ? row.Tone.Name + " added to Favourites." : row.Tone.Name + " removed from Favourites.", false);
        }
        else if (button.Classes.Contains("play"))
        {
            // The flag is raised only around the selection change, so the code that handles that
            // change can tell it came from a row button.
            suppressSend = true;
            ToneList.SelectedItem = row;
            suppressSend = false;
            await TogglePreviewAsync(row.Tone, true);
        }
        else if (button.Classes.Contains("send"))
        {
            // The row is selected only when SendTone returns true.
            if (SendTone(row.Tone))
            {
                suppressSend = true;
                ToneList.SelectedItem = row;
                suppressSend = false;
            }
        }
        else if (button.Classes.Contains("save"))
        {
            await SavePatch(row.Tone);
        }
    }
}
