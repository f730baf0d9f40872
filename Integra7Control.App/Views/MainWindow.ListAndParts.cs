/*
 * The main window's tone-list handling and its Studio Set parts work: empty-search messages, sort
 * headers, selection and preview keys, the About and link actions, and a 16-row parts panel fed by
 * MIDI reads. ReadPartsAsync gathers 16 part blocks, the Studio Set Common block and System
 * Common, then ShowParts decodes them into parts[], rebuilds currentToneByChannel and redraws the
 * panel, the list's current marks, the Part Controls title, the mixer and the splits window.
 * Shared state is mainly parts, currentToneByChannel, settings.PartChannel and suppressSend.
 * ScheduleReadParts only restarts partsReadTimer, so reads it queues depend on the Tick handler
 * that BuildPartsPanel attaches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using static Integra7Control.App.Controls.CategoryGrid;
using Integra7Control.App.Theme;
using Integra7Control.App.Views;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;

namespace Integra7Control.App.Views
{
    public partial class MainWindow : Window, IStudioSetHost
    {
        /// <summary>
        /// Hides the panel when show is false; otherwise it names where the search ran (a family
        /// with its category, Favourites or Recent) and adds a bank note when a bank group is set
        /// and oneBank is false.
        /// </summary>
        private void ShowEmptyListMessage(bool show, bool isFamily, string category, int bankGroup, bool oneBank)
        {
            EmptyListPanel.IsVisible = show;
            if (!show) return;
            string what = (SearchBox.Text ?? "").Trim();
            // When isFamily is true, openTile doubles as the index into SoundList.Families; an
            // empty string means the All list.
            string where = isFamily ? SoundList.Families[openTile].Name + (category.Length > 0 ? " (" + category + ")" : "") : openTile == TileFavourites ? "your Favourites" : openTile == TileRecent ? "Recent" : "";
            // For example, bankGroup 2 with oneBank false names soundList.GroupNames[2]; a
            // bankGroup below zero gives no note.
            string bankNote = bankGroup >= 0 && !oneBank ? " Only the " + soundList.GroupNames[bankGroup] + " sound bank is searched; choose All sound banks in Search Options to search every bank." : "";
            // The Search All button is only offered when the search was narrowed to a family or
            // list; for All there is nothing wider to search, so the button is hidden.
            if (where.Length > 0)
            {
                EmptyListText.Text = "No tones in " + where + " match \"" + what + "\"." + bankNote;
                SearchAllButton.Content = "Search All Tones for \"" + what + "\"";
                SearchAllButton.IsVisible = true;
            }
            else
            {
                // The "fewer words" hint only appears when there is no bank note.
                EmptyListText.Text = "No tones match \"" + what + "\"." + bankNote + (bankNote.Length == 0 ? " Try fewer or shorter words." : "");
                SearchAllButton.IsVisible = false;
            }
        }

        private void OnSearchAllTones(object? sender, RoutedEventArgs e)
        {
            openTile = -1;                 // back to All, which searches every tone rather than one family
            // The category box is rebuilt for the All view before ApplyFilter runs the search
            // again.
            RebuildCategoryBox();
            ApplyFilter();
        }

        /// <summary>
        /// Selects and scrolls to the list row of the tone current on the part's channel, doing
        /// nothing when that channel has no current tone or the tone is not in the shown rows.
        /// </summary>
        private void SelectCurrentToneRow()
        {
            if (!currentToneByChannel.TryGetValue(settings.PartChannel, out var key)) return;
            int index = rows.FindIndex(r => r.Tone.Key == key);
            if (index < 0) return;
            // suppressSend keeps OnToneSelectionChanged from sending the tone straight back; the
            // earlier value is restored, not cleared, so a caller that had already set it keeps it
            // set.
            bool oldSuppress = suppressSend;
            suppressSend = true;
            ToneList.SelectedIndex = index;
            ToneList.ScrollIntoView(index);
            suppressSend = oldSuppress;
        }

        private void RefreshCurrentMarks()
        {
            // With no current tone on the channel, key is null and each row's IsCurrent is set
            // from a comparison against null.
            string key = currentToneByChannel.TryGetValue(settings.PartChannel, out var k) ? k : null;
            foreach (var row in rows) row.IsCurrent = row.Tone.Key == key;
        }

        /// <summary>
        /// Each sort button's Tag holds a SortColumn number as text; clicks from anything else, or
        /// with an unparsable tag, are ignored.
        /// </summary>
        private void OnSortClick(object? sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is string tag)
                || !int.TryParse(tag, out int n)) return;

            var chosen = (SortColumn)n;
            // Repeated clicks cycle one column: ascending, then descending, then no sort; e.g.
            // Name ascending, click Name gives Name descending, click again gives list order.
            if (sortColumn == chosen)
            {
                if (sortForwards) sortForwards = false;       // descending (Z-A, 9-1)
                else sortColumn = SortColumn.None;            // back to list order
            }
            else
            {
                sortColumn = chosen;
                sortForwards = true;                          // ascending (A-Z, 1-9)
            }
            ApplyFilter();
        }

        private void UpdateSortHeaders()
        {
            // Only the active column gets an arrow; with SortColumn.None every header shows its
            // plain label.
            void Set(Button b, string text, SortColumn c)
                => b.Content = text + (sortColumn == c
                    ? (sortForwards ? "  ▲" : "  ▼") : "");
            Set(SortBank, "Bank", SortColumn.Bank);
            Set(SortPatch, "Patch", SortColumn.Patch);
            Set(SortName, "Name", SortColumn.Name);
            Set(SortCategory, "Category", SortColumn.Category);
            Set(SortNeeds, "Needs", SortColumn.Needs);
            Set(SortList, "List #", SortColumn.ListNo);
        }

        private void OnToneSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The rows' own IsSelected flags are updated before any early return, so they follow
            // the list even while sending is suppressed.
            foreach (var item in e.RemovedItems)
                if (item is ToneRow removed) removed.IsSelected = false;
            foreach (var item in e.AddedItems)
                if (item is ToneRow added) added.IsSelected = true;

            // Nothing is sent during programmatic selection, start-up, or when Send On Select is
            // off in the settings.
            if (suppressSend || initialising || !settings.SendOnSelect) return;
            if (ToneList.SelectedItem is not ToneRow row) return;

            // With the pointer down the row is only held in pendingSendRow, since the press may
            // turn into a drag; selections made another way send at once.
            if (pointerDownOnList)
                pendingSendRow = row;       // may be a click, may be the start of a drag
            else
                ChooseTone(row.Tone);       // keyboard - send now
        }

        private async void OnToneListDoubleTapped(object? sender, TappedEventArgs e)
        {
            // Marked handled so the double tap goes no further once it has toggled the preview.
            if (ToneList.SelectedItem is ToneRow row)
            {
                e.Handled = true;
                await TogglePreviewAsync(row.Tone);
            }
        }

        private async void OnToneListKeyDown(object? sender, KeyEventArgs e)
        {
            // Space or Enter toggles the preview without opening Preview Options; Escape or
            // Backspace clear the search and return to the tiles.
            if (e.Key is Key.Space or Key.Enter)
            {
                if (ToneList.SelectedItem is ToneRow row)
                {
                    e.Handled = true;
                    await TogglePreviewAsync(row.Tone, openOptions: false);
                }
            }
            else if (e.Key is Key.Escape or Key.Back)
            {
                // The search text is cleared before BackToTiles.
                SearchBox.Text = "";
                BackToTiles();
                e.Handled = true;
            }
        }

        private async void OnRowButtonClick(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            if (button.Tag is not ToneRow row) return;   // about, coffee, ...

            // Buttons are told apart by their Name; any other name is ignored.
            switch (button.Name)
            {
                case "PreviewButton":
                    await TogglePreviewAsync(row.Tone);
                    break;
                case "FavoriteButton":
                    settings.ToggleFavourite(row.Tone.Key);
                    // Refilters so the list shows the changed favourite state.
                    ApplyFilter();
                    break;
            }
        }

        private async void OnAbout(object? sender, RoutedEventArgs e)
        {
            // The dialog returns a string; "history" makes the version history open after the
            // About window has closed.
            var dialog = new AboutWindow(VersionLabel, soundList.Tones.Count,
                WorkbenchSettings.FilePath, OpenUrl);
            if (await dialog.ShowDialog<string>(this) == "history")
                await ShowVersionHistory();
        }

        private void OnCoffee(object? sender, RoutedEventArgs e)
            => OpenUrl(CoffeeUrl);

        private void OnWebsite(object? sender, RoutedEventArgs e)
            => OpenUrl(WebsiteUrl);

        private async void OnVersionHistory(object? sender, RoutedEventArgs e)
            => await ShowVersionHistory();

        // Everything in the list, each version with the notes that go with it.
        private async Task ShowVersionHistory()
        {
            // The window starts from the stored startup flag; settings are saved only when the
            // user changed it.
            var window = new VersionHistoryWindow(settings.ShowVersionHistoryOnStartup);
            await window.ShowDialog(this);

            bool show = window.ShowOnStartup;
            if (show != settings.ShowVersionHistoryOnStartup)
            {
                settings.ShowVersionHistoryOnStartup = show;
                SaveSettings();
            }
        }

        /// <summary>
        /// macOS gets the URL through the "open" command; other systems use shell execute so the
        /// system chooses the handler.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                    System.Diagnostics.Process.Start("open", url);
                else
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure only shows a passing status line; nothing is thrown to the event
                // handlers that call this.
                SetStatus("Could not open " + url + ": " + ex.Message, sticky: false);
            }
        }

        // ----- MIDI talking + parts + mixer -------------------------

        private void BuildPartControls()
        {
            // Changes made through the link ask for a parts read 200 ms later, so the panel
            // follows them.
            link = new Integra7Link(midi) { RefreshParts = () => ScheduleReadParts(200) };

            // The panel is handed a status callback, the macro editor and ResendCurrentTone; its
            // macros view is placed in a separate host from the knobs.
            partControls = new PartControlsPanel(midi, settings,
                text => SetStatus(text, sticky: false), () => OnEditMacros(), ResendCurrentTone);
            PartControlsHost.Children.Add(partControls);
            MacrosHost.Children.Add(partControls.MacrosView);
            partControls.ControlSent += OnPartControlSent;
            UpdatePartControlsTitle();
        }

        // The Part Controls' title: which part the knobs are for.
        private void UpdatePartControlsTitle()
        {
            // Returns early while the title block does not exist yet.
            if (PartControlsTitle == null) return;
            int channel = settings.PartChannel;

            var receiving = new List<int>();
            bool any = false;
            // Collects every read part whose receive switch is on and whose channel is the
            // selected one, and notes whether any part has been read at all.
            for (int i = 0; i < 16; i++)
            {
                any |= parts[i].Read;
                if (parts[i].Read && parts[i].ReceiveOn && parts[i].Channel == channel) receiving.Add(i);
            }

            string who;
            // For example, channel 3 with parts at indices 2 and 5 receiving gives "Studio Set
            // parts 3, 6 - <tone of part 3>  (channel 3)"; the tone named is always the first
            // receiving part's.
            if (receiving.Count > 0)
                who = "Studio Set " + (receiving.Count == 1 ? "part " + (receiving[0] + 1)
                    : "parts " + string.Join(", ", receiving.Select(p => (p + 1).ToString()))) + "  -  "
                    + parts[receiving[0]].ToneName + "  (channel " + channel + ")";
            else if (any)
                who = "Channel " + channel + "  -  no Studio Set part receives on it";
            else
            {
                // Before any read, the tone comes from currentToneByChannel looked up in the sound
                // list; otherwise no tone is named.
                string tone = currentToneByChannel.TryGetValue(channel, out var key)
                              && soundList.FindTone(key) is { } t ? "  -  " + t.Name : "";
                who = "Channel " + channel + tone + "  (parts not read yet)";
            }
            PartControlsTitle.Text = who;
        }

        /// <summary>
        /// Returns true only when a current tone exists for the part channel, its key parses, and
        /// SendBankAndProgram returns null, which the code treats as success.
        /// </summary>
        private bool ResendCurrentTone()
        {
            if (!currentToneByChannel.TryGetValue(settings.PartChannel, out var key)) return false;
            if (!Tone.TryParseKey(key, out int msb, out int lsb, out int patch)) return false;
            return midi.SendBankAndProgram(settings.PartChannel, msb, lsb, patch) == null;
        }

        private async void OnEditMacros()
        {
            // Each save inside the editor stores settings and relabels the macros; they are
            // relabelled once more after the dialog closes.
            var dlg = new MacroEditorWindow(settings, () =>
            {
                SaveSettings();
                partControls.RefreshMacroLabels();
            });
            await dlg.ShowDialog(this);
            partControls.RefreshMacroLabels();
        }

        /// <summary>
        /// Unread parts give an empty name, so the mixer, splits and dialogs show blanks rather
        /// than stale names.
        /// </summary>
        private string[] ToneNames()
            => parts.Select(p => p.Read ? p.ToneName : "").ToArray();

        /// <summary>
        /// Falls back to "Studio Set" while the title is empty.
        /// </summary>
        private string StudioSetTitleText
            => string.IsNullOrEmpty(StudioSetTitle.Text) ? "Studio Set" : StudioSetTitle.Text;

        // Called after the 17 replies have been gathered and shown.
        private void OnPartsShown()
        {
            // Order matters little here, but each consumer takes the freshly decoded parts[] and
            // lastPartsData.
            FeedMixer();
            splitsWindow?.ShowToneNames(ToneNames());
            UpdatePartControlsTitle();
        }

        private void FeedMixer()
        {
            // Hands the mixer the most recent read data; with no mixer open this does nothing.
            mixerWindow?.ShowParts(StudioSetTitleText, lastPartsData, ToneNames(),
                lastStudioSetCommon, lastSystemCommon);
            UpdateMixerHighlights();
        }

        // A move made in PartControlsPanel, so a live mixer knows about it
        // without waiting for anyone to press Read Parts.
        private void OnPartControlSent(int channel, int cc, int value)
        {
            if (mixerWindow == null) return;
            // Only CC 10 (pan), 91 (reverb send) and 93 (chorus send) are mirrored on the mixer.
            if (cc is not (10 or 91 or 93)) return;
            mixerWindow.ShowControllerValue(channel, cc, value);
            // A read 700 ms later confirms the value; further moves restart that wait, so a burst
            // of moves gives one read.
            ScheduleReadParts(700);
        }

        private void UpdateMixerHighlights()
            => mixerWindow?.SetHighlights(settings.PartChannel, playingChannel);

        // ----- The mixer and the parts' own dialogs ---------------------------

        private void OnMixer(object? sender, RoutedEventArgs e)
        {
            // Only one mixer exists at a time; a second request brings the open one forward, and
            // its Closed handler clears the field so the next request builds a new one.
            if (mixerWindow != null) { mixerWindow.Activate(); return; }

            mixerWindow = new MixerWindow(link, ReadPartsAsync, OpenPartEq,
                OpenPartSettings, OpenEffects, () => OnSplitsLayers(null, new RoutedEventArgs()));
            mixerWindow.Closed += (_, _) => mixerWindow = null;
            mixerWindow.Show(this);

            // Shows any parts already read straight away, then reads afresh soon if MIDI In is
            // open.
            FeedMixer();        // parts already read, if any
            if (midi.IsInputOpen) ScheduleReadParts(50);
            else SetStatus("The mixer needs the INTEGRA-7's MIDI In to read the parts (Sound Module panel).", sticky: true);
        }

        // A dialog of the parts' own belongs on top of the mixer, not behind it.
        private Window? DialogOwner => mixerWindow ?? (Window)this;

        private async void OpenPartEq(int part)
        {
            // part indexes ToneNames(), so it must be a part index from 0 to 15.
            var dlg = new PartEqWindow(link, part, ToneNames()[part]);
            await dlg.ShowDialog(DialogOwner);
        }

        private async void OpenPartSettings(int part)
        {
            // Parts that have not been read pass the fixed MSB 89 to the dialog instead of their
            // own.
            int msb = parts[part].Read ? parts[part].Msb : 89;
            var dlg = new PartSettingsWindow(link, part, ToneNames()[part], msb);
            await dlg.ShowDialog(DialogOwner);
            // Reads the parts again shortly after the dialog closes, so changes made in it reach
            // the panel and mixer.
            ScheduleReadParts(100);
        }

        private async void OpenEffects()
        {
            var dlg = new StudioSetEffectsWindow(link, StudioSetTitleText);
            await dlg.ShowDialog(DialogOwner);
        }

        private void OnSplitsLayers(object? sender, RoutedEventArgs e)
        {
            // Like the mixer, a single instance that the Closed handler releases.
            if (splitsWindow != null) { splitsWindow.Activate(); return; }
            splitsWindow = new SplitsLayersWindow(link, ToneNames());
            splitsWindow.Closed += (_, _) => splitsWindow = null;
            splitsWindow.Show(this);
        }

        // ----- The 16-part panel ---------------------------------------------

        private void BuildPartsPanel()
        {
            // Each half of the panel gets its own header row; the headers are kept so
            // RefreshPartRows can recolour them with the theme.
            foreach (var panel in new[] { PartsLeft, PartsRight })
            {
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions(PartColumns), Height = 22 };
                string[] titles = { "Part", "Rx Ch", "Tone", "Bank", "Patch", "", "" };
                for (int i = 0; i < titles.Length; i++)
                {
                    var text = new TextBlock
                    {
                        Text = titles[i], FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center, Margin = PartCellMargin
                    };
                    Grid.SetColumn(text, i);
                    header.Children.Add(text);
                }
                panel.Children.Add(header);
                partHeaders.Add(header);
            }

            for (int i = 0; i < 16; i++)
            {
                // A copy per pass, because the for loop's i is shared by every lambda and would
                // read 16 by the time a click arrives.
                int part = i;
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(PartColumns) };

                PartRow row = new PartRow { Grid = grid };

                // Adds a text cell to this row's grid in the given column and returns it for the
                // PartRow fields.
                TextBlock Cell(int column, HorizontalAlignment alignment)
                {
                    var text = new TextBlock
                    {
                        HorizontalAlignment = alignment,
                        VerticalAlignment = VerticalAlignment.Center, Margin = PartCellMargin
                    };
                    Grid.SetColumn(text, column);
                    row.Grid.Children.Add(text);
                    return text;
                }

                row.Part = Cell(0, HorizontalAlignment.Right);
                row.Part.Text = (i + 1).ToString();
                row.Channel = Cell(1, HorizontalAlignment.Left);
                row.Tone = Cell(2, HorizontalAlignment.Left);
                row.Bank = Cell(3, HorizontalAlignment.Left);
                row.Patch = Cell(4, HorizontalAlignment.Right);

                row.Play = new Button { Content = "▶", FontSize = 11, Classes = { "partcell" } };
                row.Play.Click += async (_, _) => await TogglePartPreviewAsync(part);
                Grid.SetColumn(row.Play, 5);
                grid.Children.Add(row.Play);

                row.Send = new Button { Classes = { "partcell" },
                    Content = new PathIcon { Width = 12, Height = 12, Data = Geometry.Parse(SendIconData) } };
                ToolTip.SetTip(row.Send, "Send part " + (i + 1) + "'s own tone again (bank select + program change on its channel).");
                row.Send.Click += (_, _) => SendPart(part);
                Grid.SetColumn(row.Send, 6);
                grid.Children.Add(row.Send);

                row.Root = new Border { Height = 24, Child = grid, BorderThickness = new Thickness(1),
                    Cursor = new Cursor(StandardCursorType.Hand) };
                // Pressing anywhere on a row makes that part the target.
                row.Root.PointerPressed += (_, _) => TargetPart(part);
                partRows[i] = row;
                (i < 8 ? PartsLeft : PartsRight).Children.Add(row.Root);
            }

            // Rows and headers are recoloured whenever the theme changes.
            ThemeManager.Changed += RefreshPartRows;
            // The timer is stopped before reading, so each scheduled read runs once.
            partsReadTimer.Tick += async (_, _) => { partsReadTimer.Stop(); await ReadPartsAsync(); };
            RefreshPartRows();
        }

        private void RefreshPartRows()
        {
            var palette = ThemeManager.Current;
            foreach (var header in partHeaders)
                header.Background = ThemeManager.Brush(palette.Header);
            RefreshPartPlayButtons();
            UpdateMixerHighlights();

            for (int i = 0; i < 16; i++)
            {
                var info = parts[i];
                var row = partRows[i];
                // A read part is active when it receives on the selected channel, so several rows
                // can be active at once; before a read, row i is active when i + 1 equals the
                // channel, e.g. channel 4 lights the fourth row.
                bool active = info.Read ? (info.ReceiveOn && info.Channel == settings.PartChannel) : (i + 1 == settings.PartChannel);
                // The drop target during a drag gets an accent border 2 wide; the others keep a
                // transparent border 1 wide.
                bool dropping = i == dropHighlight;

                row.Root.Background = ThemeManager.Brush(active ? palette.Selection
                    : (i % 2 == 0 ? palette.RowEven : palette.RowOdd));
                row.Root.BorderBrush = dropping ? ThemeManager.Brush(palette.Accent) : Brushes.Transparent;
                row.Root.BorderThickness = new Thickness(dropping ? 2 : 1);
                var textBrush = ThemeManager.Brush(active ? palette.SelectionText : palette.Text);
                foreach (var text in new[] { row.Part, row.Channel, row.Tone, row.Bank, row.Patch })
                {
                    text.Foreground = textBrush;
                    text.FontWeight = active ? FontWeight.Bold : FontWeight.Normal;
                }

                if (info.Read)
                {
                    // A part whose receive switch is off shows its channel with "(off)".
                    row.Channel.Text = info.ReceiveOn ? info.Channel.ToString() : info.Channel + " (off)";
                    row.Tone.Text = info.ToneName;
                    row.Bank.Text = info.Msb + ":" + info.Lsb;
                    row.Patch.Text = info.Patch.ToString();
                    ToolTip.SetTip(row.Root, "Part " + (i + 1) + ": " + info.ToneName + "\n" + info.SoundBank
                        + (info.ReceiveOn ? "\nReceives on channel " + info.Channel : "\nReceive switch is off - this part won't play")
                        + "\nClick to send tones to this part, or drag a tone from the list onto it.");
                }
                else
                {
                    // Unread rows are blanked, so earlier values do not stay on screen.
                    row.Channel.Text = row.Tone.Text = row.Bank.Text = row.Patch.Text = "";
                    ToolTip.SetTip(row.Root, "Part " + (i + 1) + " - press Read Parts (needs MIDI In). Click to send tones on channel " + (i + 1) + ".");
                }
            }
        }

        // Ask for the parts again in a moment, restarting the wait if asked
        // again meanwhile.
        private void ScheduleReadParts(int delayMs)
        {
            // No read is queued unless both MIDI out and in are open.
            if (!midi.IsOpen || !midi.IsInputOpen) return;
            partsReadTimer.Stop();
            // Delays below 10 ms are raised to 10 ms.
            partsReadTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(10, delayMs));
            partsReadTimer.Start();
        }

        private async void OnReadParts(object? sender, RoutedEventArgs e)
            => await ReadPartsAsync();

        // Ask the machine's temporary area how each part is set up, a few
        // rounds running, keeping for each part the reply that makes most
        // sense, then show them.
        private async Task ReadPartsAsync()
        {
            // Ask for every part a few times round, as not every request is
            // always answered the first time.
            const int rounds = 8;
            // With MIDI closed, ShowParts is called with nothing answered, which shows the "not
            // read" message and keeps the last data.
            if (!midi.IsOpen || !midi.IsInputOpen)
            {
                ShowParts("", 0, null, new byte[17][], new string[17], answered: 0);
                return;
            }

            // Slots 0 to 15 hold the part blocks and slot 16 stands for Studio Set Common, whose
            // reply goes to studioSetName, number and studioSetCommon.
            var data = new byte[17][];
            var userNames = new string[17];
            string studioSetName = ""; int number = 0;
            byte[] studioSetCommon = null, systemCommon = null;
            int answered = 0; int responseMs = 0;

            partsReadTimer.Stop();       // a manual read supersedes a queued one
            if (partsReading) { partsReadPending = true; return; }   // one read at a time; again after it
            partsReading = true;
            try
            {
                // Ask the system area too: the Studio Set Output pages need
                // System Common's Studio Set Control Channel, which the parts
                // replies don't carry.
                (responseMs, systemCommon) = await midi.ReadSystemCommonAsync();
                for (int r = 0; r < rounds; r++)
                {
                    for (int p = 0; p < 17; p++)
                    {
                        // Later rounds only re-ask the parts that have not
                        // answered yet; the ones that have answered keep theirs.
                        if (r > 0 && (p == 16 ? studioSetName != "" : data[p] != null)) continue;

                        // A null reply is skipped and asked for again in the next round.
                        var buf = p == 16 ? await midi.ReadStudioSetCommonAsync() : await midi.ReadPartAsync(p);
                        if (buf == null) continue;

                        if (p == 16)
                        {
                            studioSetName = PartBlock.StudioSetName(buf);
                            number = PartBlock.StudioSetNumber(buf);
                            studioSetCommon = buf;
                        }
                        else
                        {
                            // A part's block is replaced only by a reply that BetterPartBlock
                            // prefers.
                            if (BetterPartBlock(buf, data[p]))
                            {
                                data[p] = buf;
                                // A nonzero byte 12 makes the user tone name be taken from the
                                // block.
                                if (buf[12] != 0) userNames[p] = PartBlock.UserToneName(buf);
                            }
                            responseMs = midi.LastResponseMs;
                        }
                    }
                    // Recounted every round, up to 17: 16 parts plus the Studio Set Common reply.
                    answered = 0;
                    for (int i = 0; i < 16; i++) if (data[i] != null) answered++;
                    if (studioSetName != "") answered++;

                    // With 8 rounds the progress runs 12%, 25%, 37%, 50% and on to 100%; rounds
                    // keep running even after everything has answered, but then send no requests.
                    int share = (r + 1) * 100 / rounds;
                    SetProgress(true, "Reading the parts...", share);
                    StudioSetTitle.Text = "Studio Set " + (number > 0 ? number + " - " : "")
                        + (string.IsNullOrEmpty(studioSetName) ? "?" : studioSetName)
                        + "   -   reading... (try " + (r + 1) + ")";
                }
            }
            finally { SetProgress(false); partsReading = false; }

            lastSystemCommon = systemCommon;
            ShowParts(studioSetName, number, studioSetCommon, data, userNames, answered);
            // A read asked for while this one was running is done once, 100 ms after it ends.
            if (partsReadPending) { partsReadPending = false; ScheduleReadParts(100); }
        }

        // The reading's progress, under the parts.
        private void SetProgress(bool show, string text = "", int percent = 0)
            => PartsStatus.Text = show ? text + "  " + percent + "%" : "";

        // A whole part block with a channel and a receive switch that make
        // sense, and longer (with its user tone name) than the one kept.
        private static bool BetterPartBlock(byte[] candidate, byte[]? kept)
        {
            // A block is sane when it is at least a full part's size with a receive channel of 15
            // or less and a receive switch of 0 or 1; a sane candidate replaces nothing kept, an
            // insane kept block, or a shorter sane one, so between equal lengths the first sane
            // reply stays.
            static bool Sane(byte[] b) => b.Length >= Integra7Addresses.StudioSetPartSize && b[Integra7Addresses.PartReceiveChannel] <= 15 && b[Integra7Addresses.PartReceiveSwitch] <= 1;
            return Sane(candidate) && (kept == null || !Sane(kept) || candidate.Length > kept.Length);
        }

        private void ShowParts(string name, int number, byte[] common, byte[][] data, string[] userNames, int answered)
        {
            // With no replies the previous parts, data and marks are left unchanged.
            if (answered == 0)
            {
                StudioSetTitle.Text = "Studio Set: (not read)";
                PartsStatus.Text = "No reply from the Integra-7 - check the MIDI In port and the Device ID.";
                return;
            }

            lastStudioSetCommon = common;
            lastPartsData = data;

            for (int i = 0; i < 16; i++)
            {
                var block = data[i];
                var info = parts[i];
                if (block == null) { info.Read = false; continue; }

                info.Read = true;
                // The low four bits give channels 0 to 15, shown as 1 to 16; the patch byte is
                // likewise shown from 1.
                info.Channel = (block[Integra7Addresses.PartReceiveChannel] & 15) + 1;
                info.ReceiveOn = block[Integra7Addresses.PartReceiveSwitch] != 0;
                info.Msb = block[6];
                info.Lsb = block[7];
                info.Patch = block[8] + 1;

                // The name comes from the sound list first, then from the user name read from the
                // block, then a user-bank label, then "(not in sound list)".
                int toneIndex = soundList.FindTone(info.Msb, info.Lsb, info.Patch);
                if (toneIndex >= 0)
                    info.ToneName = soundList.Tones[toneIndex].Name;
                else if (!string.IsNullOrEmpty(userNames[i]))
                    info.ToneName = userNames[i] + "  (user)";
                else if (SoundList.IsUserToneBank(info.Msb, info.Lsb))
                    info.ToneName = "(user tone)";
                else
                    info.ToneName = "(not in sound list)";
                info.SoundBank = soundList.DescribeBank(info.Msb, info.Lsb);

                // Say when a part is set to an expansion tone whose expansion
                // isn't loaded.
                int expansion = SoundList.ExpansionForBank(info.Msb, info.Lsb);
                // An expansion bank whose expansion is not marked as loaded in the settings gets a
                // note on its bank text.
                if (expansion != 0 && !settings.IsExpansionLoaded(expansion))
                    info.SoundBank += "  [expansion not in a slot]";
            }

            // When the machine gave no number, find it from the name, but only
            // if just one Studio Set in the list has that name.
            if (number == 0 && !string.IsNullOrEmpty(name))
            {
                // For example, a name found only at index 4 gives number 5; if it also appears
                // later in the list, number stays 0.
                int knownNumber = Array.IndexOf(settings.StudioSetNames, name);
                if (knownNumber >= 0 && Array.IndexOf(settings.StudioSetNames, name, knownNumber + 1) < 0)
                    number = knownNumber + 1;
            }

            // Learn the name only for the number the user asked to learn it
            // for (the little + button or the field).
            bool canLearn = number > 0 && number == learnNameFor;
            // Cleared on every read, so a learn request applies to the next read only.
            learnNameFor = 0;

            // The name is stored and saved only when it differs from the one already known.
            if (canLearn && !string.IsNullOrEmpty(name) && settings.StudioSetNames[number - 1] != name)
            {
                settings.StudioSetNames[number - 1] = name;
                ApplyStudioSetNames();
                SaveSettings();
                if (openTile == TileStudioSets) ApplyFilter();   // redraw so the new name shows in the list
            }

            StudioSetTitle.Text = "Studio Set " + (number > 0 ? number + " - " : "")
                                  + (string.IsNullOrEmpty(name) ? "?" : name);
            SelectStudioSetInBox(number);
            // E.g. 15 answers out of 17 adds "(2 request(s) not answered)".
            PartsStatus.Text = "Read " + DateTime.Now.ToString("h:mm:ss tt")
                + (answered >= 17 ? "" : "  (" + (17 - answered) + " request(s) not answered)") + ".   "
                + "Click a part to send tones to it.  Drag a tone from the list onto a part to put it there.";

            // Rebuilt from scratch: only channels with a read part that receives keep a current
            // tone, and the first such part in order wins, so parts 1 and 4 on channel 1 give part
            // 1's tone.
            currentToneByChannel.Clear();
            foreach (var info in parts)
            {
                if (info.Read && info.ReceiveOn && !currentToneByChannel.ContainsKey(info.Channel))
                    currentToneByChannel[info.Channel] = Tone.MakeKey(info.Msb, info.Lsb, info.Patch);
            }
            RefreshCurrentMarks();
            RefreshPartRows();
            OnPartsShown();
        }

        private void TargetPart(int part)
        {
            var info = parts[part];
            // Uses the part's receive channel once read, otherwise the part number as the channel.
            int channel = info.Read ? info.Channel : part + 1;

            // The channel box is zero-based, so channel 5 selects index 4.
            PartBox.SelectedIndex = channel - 1;
            RefreshPartRows();

            if (!info.Read)
                SetStatus("Part " + (part + 1) + " selected (parts not read yet - using channel " + channel + ").", sticky: false);
            else if (!info.ReceiveOn)
                SetStatus("Part " + (part + 1) + " selected - its receive switch is off, so it won't play.", sticky: false);
            else
                SetStatus("Part " + (part + 1) + " selected: tones are sent on channel " + channel + ".", sticky: false);
        }

        private void RefreshPartPlayButtons()
        {
            for (int i = 0; i < 16; i++)
            {
                var row = partRows[i];
                // Rows may not exist yet, as RefreshPartRows can run before BuildPartsPanel has
                // filled partRows.
                if (row == null) continue;

                // A part's button shows stop only while a preview is running and playingKey is
                // that part's own key.
                bool playing = IsPreviewing && playingKey == PartPlayKey(i);
                row.Play.Content = playing ? "■" : "▶";
                // The "playing" class follows the same state so the style can mark the button.
                row.Play.Classes.Set("playing", playing);

                var info = parts[i];
                int channel = info.Read ? info.Channel : i + 1;
                ToolTip.SetTip(row.Play, playing ? "Stop the preview."
                    : "Play part " + (i + 1) + (info.Read && info.ToneName.Length > 0 ? " (" + info.ToneName + ")" : "")
                      + " on channel " + channel + ", as it is now, using Preview Options (opens Preview Options).\nOther parts on the same channel play too.");
            }
        }
    }
}
