using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Integra7Control.App.Controls;
using static Integra7Control.App.Controls.CategoryGrid;
using Integra7Control.App.Theme;
using Integra7Control.Core;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;

namespace Integra7Control.App.Views;

public partial class MainWindow : Window, IStudioSetHost
{
    // ---- MIDI ports -----------------------------------------------------------

    void RefreshPortLists(bool selectSaved)
    {
        // The flag is saved and restored rather than cleared, so a caller that had already set it
        // keeps it set. While it is set, change handlers that check it ignore the selection
        // changes made here.
        bool wasInit = initialising;
        initialising = true;

        // NoPort is always entry 0. PickPort treats index 0 as "none", and its INTEGRA search
        // starts at 1.
        var outs = new List<string> { NoPort };
        outs.AddRange(Integra7Midi.GetOutputNames());
        var ins = new List<string> { NoPort };
        ins.AddRange(Integra7Midi.GetInputNames());

        // A plain refresh keeps whatever the box shows now. The saved port is used only when
        // nothing is selected.
        string wantedOut = selectSaved
            ? settings.MidiOut
            : OutBox.SelectedItem as string ?? settings.MidiOut;
        string wantedIn = selectSaved
            ? settings.MidiIn
            : InBox.SelectedItem as string ?? settings.MidiIn;

        OutBox.ItemsSource = outs;
        InBox.ItemsSource = ins;

        int oIndex = PickPort(outs, wantedOut);
        OutBox.SelectedIndex = oIndex;
        // With an INTEGRA-7 on MIDI Out and the wanted MIDI In gone, pick the INTEGRA-7's MIDI In.
        bool outIsIntegra = oIndex > 0 && IsIntegra(outs[oIndex]);
        // Passing "" skips the saved name, so PickPort returns the first INTEGRA input, or 0.
        InBox.SelectedIndex = outIsIntegra && !ins.Contains(wantedIn)
            ? Math.Max(0, PickPort(ins, ""))
            : PickPort(ins, wantedIn);

        initialising = wasInit;
    }

    static bool IsIntegra(string name) =>
        name.Contains("INTEGRA", StringComparison.OrdinalIgnoreCase);

    /// <summary>The saved port when it's there; otherwise the first INTEGRA-7 (MIDI Through ports
    /// surface on Linux/macOS but aren't what we want); otherwise (none).</summary>
    static int PickPort(List<string> names, string wanted)
    {
        // A wanted value of NoPort counts as nothing saved, so it falls through to the INTEGRA
        // search.
        if (!string.IsNullOrEmpty(wanted) && wanted != NoPort)
        {
            // IndexOf needs an exact, case-sensitive match with the saved name.
            int i = names.IndexOf(wanted);
            if (i >= 0) return i;
        }
        for (int i = 1; i < names.Count; i++)
            if (IsIntegra(names[i])) return i;
        return 0;
    }

    /// <summary>Open the ports the status box points at: MIDI Out is required, MIDI In optional.</summary>
    void OpenPorts()
    {
        string outName = OutBox.SelectedItem as string ?? NoPort;
        string inName = InBox.SelectedItem as string ?? NoPort;

        if (outName == NoPort)
        {
            // Nothing to connect to: close whatever is open.
            midi.Close();
            SetPortStatus(userChoseNone ? "Not Connected (MIDI Out is none)" : "Not Connected, waiting", true);
            ToolTip.SetTip(PortStatus, userChoseNone
                ? "Choose the INTEGRA-7 for MIDI Out to connect."
                : "Waiting for the INTEGRA-7 - turn it on, or choose a MIDI Out port. It connects by itself when it appears.");
            PartsStatus.Text = "Not connected.";
            UpdateMidiLight(false);
            return;
        }

        // A non-null error can come back even when MIDI Out opened. IsOpen is checked first, so a
        // later non-null error means only MIDI In failed.
        string error = midi.Open(outName, inName);
        if (!midi.IsOpen)
        {
            SetPortStatus("Not Connected, waiting", true);
            ToolTip.SetTip(PortStatus, "The MIDI Out port could not be opened - trying again every 2 seconds.");
            string message = (error ?? "Could not open MIDI Out.")
                           + "  Is another program (such as REAPER or Workbench V1.5) using it?";
            // The message is shown only when it changes, so repeated failed attempts don't post
            // the same status each time.
            if (message != lastOpenError) SetStatus(message, true);
            lastOpenError = message;
            return;
        }

        lastOpenError = null;
        // Settings are saved only after MIDI Out opens. A MIDI In of (none) leaves the saved MIDI
        // In as it was.
        settings.MidiOut = outName;
        if (inName != NoPort) settings.MidiIn = inName;
        SaveSettings();

        if (error != null)
        {
            // MIDI Out opened, MIDI In didn't.
            SetPortStatus("Connected (no MIDI In)", true);
            ToolTip.SetTip(PortStatus,
                "MIDI Out is open, but MIDI In isn't - the Studio Set panel and the Mixer need MIDI In.");
            SetStatus(error, true);
        }
        else
        {
            // With no error and no input open, MIDI In was set to (none).
            SetPortStatus(midi.IsInputOpen ? "Connected" : "Connected (MIDI Out only)", !midi.IsInputOpen);
            ToolTip.SetTip(PortStatus,
                "MIDI Out: " + outName + (midi.IsInputOpen ? "\nMIDI In: " + inName : "\nMIDI In: none"));
            SetStatus("Connected to " + outName + ".", false);
        }
        UpdateMidiLight(false);

        if (midi.IsInputOpen)
        {
            // Parts are read only when MIDI In is open.
            ScheduleReadParts(400);
        }
        else
        {
            PartsStatus.Text = "Choose the INTEGRA-7 for MIDI In to read the Studio Set and its parts.";
        }
    }

