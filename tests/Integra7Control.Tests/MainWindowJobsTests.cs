/*
 * Drives the main window on Avalonia's headless platform against Ui.Module, checking both the MIDI
 * it records and the settings that WorkbenchSettings.Load reads back. Each test starts a window
 * with Ui.StartAsync or Ui.StartWithAsync, acts through clicks, key presses and property changes,
 * and closes the window at its end. The count of Ui.Module.Received is taken before an action and
 * Ui.Since returns what came after it, so each check sees only that action's messages. RowButton
 * and ClickTile reach controls as a user would, which needs the list row to be realized and the
 * tile grid to be drawn before they can be found or hit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Integra7Control.App.Controls;
using Integra7Control.App.Theme;
using Integra7Control.App.Views;
using Integra7Control.Core.Settings;

namespace Integra7Control.Tests;

/// <summary>The main window's own jobs: ports, finding and sending tones, favourites, saved patches,
/// expansion slots, styles, panic, about and version history.</summary>
public class MainWindowJobsTests
{
    /// <summary>
    /// True when a recorded message equals the given bytes exactly; a longer message with the same
    /// start does not match.
    /// </summary>
    private static bool Has(List<byte[]> messages, params byte[] bytes) => messages.Any(m => m.SequenceEqual(bytes));

    /// <summary>
    /// The rows as the list now shows them, after any sorting and filtering.
    /// </summary>
    private static List<ToneRow> Rows(MainWindow w) => w.ToneList.ItemsSource!.Cast<ToneRow>().ToList();

    /// <summary>A row's star, play, send or save button, as the list shows it.</summary>
    private static Button RowButton(MainWindow w, int index, string kind)
    {
        // Pending UI jobs run first so the list reflects the latest search; scrolling and a layout
        // pass then make the list create the row's container, which ContainerFromIndex needs to
        // return it.
        Dispatcher.UIThread.RunJobs();
        w.ToneList.ScrollIntoView(index);
        w.UpdateLayout();
        var item = (Control)w.ToneList.ContainerFromIndex(index)!;
        // Row buttons are told apart by their style class.
        return item.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains(kind));
    }

    /// <summary>Clicks a category tile with the mouse, where the grid drew it.</summary>
    private static void ClickTile(MainWindow w, string name)
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();   // the pointer finds what was last drawn
        var grid = typeof(CategoryGrid);
        // The grid keeps its tiles and their drawn rectangles in two private lists of matching
        // order, read here by reflection; renaming either field breaks this helper at run time,
        // not at compile time.
        var tiles = (List<CategoryGrid.Tile>)grid.GetField("tiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w.TileGrid)!;
        var bounds = (List<Rect>)grid.GetField("tileBounds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w.TileGrid)!;
        // The click lands on the centre of the named tile's rectangle.
        Ui.ClickAt(w, w.TileGrid, bounds[tiles.FindIndex(t => t.Name == name)].Center);
    }

    [AvaloniaFact]
    public async Task Ports_connect_and_disconnect_and_a_wrong_device_id_gets_no_reply()
    {
        var w = await Ui.StartAsync();
        // Choosing (none) for MIDI Out disconnects, and the status text says why.
        w.OutBox.SelectedItem = "(none)";
        Assert.Equal("Not Connected (MIDI Out is none)", w.PortStatus.Text);
        w.OutBox.SelectedItem = "INTEGRA-7";
        Assert.Equal("Connected", w.PortStatus.Text);
        // Refresh lists the ports again and leaves the chosen port connected.
        Ui.Click(w, "Refresh");
        Assert.Equal("Connected", w.PortStatus.Text);

        // Index 4 is part channel 5 and index 2 is Studio Set channel 3, as the saved settings
        // below confirm.
        w.PartBox.SelectedIndex = 4;
        w.StudioSetChBox.SelectedIndex = 2;
        // Device ID 18 goes on the wire as byte 0x11, which the module does not answer, so Read
        // Parts ends in the no-reply message; the 60 000 ms wait leaves room for the request
        // timeouts.
        w.DeviceIdBox.Value = 18;
        var from = Ui.Module.Received.Count;
        Ui.Click(w, "Read Parts");
        await Ui.UntilAsync(() => w.PartsStatus.Text?.StartsWith("No reply from the Integra-7") == true, 60000);

        Assert.Contains(Ui.Since(from), m => m[0] == 0xF0 && m[1] == 0x41 && m[2] == 0x11);   // Device ID 18 on the wire
        // The window has saved its choices: Device ID, both channels and the out port.
        var s = WorkbenchSettings.Load(out _);
        Assert.Equal((18, 5, 3, "INTEGRA-7"), (s.DeviceId, s.PartChannel, s.StudioSetChannel, s.MidiOut));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Tiles_bank_category_search_sort_and_search_all_find_the_right_tones()
    {
        var w = await Ui.StartAsync();
        // The Pianos tile lists only tones of category Ac Piano, and the title shows their count.
        ClickTile(w, "Pianos");
        Assert.True(w.ListPanel.IsVisible);
        var pianos = Rows(w);
        Assert.NotEmpty(pianos);
        Assert.All(pianos, r => Assert.Equal("Ac Piano", r.Category));
        Assert.Equal("Pianos   (" + pianos.Count + ")", w.ListTitle.Text);

        // Each click moves the sort on: ascending by name ignoring case, then descending, then
        // back to the order the tile gave.
        Ui.Click(w.SortName);
        Assert.Equal(pianos.Select(r => r.Name).Order(StringComparer.OrdinalIgnoreCase), Rows(w).Select(r => r.Name));
        Ui.Click(w.SortName);
        Assert.Equal(pianos.Select(r => r.Name).OrderDescending(StringComparer.OrdinalIgnoreCase), Rows(w).Select(r => r.Name));
        Ui.Click(w.SortName);
        Assert.Equal(pianos.Select(r => r.Name), Rows(w).Select(r => r.Name));

        // A word not in the family: the empty-list message, and its button searches every tone.
        await Ui.SearchAsync(w, "violin");
        Assert.True(w.EmptyListPanel.IsVisible);
        Assert.Equal("No tones in Pianos match \"violin\".", w.EmptyListText.Text);
        // Search All drops the tile's family and searches every tone, here finding two rows named
        // Violin.
        Ui.Click(w.SearchAllButton);
        Assert.Equal(["Violin", "Violin"], Rows(w).Select(r => r.Name));
        Assert.StartsWith("Search results", w.ListTitle.Text);
        Assert.False(w.EmptyListPanel.IsVisible);

        // Escape goes back to the tiles; a bank narrows what a tile lists.
        w.SearchBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.True(w.TileGrid.IsVisible);
        Assert.False(w.ListTitle.IsVisible);
        // The bank is found by its display text; with it chosen, the same tile lists only bank
        // 93:1 and the title ends with the bank's name and the count.
        w.BankBox.SelectedIndex = w.BankBox.Items.Cast<object>().ToList().FindIndex(b => b.ToString()!.Contains("SRX-02"));
        ClickTile(w, "Pianos");
        Assert.All(Rows(w), r => Assert.Equal("93:1", r.Bank));
        Assert.EndsWith("SRX-02  Concert Piano   (" + Rows(w).Count + ")", w.ListTitle.Text);

        Ui.Click(w, "Back");
        // The bank box goes back to its first entry before the organ tile is opened, and the
        // category box then narrows that list to a single category.
        w.BankBox.SelectedIndex = 0;
        ClickTile(w, "Organs & Accordions");
        w.CategoryBox.SelectedItem = "Accordion/Harmonica";
        Assert.NotEmpty(Rows(w));
        Assert.All(Rows(w), r => Assert.Equal("Accordion/Harmonica", r.Category));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Selecting_sending_and_send_recent_go_out_on_the_part_channel_and_a_studio_set_on_its_own()
    {
        var w = await Ui.StartAsync();
        w.PartBox.SelectedIndex = 2;                       // Part channel 3
        await Ui.SearchAsync(w, "Full Grand");
        w.SearchBox.Focus();
        var from = Ui.Module.Received.Count;
        // With the focus in the search box, Down moves into the list; send on select puts out CC0
        // 89, CC32 64 and program 0 with status bytes 0xB2 and 0xC2, that is channel 3.
        w.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);   // from the search box into the list: Send on Select
        var sent = Ui.Since(from);
        Assert.True(Has(sent, 0xB2, 0, 89) && Has(sent, 0xB2, 32, 64) && Has(sent, 0xC2, 0), "Full Grand 1 on channel 3");
        w.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);   // and down the list
        Assert.True(Has(Ui.Since(from), 0xC2, 1), "Full Grand 2");

        // The row's send button puts that tone first in the recent list, so index 1 is then Full
        // Grand 2, which went out earlier by selection.
        Ui.Click(RowButton(w, 0, "send"));
        Assert.Contains("Full Grand 1", w.RecentBox.SelectedItem!.ToString());
        w.RecentBox.SelectedIndex = 1;
        from = Ui.Module.Received.Count;
        Ui.Click(w, "Send Recent");
        Assert.True(Has(Ui.Since(from), 0xC2, 1), "Send Recent sends Full Grand 2 again");

        // A Studio Set goes out on the Studio Set channel (16), and the parts are read again.
        Ui.Click(w, "Back");
        ClickTile(w, "Studio Sets");
        from = Ui.Module.Received.Count;
        Ui.Click(RowButton(w, Rows(w).FindIndex(r => r.Name == "Pop Band"), "send"));
        sent = Ui.Since(from);
        // Studio Sets use channel 16 (0xBF, 0xCF): bank 85, 0 and program 1 for the second set.
        Assert.True(Has(sent, 0xBF, 0, 85) && Has(sent, 0xBF, 32, 0) && Has(sent, 0xCF, 1), "Studio Set 2 on channel 16");
        // The module keeps the set's bank and program, readable at 01 00 00 04.
        Assert.Equal(new byte[] { 85, 0, 1 }, Ui.Module.Read([0x01, 0x00, 0x00, 0x04], 3));
        // Studio Set 2 is all new in the stand-in: read again, part 2 now shows channel 1.
        await Ui.UntilAsync(() => ((TextBlock)((Grid)((Border)w.PartsLeft.Children[1]).Child!).Children[1]).Text == "1");
        w.Close();
    }

    [AvaloniaFact]
    public async Task A_row_star_lists_the_tone_under_Favourites_and_keeps_it_in_the_settings()
    {
        var w = await Ui.StartAsync();
        await Ui.SearchAsync(w, "Violin");
        // The star marks the row and saves a key made of bank MSB, LSB and a third number joined
        // by colons.
        Ui.Click(RowButton(w, 0, "star"));
        Assert.Equal("★", Rows(w)[0].Star);
        Assert.Equal(["89:64:44"], WorkbenchSettings.Load(out _).Favourites);

        Ui.Click(w, "Back");
        // The Favourites tile then lists just that tone, and unstarring it there empties the saved
        // list.
        ClickTile(w, "Favourites");
        Assert.Equal("Favourites   (1)", w.ListTitle.Text);
        Ui.Click(RowButton(w, 0, "star"));
        Assert.Empty(WorkbenchSettings.Load(out _).Favourites);
        w.Close();
    }

    [AvaloniaFact]
    public async Task A_saved_patch_is_named_sent_from_both_places_and_deleted()
    {
        var w = await Ui.StartAsync();
        await Ui.SearchAsync(w, "Cello");
        Ui.Click(RowButton(w, 0, "save"));
        var prompt = await Ui.DialogAsync(w, "Name the Patch");
        // The name is trimmed before saving, so "  My Cello " is stored as "My Cello".
        Ui.All<TextBox>(prompt).Single().Text = "  My Cello ";
        Ui.Click(prompt, "OK");
        await Ui.UntilAsync(() => WorkbenchSettings.Load(out _).SavedPatches.Count == 1);
        var saved = WorkbenchSettings.Load(out _).SavedPatches[0];
        Assert.Equal((89, 64, 46, "My Cello"), (saved.Msb, saved.Lsb, saved.Patch, saved.Name));

        // The program byte sent is one less than the stored Patch number: 46 goes out as 45, on
        // channel 1 (0xC0).
        var from = Ui.Module.Received.Count;
        Ui.Click(w, "Send Saved");
        Assert.True(Has(Ui.Since(from), 0xC0, 45));
        Ui.Click(w, "Saved Patches...");
        var window = Assert.Single(Ui.Open<SavedPatchesWindow>(w));
        from = Ui.Module.Received.Count;
        // The Send button in the Saved Patches window sends the bank select as well as the
        // program.
        Ui.Click(window, "Send");
        Assert.True(Has(Ui.Since(from), 0xB0, 0, 89) && Has(Ui.Since(from), 0xC0, 45));

        // Delete Saved asks for confirmation; after Yes the settings hold no patch and the open
        // Saved Patches window shows its empty message.
        Ui.Click(w, "Delete Saved");
        await Ui.AnswerAsync(w, "Yes", "Confirm Delete");
        await Ui.UntilAsync(() => WorkbenchSettings.Load(out _).SavedPatches.Count == 0);
        Assert.Contains("No saved patches yet.", Ui.All<TextBlock>(window).Select(t => t.Text));
        w.Close();
    }

    [AvaloniaFact]
    public async Task An_empty_patch_name_saves_nothing_and_No_deletes_nothing()
    {
        var w = await Ui.StartAsync();
        await Ui.SearchAsync(w, "Cello");
        // A name of only spaces closes the prompt without saving, while Cello is saved; each time
        // the loop waits until the prompt has closed.
        foreach (var name in new[] { "   ", "Cello" })
        {
            Ui.Click(RowButton(w, 0, "save"));
            var prompt = await Ui.DialogAsync(w, "Name the Patch");
            Ui.All<TextBox>(prompt).Single().Text = name;
            Ui.Click(prompt, "OK");
            await Ui.UntilAsync(() => !Ui.Open<Window>(w).Contains(prompt));
        }
        Assert.Equal(["Cello"], WorkbenchSettings.Load(out _).SavedPatches.Select(p => p.Name));

        Ui.Click(w, "Saved Patches...");
        var window = Ui.Open<SavedPatchesWindow>(w).Single();
        Ui.Click(window, "Delete");
        // Answering No keeps the patch both in the settings and in the window's list.
        await Ui.AnswerAsync(window, "No", "Confirm Delete");
        Assert.Single(WorkbenchSettings.Load(out _).SavedPatches);
        Assert.Contains(Ui.All<TextBlock>(window), t => t.Text == "Cello");
        w.Close();
    }

    [AvaloniaFact]
    public async Task Saved_patches_stop_at_256()
    {
        // The settings start holding 256 saved patches, so saving shows Saved Patches Full instead
        // of the name prompt and adds nothing.
        var w = await Ui.StartWithAsync(s =>
            s.SavedPatches.AddRange(Enumerable.Range(0, 256).Select(i => new SavedPatch { Msb = 89, Lsb = 64, Patch = 1, Name = "P" + i })));
        await Ui.SearchAsync(w, "Cello");
        Ui.Click(RowButton(w, 0, "save"));
        await Ui.AnswerAsync(w, "OK", "Saved Patches Full");
        Assert.Empty(Ui.Open<Window>(w).Where(d => d.Title == "Name the Patch"));
        Assert.Equal(256, WorkbenchSettings.Load(out _).SavedPatches.Count);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Expansion_slots_are_loaded_and_kept_and_tones_of_unloaded_ones_refuse_to_send()
    {
        var w = await Ui.StartAsync();
        Ui.Click(w, "Expansion Slots...");
        var slots = await Ui.DialogAsync(w, "Expansion Slots");
        var boxes = Ui.All<ComboBox>(slots);
        boxes[0].SelectedIndex = 2;                        // SRX-02
        var from = Ui.Module.Received.Count;
        // Load sends a DT1 to 0F 00 30 00 with the four slot values 2, 0, 0, 0; its checksum is
        // 128 - (0x0F + 0x30 + 2) = 128 - 65 = 63 = 0x3F.
        Ui.Click(slots, "Load into Integra-7");
        Assert.Equal(new byte[] { 2, 0, 0, 0 }, Ui.Module.ExpansionSlots);
        Assert.True(Has(Ui.Since(from), 0xF0, 0x41, 0x10, 0, 0, 0x64, 0x11, 0x0F, 0, 0x30, 0, 2, 0, 0, 0, 0x3F, 0xF7));
        // The slots are also saved and the main window's slot A line shows the loaded entry.
        await Ui.UntilAsync(() => WorkbenchSettings.Load(out _).Slots[0] == 2);
        Assert.StartsWith("Slot A:  SRX-02", w.SlotA.Text);

        Ui.Click(w, "Expansion Slots...");
        slots = await Ui.DialogAsync(w, "Expansion Slots");
        Ui.All<ComboBox>(slots)[1].SelectedIndex = 19;     // ExPCM, recorded only
        from = Ui.Module.Received.Count;
        // OK only records the choice: the settings hold 2, 19, 0, 0, but no SysEx with address
        // byte 0x0F goes out.
        Ui.Click(slots, "OK");
        await Ui.UntilAsync(() => WorkbenchSettings.Load(out _).Slots.SequenceEqual([2, 19, 0, 0]));
        Assert.DoesNotContain(Ui.Since(from), m => m[0] == 0xF0 && m[7] == 0x0F);

        await Ui.SearchAsync(w, "Santoor");                      // ExSN1 is in no slot: dimmed, not sent
        var santoor = Assert.Single(Rows(w));
        Assert.False(santoor.IsPlayable);
        from = Ui.Module.Received.Count;
        // A tone whose expansion is in no slot puts out no channel messages (SysEx is left out of
        // the check), and the status names what it needs.
        Ui.Click(RowButton(w, 0, "send"));
        Assert.DoesNotContain(Ui.Since(from), m => m[0] != 0xF0);
        Assert.StartsWith("Santoor needs ExSN1", w.StatusText.Text);
        await Ui.SearchAsync(w, "Concert Piano");
        // A tone in bank 93:1, from the slot loaded above, goes out as CC0 93 and CC32 1.
        Ui.Click(RowButton(w, 0, "send"));
        Assert.True(Has(Ui.Since(from), 0xB0, 0, 93) && Has(Ui.Since(from), 0xB0, 32, 1));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Without_MIDI_Out_tones_are_not_sent_and_expansions_cannot_be_loaded()
    {
        var w = await Ui.StartAsync();
        w.OutBox.SelectedItem = "(none)";
        await Ui.SearchAsync(w, "Cello");
        var from = Ui.Module.Received.Count;
        // Without MIDI Out, sending puts out no channel messages and the status says no out port
        // is open.
        Ui.Click(RowButton(w, 0, "send"));
        Assert.DoesNotContain(Ui.Since(from), m => m[0] != 0xF0);
        Assert.StartsWith("No MIDI Out is open", w.StatusText.Text);

        Ui.Click(w, "Expansion Slots...");
        var slots = await Ui.DialogAsync(w, "Expansion Slots");
        // The slot dialog's load button is disabled while no out port is open.
        Assert.False(Ui.Button(slots, "Load into Integra-7").IsEnabled);
        Ui.Click(slots, "Cancel");
        w.Close();
    }

    [AvaloniaFact]
    public async Task The_four_styles_recolour_the_window_and_are_remembered()
    {
        var w = await Ui.StartAsync();
        // Each of the four styles in Palette.DisplayOrder sets the I7Window brush to its window
        // colour and is saved at once.
        for (var i = 0; i < 4; i++)
        {
            w.StyleBox.SelectedIndex = i;
            var style = Palette.DisplayOrder[i];
            Assert.Equal(Palette.Get(style).Window, ((ISolidColorBrush)Application.Current!.Resources["I7Window"]!).Color.ToUInt32());
            Assert.Equal(style, WorkbenchSettings.Load(out _).Style);
        }
        // The window ends on the first style, which is saved like the others.
        w.StyleBox.SelectedIndex = 0;
        w.Close();
    }

    [AvaloniaFact]
    public async Task Panic_sends_sustain_off_all_notes_off_and_all_sounds_off_on_16_channels()
    {
        var w = await Ui.StartAsync();
        var from = Ui.Module.Received.Count;
        Ui.Click(w, "Panic");
        // 48 messages are 16 channels times three controllers: 64 (sustain), 123 (all notes off)
        // and 120 (all sounds off), each with value 0.
        await Ui.UntilAsync(() => Ui.Since(from).Count >= 48);
        var sent = Ui.Since(from);
        for (byte c = 0; c < 16; c++)
            Assert.True(Has(sent, (byte)(0xB0 | c), 64, 0) && Has(sent, (byte)(0xB0 | c), 123, 0) && Has(sent, (byte)(0xB0 | c), 120, 0));
        w.Close();
    }

    [AvaloniaFact]
    public async Task About_and_Version_History_show_their_text_and_links_go_to_the_system_opener()
    {
        // A stand-in xdg-open that writes down what it was asked to open.
        var bin = Directory.CreateTempSubdirectory("opener").FullName;
        var log = Path.Combine(bin, "opened.txt");
        // The script appends its first argument to the log as one line.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + log + "\n");
        // 0b111_101_101 is mode 755: the owner may read, write and run the file, everyone else
        // read and run it.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the directory first on PATH lets this script answer the link clicks; the finally
        // block restores PATH even when an assert fails.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var w = await Ui.StartAsync();
            Ui.Click(w, "About");
            var about = Assert.Single(Ui.Open<AboutWindow>(w));
            Assert.Contains(Ui.All<TextBlock>(about), t => t.Text?.Contains("Version 2.0.0") == true);
            Ui.Click(about, "www.harborsound.example");
            await Ui.UntilAsync(() => File.Exists(log) && File.ReadAllLines(log).Length == 1); // each link is its own opener process: wait so the order is fixed
            Ui.Click(w, "Website");
            await Ui.UntilAsync(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
            Assert.Equal(["https://www.harborsound.example", "https://syvevo.com"], File.ReadAllLines(log));

            // Opening Version History from the About window closes the About window.
            Ui.Click(about, "Version History");
            var history = await Ui.DialogAsync(w, "Roland Integra-7 Workbench - Version History");
            Assert.Empty(Ui.Open<AboutWindow>(w));
            Assert.Contains("Version 2.0.0 - November 1, 2026", Ui.All<TextBox>(history).Single().Text);
            Ui.Click(history, "Close");
            // The main window's own Version History button opens the same kind of window.
            Ui.Click(w, "Version History");
            Assert.Single(Ui.Open<VersionHistoryWindow>(w));
            w.Close();
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
