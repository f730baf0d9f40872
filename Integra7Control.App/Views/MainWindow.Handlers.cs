/*
 * Event handlers for the main window's controls, which write each user change into the settings
 * object and save it at once. Every settings handler first checks the initialising flag, so
 * filling the controls at startup does not save values back or trigger side effects. Changes fan
 * out to helpers elsewhere in the class: theme, marks, part rows and MIDI ports. On closing,
 * settings are saved; on closed, the port timer and MIDI object are released.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Integra7Control.App.Controls;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;
using System;
using System.Diagnostics;

namespace Integra7Control.App.Views
{
    public partial class MainWindow : Window, IStudioSetHost
    {
        /// <summary>
        /// Each bank entry is a two-column grid: a 14-wide bold mark, then the text trimmed with an
        /// ellipsis. A null item renders as two empty blocks.
        /// </summary>
        private readonly static FuncDataTemplate<BankItem> BankItemTemplate = new FuncDataTemplate<BankItem>((b, _) =>
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
            var mark = new TextBlock { Text = b?.Mark ?? "", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
            var text = new TextBlock { Text = b?.Text ?? "", VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            // Only the text is moved; the mark stays in the default column 0.
            Grid.SetColumn(text, 1);
            grid.Children.Add(mark);
            grid.Children.Add(text);
            return grid;
        });

        private static readonly Thickness PartCellMargin = new Thickness(4, 0);
        private const double PartCellWidth = 300;
        /// <summary>
        /// The combo's order must match Palette.DisplayOrder, since the selected index picks the
        /// style from that list.
        /// </summary>
        private void StyleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initialising || StyleBox.SelectedIndex < 0) return;
            settings.Style = Palette.DisplayOrder[StyleBox.SelectedIndex];
            ThemeManager.Apply(settings.Style);
            // Rows, port status and the MIDI light are redrawn so they pick up the new theme's
            // colours.
            foreach (var row in rows) row.RaiseColours();
            ColourPortStatus();
            UpdateMidiLight(false);
            SaveSettings();
        }

        private void PartBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initialising || PartBox.SelectedIndex < 0) return;
            // The index is zero-based and channels are one-based, so index 0 gives channel 1 and
            // index 3 gives channel 4.
            settings.PartChannel = PartBox.SelectedIndex + 1;
            SaveSettings();
            RefreshCurrentMarks();
            RefreshPartRows();
            UpdatePartControlsTitle();
            SetStatus("Tones are now sent on channel " + settings.PartChannel + ".", false);
        }

        private void StudioSetChBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initialising || StudioSetChBox.SelectedIndex < 0) return;
            settings.StudioSetChannel = StudioSetChBox.SelectedIndex + 1;
            SaveSettings();
        }

        private void DeviceIdBox_ValueChanged(object sender, NumericUpDownValueChangedEventArgs e)
        {
            if (initialising) return;
            // A null value falls back to 17. The setting is one-based and the MIDI object takes it
            // zero-based, so 17 becomes byte 16.
            settings.DeviceId = (int)(DeviceIdBox.Value ?? 17m);
            midi.DeviceId = (byte)(settings.DeviceId - 1);
            SaveSettings();
        }

        private void OutBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initialising) return;
            // Records whether the user deliberately picked no output port, then reopens the ports
            // with the new choice.
            userChoseNone = OutBox.SelectedItem as string == NoPort;
            OpenPorts();
        }

        private void InBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initialising) return;
            userChoseNoIn = InBox.SelectedItem as string == NoPort;
            OpenPorts();
        }

        private void SendOnSelectBox_Click(object sender, RoutedEventArgs e)
        {
            if (initialising) return;
            // An indeterminate or null check state counts as unchecked.
            settings.SendOnSelect = SendOnSelectBox.IsChecked ?? false;
            SaveSettings();
        }

        private void PreviewOnSelectBox_Click(object sender, RoutedEventArgs e)
        {
            if (initialising) return;
            settings.PreviewOnSelect = PreviewOnSelectBox.IsChecked ?? false;
            SaveSettings();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => OnSearchChanged();

        private void BankBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => OnBankChanged();

        private void CategoryBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!initialising) ApplyFilter();
        }

        private void ToneList_PointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            // The press flag is cleared only when no drag is running, so losing capture mid-drag
            // keeps it set.
            if (!dragging) pointerDownOnList = false;
        }

        private void StudioSetBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => OnStudioSetBoxChanged();

        private void Window_Closing(object sender, WindowClosingEventArgs e) => SaveSettings();

        /// <summary>
        /// Settings were already saved in Window_Closing; here only the timer and MIDI object are
        /// shut down.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            portTimer.Stop();
            midi.Dispose();
        }

        private async void Window_Opened(object sender, EventArgs e)
        {
            // The window is fitted to the screen before the history dialog, which is awaited only
            // when the setting asks for it.
            FitToScreen();
            if (settings.ShowVersionHistoryOnStartup)
            {
                await ShowVersionHistory();
            }
        }

        /// <summary>Decorates the active sort column's header with an arrow.</summary>
        private void Header(Button? b, string text, SortColumn c)
        {
            // If this column is the sort column and sorting forwards, "Name" becomes "Name  ▲";
            // other headers get plain text, and a null button is ignored.
            if (b != null) b.Content = text + (sortColumn == c ? (sortForwards ? "  ▲" : "  ▼") : "");
        }
    }
}