    /// <summary>One place for the status-box text AND its colour.</summary>
    void SetPortStatus(string text, bool problem)
    {
        PortStatus.Text = text;
        portStatusProblem = problem;
        ColourPortStatus();
    }

    /// <summary>Colour the port status from the *current* theme and the current problem state.</summary>
    void ColourPortStatus()
    {
        var p = ThemeManager.Current;
        // These are ARGB values, with lighter shades used on dark themes.
        uint problem = p.IsDark ? 0xFFFF6B6B : 0xFFC62828;
        uint ok = p.IsDark ? 0xFF6FD08C : 0xFF2E7D32;
        PortStatus.Foreground = ThemeManager.Brush(portStatusProblem ? problem : ok);
    }

    /// <summary>
    /// Both opt-outs are cleared so the port timer goes back to reconnecting by itself.
    /// </summary>
    void OnRefreshPorts(object sender, RoutedEventArgs e)
    {
        userChoseNone = userChoseNoIn = false;   // the user is handing it back to us
        midi.Close();
        RefreshPortLists(false);
        OpenPorts();
    }

    void OnPortTimer()
    {
        // RefreshPortLists replaces the boxes' ItemsSource and selection, so the timer stays away
        // while the user has a list dropped down.
        if (OutBox.IsDropDownOpen || InBox.IsDropDownOpen) return;
        var outputs = Integra7Midi.GetOutputNames();

        // Not connected: keep an eye out for the port a list refresh would pick - and reconnect
        // the moment it shows up (switch the INTEGRA-7 on and it just works).
        if (!midi.IsOpen)
        {
            if (userChoseNone) return;
            // The lists are rebuilt only when the saved MIDI Out or some INTEGRA port is present.
            // Otherwise each tick while disconnected would rebuild them for nothing.
            if (!outputs.Contains(settings.MidiOut) && !outputs.Any(IsIntegra)) return;
            RefreshPortLists(true);
            // The refresh may still settle on (none), so OpenPorts is called only when a real port
            // was picked.
            if (OutBox.SelectedItem is string s && s != NoPort) OpenPorts();
            return;
        }

        // Connected. Did the port go away (turned off, unplugged)?
        if (!outputs.Contains(midi.OutputName))
        {
            // The name is read before Close so it can go into the message.
            string name = midi.OutputName;
            midi.Close();
            RefreshPortLists(true);
            OpenPorts();   // now "Not Connected, waiting"
            // This is set last, so it stays the status shown after OpenPorts has run.
            SetStatus(name + " has gone (turned off or unplugged?) - it will reconnect when it comes back.", true);
            return;
        }

        // Open with MIDI In missing but the INTEGRA-7 has now appeared with one: reconnect fully.
        if (!midi.IsInputOpen && !userChoseNoIn && IsIntegra(midi.OutputName)
            && Integra7Midi.GetInputNames().Any(IsIntegra))
        {
            RefreshPortLists(true);
            if (InBox.SelectedItem is string s && s != NoPort) OpenPorts();
        }
    }

    // ---- tone sending ----------------------------------------------------------

    /// <summary>True when the tone's expansion is loaded in one of the slots.</summary>
    bool IsPlayable(Tone t) => settings.IsExpansionLoaded(t.Expansion);

    /// <summary>Send a tone and remember it. False (with a message) when it can't be sent.</summary>
    bool SendTone(Tone t)
    {
        // The expansion check comes before the port check, so the missing-expansion message shows
        // even while disconnected.
        if (!IsPlayable(t))
        {
            var exp = SoundList.FindExpansion(t.Expansion);
            SetStatus(t.Name + " needs " + (exp?.DisplayName ?? "an expansion")
                              + ", which isn't in one of the 4 slots (Expansion Slots).", false);
            return false;
        }
        if (!midi.IsOpen)
        {
            SetStatus("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.", true);
            return false;
        }
        // Studio Sets go on the Studio Set channel and tones on the part channel.
        int channel = t.IsStudioSet ? settings.StudioSetChannel : settings.PartChannel;
        string msg = midi.SendBankAndProgram(channel, t.Msb, t.Lsb, t.Patch);
        if (msg != null) { SetStatus(msg, true); return false; }

        // A Studio Set is not added to Recent or to the per-channel current tone. It gets a longer
        // wait before reading parts than a single tone's 700.
        if (t.IsStudioSet)
        {
            // Loading a Studio Set changes all 16 parts at once.
            learnNameFor = t.Patch;
            SetStatus("Selected Studio Set " + t.Patch + " (" + t.Name
                      + ") on channel " + channel + " - all 16 parts change.", false);
            ScheduleReadParts(1200);
            return true;
        }

        // The current tone is recorded before RefreshCurrentMarks, so the new row is the one
        // marked.
        currentToneByChannel[channel] = t.Key;
        AddToRecent(t.Key);
        RefreshCurrentMarks();
        ScheduleReadParts(700);

        SetStatus("Sent " + t.Name + "  (bank " + t.BankText + ", patch " + t.Patch
                  + ") on channel " + channel + ".", false);
        return true;
    }

    /// <summary>Send a patch that isn't necessarily in the list.</summary>
    void SendPatch(int msb, int lsb, int patch, string name)
    {
        int i = soundList.FindTone(msb, lsb, patch);
        // Patches found in the list go through SendTone, which adds the expansion check, Recent
        // and the current marks. Other patches are sent as they are on the part channel and not
        // recorded.
        if (i >= 0) { SendTone(soundList.Tones[i]); return; }
        if (!midi.IsOpen)
        {
            SetStatus("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.", true);
            return;
        }
        string msg = midi.SendBankAndProgram(settings.PartChannel, msb, lsb, patch);
        SetStatus(msg ?? ($"Sent {name}  (bank {msb}:{lsb}, patch {patch}) on channel {settings.PartChannel}."),
                  false);
    }

    async void OnPanic(object sender, RoutedEventArgs e)
    {
        // The list is stopped before the panic is sent.
        await StopListAsync();
        string msg = midi.SendPanic();
        SetStatus(msg ?? "All notes off sent on all 16 channels.", false);
    }

    // ---- recent ---------------------------------------------------------------

    /// <summary>Move/insert a tone key at the front of the recent list and refresh the
    /// sidebar plus (when the tiles are showing) the tile counts.</summary>
    void AddToRecent(string key)
    {
        // Removing before inserting keeps each key in Recent only once. The oldest entries past
        // MaxRecent drop off the end.
        recent.Remove(key);
        recent.Insert(0, key);
        while (recent.Count > MaxRecent) recent.RemoveAt(recent.Count - 1);

        var items = new List<RecentItem>();
        foreach (var k in recent)
        {
            var t = soundList.FindTone(k);
            // Keys with no matching tone stay in Recent but are not shown.
            if (t != null) items.Add(new RecentItem(k, t.BankText + "   " + t.Patch + "   " + t.Name));
        }
        RecentBox.ItemsSource = items;
        RecentBox.SelectedIndex = items.Count > 0 ? 0 : -1;

        // Tile counts are recomputed only while the tile page is showing, meaning no tile is open
        // and no search is typed.
        if (openTile < 0 && lastSearch.Length == 0) UpdateTiles();   // keep the Recent tile's count fresh
    }

    void OnSendRecent(object sender, RoutedEventArgs e)
    {
        if (RecentBox.SelectedItem is RecentItem sel && soundList.FindTone(sel.Key) is { } t)
            SendTone(t);
        else
            SetStatus("Nothing in Recent yet - send a tone first.", false);
    }

    // ---- saved patches (just bookmarks - no voice data) -------------------------

    void RefreshSavedBox()
    {
        // The old index is clamped to the new count. For example, deleting the last of 5 patches
        // with index 4 selected leaves index 3 selected.
        int keep = SavedBox.SelectedIndex;
        SavedBox.ItemsSource = settings.SavedPatches.ToList();
        SavedBox.SelectedIndex = settings.SavedPatches.Count == 0
            ? -1
            : Math.Clamp(keep, 0, settings.SavedPatches.Count - 1);
    }

    async Task SavePatch(Tone t)
    {
        // The limit is checked before asking for a name, so the user never types a name that can't
        // be saved.
        if (settings.SavedPatches.Count >= WorkbenchSettings.SavedPatchesMax)
        {
            await Dialogs.ShowMessage(this, "Saved Patches Full",
                "You've reached the " + WorkbenchSettings.SavedPatchesMax + "-patch limit for Saved Patches.\n\n"
                + "Delete one or more in the Saved Patches window before saving another.");
            return;
        }
        string name = await Dialogs.PromptText(this, "Name the Patch",
            "Name for " + t.BankText + "  patch " + t.Patch + ":", t.Name);
        // A cancelled prompt or an empty name saves nothing.
        if (string.IsNullOrEmpty(name)) return;
        settings.SavedPatches.Add(new SavedPatch { Msb = t.Msb, Lsb = t.Lsb, Patch = t.Patch, Name = name });
        SaveSettings();
        RefreshSavedBox();
        // This selects the patch just added, which is always last.
        SavedBox.SelectedIndex = settings.SavedPatches.Count - 1;
        savedPatchesWindow?.Refresh();
        SetStatus(name + " added to Saved Patches (" + settings.SavedPatches.Count + "/"
                  + WorkbenchSettings.SavedPatchesMax + ").", false);
    }

    void OnSendSaved(object sender, RoutedEventArgs e)
    {
        if (SavedBox.SelectedItem is SavedPatch sp)
            SendPatch(sp.Msb, sp.Lsb, sp.Patch, sp.Name);
        else
            SetStatus("No saved patch selected. Save one with a row's Save button.", false);
    }

    async void OnDeleteSaved(object sender, RoutedEventArgs e)
    {
        if (SavedBox.SelectedItem is not SavedPatch sp) return;
        if (!await Dialogs.Confirm(this, "Confirm Delete",
                "Delete \"" + sp.Name + "\" from Saved Patches?", "Yes", "No")) return;
        settings.SavedPatches.Remove(sp);
        SaveSettings();
        RefreshSavedBox();
        savedPatchesWindow?.Refresh();
    }

    void OnSavedPatches(object sender, RoutedEventArgs e)
    {
        // Only one Saved Patches window is ever open. Its Closed handler clears the field so the
        // next click makes a new one.
        if (savedPatchesWindow != null) { savedPatchesWindow.Activate(); return; }
        savedPatchesWindow = new SavedPatchesWindow(settings.SavedPatches,
            sp => SendPatch(sp.Msb, sp.Lsb, sp.Patch, sp.Name),
            () => { SaveSettings(); RefreshSavedBox(); });
        savedPatchesWindow.Closed += (_, _) => savedPatchesWindow = null;
        savedPatchesWindow.Show(this);
    }

    // ---- expansion slots ------------------------------------------------------
    void UpdateSlotLabels()
    {
        // Both arrays hold four entries, so NumSlots must not be more than 4.
        var labels = new[] { SlotA, SlotB, SlotC, SlotD };
        var letters = new[] { "A", "B", "C", "D" };
        for (int i = 0; i < WorkbenchSettings.NumSlots; i++)
        {
            var e = SoundList.FindExpansion(settings.Slots[i]);
            labels[i].Text = "Slot " + letters[i] + ":  " + (e?.DisplayName ?? "(empty / not identified)");
        }
    }

    async void OnExpansionSlots(object sender, RoutedEventArgs e)
    {
        var result = await new ExpansionSlotsWindow(settings.Slots,
            codes => {
                string err = midi.LoadExpansions(codes[0], codes[1], codes[2], codes[3]);
                if (err == null) SetStatus("Loading the expansions into the Integra-7 (it takes a few seconds)...", false);
                return err;
            },
            midi.IsOpen
        ).ShowDialog<int[]>(this);

        // Null means the dialog was cancelled, and the slots stay as they were.
        if (result == null) return;
        settings.Slots = result;
        SaveSettings();
        UpdateSlotLabels();
        RebuildBankBox();                       // Studio Sets can come and go with the slots
        foreach (var row in rows) row.IsPlayable = IsPlayable(row.Tone);
        if (openTile < 0 && lastSearch.Length == 0) UpdateTiles();   // the Studio Sets count depends on the slots
    }

    // ---- filtering -------------------------------------------------------------
    /// <summary>Group of the bank the combo box is on, or -1 for "All banks".</summary>
    int SelectedBankGroup => BankBox.SelectedItem is BankItem b ? b.Group : -1;

    /// <summary>(Re)build the bank list: "All" plus every bank that has tones. A * marks a
    /// bank whose expansion is in one of the slots; the bank stays selected where possible.</summary>
    void RebuildBankBox()
    {
        bool wasInit = initialising;
        initialising = true;
        int previous = SelectedBankGroup;

        // Both arrays are indexed by group. Tones whose group is out of range are left out of the
        // counts.
        var counts = new int[soundList.GroupNames.Count];
        var exps = new int[counts.Length];
        foreach (var t in soundList.Tones)
            if (t.Group >= 0 && t.Group < counts.Length)
            {
                counts[t.Group]++;
                // Each group keeps the last non-zero expansion code seen. The bank gets a * when
                // that code is in Slots.
                if (t.Expansion != 0) exps[t.Group] = t.Expansion;
            }

        var items = new List<BankItem> { new BankItem("", "All sound banks", -1) };
        for (int g = 0; g < counts.Length; g++)
        {
            // Group 0 and empty groups never get their own entry. Group 0's tones are reachable
            // only through "All sound banks".
            if (counts[g] == 0 || g == 0) continue;
            string line = soundList.GroupNames[g] + "  (" + counts[g] + ")";
            int e = exps[g];
            bool playable = e != 0 && Array.IndexOf(settings.Slots, e) >= 0;
            items.Add(new BankItem(playable ? "*" : "", line, g));
        }

        BankBox.ItemTemplate = BankItemTemplate;
        BankBox.ItemsSource = items;
        int keep = items.FindIndex(b => b.Group == previous);
        // If the previous bank has gone, the box falls back to "All".
        BankBox.SelectedIndex = keep < 0 ? 0 : keep;
        initialising = wasInit;
    }

    void OnBankChanged()
    {
        if (initialising) return;
        // Choosing a bank while a category tile is open (and nothing is typed) switches to
        // that bank's list.
        if (openTile >= 0 && openTile < SoundList.Families.Count && (SearchBox.Text ?? "") == ""
            && SelectedBankGroup >= 0)
        {
            openTile = TileSoundBank;
            RebuildCategoryBox();
        }
        ApplyFilter();
    }

    void OnSearchChanged()
    {
        if (initialising) return;
        string text = SearchBox.Text ?? "";
        // Erasing the whole word(s) goes back to where we came from.
        bool wasSearching = lastSearch.Length > 0;
        lastSearch = text.Trim();
        if (wasSearching && lastSearch.Length == 0 && ListPanel.IsVisible)
        {
            if (SelectedBankGroup >= 0)
            {
                // With a bank chosen, go back to that bank's list.
                openTile = TileSoundBank;
                RebuildCategoryBox();
                ApplyFilter();
            }
            else BackToTiles();
            return;
        }
        ApplyFilter();
    }

    /// <summary>Escape: clear the search back to the tiles. Down: hop from the search box to the
    /// top of the list.</summary>
    void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            SearchBox.Text = "";
            BackToTiles();
            e.Handled = true;
        }
        else if (e.Key == Key.Down && ListPanel.IsVisible && rows.Count > 0)
        {
            ToneList.Focus();
            if (ToneList.SelectedIndex < 0) ToneList.SelectedIndex = 0;
            e.Handled = true;
        }
    }

    /// <summary>Click a tile: open that list.</summary>
    void OpenTile(int tileId)
    {
        openTile = tileId;
        RebuildCategoryBox();
        ApplyFilter();
        ToneList.Focus();
    }

    void OnBack(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        BackToTiles();
    }

    void BackToTiles()
    {
        openTile = -1;
        lastSearch = "";
        RebuildCategoryBox();
        ApplyFilter();
    }

    /// <summary>Rebuild the category drop-down for the open tile (hidden on the Favourites/
    /// Recent/Studio Sets/bank lists - there's no single family behind them).</summary>
    void RebuildCategoryBox()
    {
        bool wasInit = initialising;
        initialising = true;
        if (openTile >= 0 && openTile < SoundList.Families.Count)
        {
            var fam = SoundList.Families[openTile];
            var cats = new List<string> { "All " + fam.Name };
            cats.AddRange(fam.Categories);
            CategoryBox.ItemsSource = cats;
            CategoryBox.SelectedIndex = 0;
            // With a single category, "All" and that category would show the same list, so the box
            // is hidden.
            CategoryBox.IsVisible = fam.Categories.Length > 1;
        }
        else
        {
            CategoryBox.ItemsSource = new List<string>();
            CategoryBox.IsVisible = false;
        }
        initialising = wasInit;
    }

    /// <summary>The bank chosen in the drop-down (as the tiles count), the category chosen in the
    /// category box, and every search word in the name, short name or category.</summary>
    bool PassesFilters(Tone t)
    {
        int bankGroup = SelectedBankGroup;
        if (bankGroup >= 0 && t.Group != bankGroup) return false;
        // Index 0 is the "All ..." entry, so index n maps to Categories[n - 1].
        if (openTile >= 0 && openTile < SoundList.Families.Count && CategoryBox.SelectedIndex >= 1
            && t.Category != SoundList.Families[openTile].Categories[CategoryBox.SelectedIndex - 1]) return false;
        // Every word must match (AND), but any one of name, short name or category is enough for a
        // word (OR). Matching ignores case.
        foreach (var word in (SearchBox.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (!t.Name.Contains(word, StringComparison.OrdinalIgnoreCase)
                && !t.ShortName.Contains(word, StringComparison.OrdinalIgnoreCase)
                && !t.Category.Contains(word, StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>Recount the tile grid against the current bank filter.</summary>
    void UpdateTiles()
    {
        int bankGroup = SelectedBankGroup;
        bool inBank(Tone t) => bankGroup < 0 || t.Group == bankGroup;   // the bank the tile will show

        var counts = new int[SoundList.Families.Count];
        foreach (var t in soundList.Tones)
            if (t.Family >= 0 && t.Family < counts.Length && inBank(t)) counts[t.Family]++;

        // Keys whose tone can't be found are not counted.
        int countInBank(List<string> keys) => keys.Select(soundList.FindTone).Count(t => t != null && inBank(t));
        var tiles = new List<CategoryGrid.Tile>
        {
            new CategoryGrid.Tile(TileFavourites, "Favourites", countInBank(settings.Favourites), TileIcon.Favourites),
            new CategoryGrid.Tile(TileRecent, "Recent", countInBank(recent), TileIcon.Recent)
        };
        for (int i = 0; i < SoundList.Families.Count; i++)
            tiles.Add(new CategoryGrid.Tile(i, SoundList.Families[i].Name, counts[i], (TileIcon)i));

        // Studio Sets are not narrowed by bank, so with a bank chosen the tile shows 0.
        int studioSets = bankGroup < 0 ? soundList.Tones.Count(t => t.IsStudioSet) : 0;
        tiles.Add(new CategoryGrid.Tile(TileStudioSets, "Studio Sets", studioSets, TileIcon.Mixer));

        TileGrid.SetTiles(tiles);
    }

    /// <summary>Switch between the tile grid (idle page) and the sound list.</summary>
    void ShowTiles(bool show)
    {
        TileGrid.IsVisible = show;
        ListPanel.IsVisible = !show;
        ListHeader.IsVisible = !show;
    }

    /// <summary>Filter the tone list by the selected banks + family category + search words
    /// (ANDed). With no tile open and nothing typed, the list bodies are hidden again.</summary>
    void ApplyFilter()
    {
        var tones = soundList.Tones;
        int bankGroup = SelectedBankGroup;
        bool family = openTile >= 0 && openTile < SoundList.Families.Count;
        string category = "";
        if (family && CategoryBox.SelectedIndex >= 1)
            category = SoundList.Families[openTile].Categories[CategoryBox.SelectedIndex - 1];
        string[] words = (SearchBox.Text ?? "").ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // TileSoundBank is only meaningful with a bank chosen. Without one the page goes back to
        // the tiles.
        if (openTile == TileSoundBank && bankGroup < 0) openTile = -1;   // the only bank went away

        // Idle entry list: search box empty and no tile open -> tiles page.
        if (openTile < 0 && words.Length == 0)
        {
            UpdateTiles();
            ShowTiles(true);
            rows = new List<ToneRow>();
            ToneList.ItemsSource = rows;
            return;
        }

        bool oneBank = openTile == TileBank;

        var candidates = new List<Tone>();
        string header;
        if (openTile == TileFavourites || openTile == TileRecent)
        {
            bool fav = openTile == TileFavourites;
            header = fav ? "Favourites" : "Recent";
            // Favourites and Recent keep their own list order unless a column sort is on.
            foreach (var key in (fav ? settings.Favourites : recent))
            {
                var t = soundList.FindTone(key);
                if (t != null && PassesFilters(t)) candidates.Add(t);
            }
        }
        else
        {
            if (oneBank) header = "Bank " + bankMsb + ":" + bankLsb + "  -  " + soundList.DescribeBank(bankMsb, bankLsb);
            else if (openTile == TileStudioSets) header = "Studio Sets";
            else if (family) header = SoundList.Families[openTile].Name;
            else if (openTile == TileSoundBank) header = soundList.GroupNames[bankGroup];
            else header = "Search results";
            foreach (var t in tones)
            {
                // Search results and sound-bank lists leave out Studio Sets. For the sound-bank
                // list, PassesFilters narrows to the bank.
                bool inOpenList = oneBank ? (t.Msb == bankMsb && t.Lsb == bankLsb)
                           : openTile == TileStudioSets ? t.IsStudioSet
                           : family ? t.Family == openTile
                           : !t.IsStudioSet;
                if (inOpenList && PassesFilters(t)) candidates.Add(t);
            }
        }

        // Any column sort, applied on top of the search results, compared ordinally.
        if (sortColumn != SortColumn.None)
        {
            // Numbers are zero-padded so the ordinal string order matches numeric order. For
            // example, patch 7 becomes "007" and sorts before "012". Bank 87:64 patch 5 becomes
            // "087064005".
            Func<Tone, string> key = sortColumn switch
            {
                SortColumn.ListNo   => t => t.ListNo.ToString("D5"),
                SortColumn.Bank     => t => t.Msb.ToString("D3") + t.Lsb.ToString("D3") + t.Patch.ToString("D3"),
                SortColumn.Patch    => t => t.Patch.ToString("D3"),
                SortColumn.Name     => t => t.Name.ToLowerInvariant(),
                SortColumn.Category => t => t.Category.ToLowerInvariant() + " " + t.Name.ToLowerInvariant(),
                _ /* ROM */        => t => t.Expansion.ToString("D2"),   // base sounds first
            };
            // OrderBy is stable, so tones with equal keys keep their earlier order.
            candidates = (sortForwards ? candidates.OrderBy(key, StringComparer.Ordinal)
                                       : candidates.OrderByDescending(key, StringComparer.Ordinal)).ToList();
        }

        if (category.Length > 0) header += "   -   " + category;
        if (words.Length > 0) header += "   -   \"" + (SearchBox.Text ?? "").Trim() + "\"";
        if (bankGroup >= 0 && !oneBank && openTile != TileStudioSets && openTile != TileSoundBank)
            header += "   -   " + soundList.GroupNames[bankGroup];   // family or search, narrowed to a bank
        ListTitle.Text = header + "   (" + candidates.Count + ")";

        // Only the tone sent on the part channel is marked as current.
        string current = currentToneByChannel.TryGetValue(settings.PartChannel, out var c) ? c : null;
        rows = candidates.Select((t, i) => new ToneRow(t, i, settings.IsFavourite(t.Key), IsPlayable(t), t.Key == current)).ToList();
        foreach (var row in rows) row.IsPlaying = playingKey != null && row.Tone.Key == playingKey;

        // Setting ItemsSource and reselecting the current row would otherwise count as a user
        // selection and send a tone.
        suppressSend = true;   // the reload must not send anything
        ToneList.ItemsSource = rows;
        SelectCurrentToneRow();
        suppressSend = false;

        // The empty-list message is shown only when a search found nothing.
        ShowEmptyListMessage(candidates.Count == 0 && words.Length > 0,
                             family, category, bankGroup, oneBank);
        ShowTiles(false);
        UpdateSortHeaders();
    }
}
