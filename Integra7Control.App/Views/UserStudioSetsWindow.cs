/*
 * Manages eight user Studio Set slots that map onto a run of eight consecutive Integra-7 Studio
 * Set numbers, starting at a configurable first number. The constructor copies each slot's defined
 * flag and name out of WorkbenchSettings into a local array, builds the table and controls, and
 * fills them from names the host already knows. Copy, rename and delete each change the current
 * Studio Set on the device through the host, ask the user to write it on the unit, and read the
 * name back. Only after that check do they record the result locally and persist it with SaveSets.
 * Select, RefreshTable and FillCopyFrom are rerun after each change so the labels, buttons, table
 * and combo box match the array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Theme;
using Integra7Control.Core.Settings;

namespace Integra7Control.App.Views;

/// <summary>
/// Window for the 8 user Studio Sets (USER1-USER8). The first one sits at
/// Studio Set 17 (after the 16 factory sets); change it to suit your unit.
/// Each set is one of the Integra-7's 64 Studio Set memories: "Copy to User
/// Set" copies an existing Studio Set into one, "Rename" names it, and
/// "Select for Editing" puts tones on its parts. Every change has to be
/// written on the Integra-7 (STUDIO SET WRITE) - this window says which
/// number to write to and then checks that it worked.
/// </summary>
public sealed class UserStudioSetsWindow : Window
{
    private readonly IStudioSetHost host;
    private readonly WorkbenchSettings settings;
    /// <summary>
    /// Working copy of the eight slots. It is written back to settings only by SaveSets, so the
    /// settings objects are never edited in place.
    /// </summary>
    private readonly UserStudioSet[] sets;
    /// <summary>
    /// True while the constructor runs and while OnFirstChanged puts firstBox back after a cancel.
    /// OnFirstChanged returns early while it is set, so those value changes made by code are
    /// ignored.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Index 0-7 of the highlighted row. Copy, Rename, Delete and SelectForEditing act on this
    /// slot.
    /// </summary>
    private int selected;
    /// <summary>
    /// Dialog result passed to Close. Only SelectForEditing assigns it.
    /// </summary>
    private string? resultMessage;

    private int FirstStudioSet => settings.UserStudioSetFirst;
    /// <summary>
    /// Maps a slot index to its device number. With a first number of 17, index 0 gives 17 and
    /// index 7 gives 24.
    /// </summary>
    private int StudioSetNumber(int i) => FirstStudioSet + i;
    /// <summary>
    /// Zero-based index to one-based label: 0 gives "USER1".
    /// </summary>
    private static string UserLabel(int i) => "USER" + (i + 1);

    /// <summary>
    /// Combo box entry. ToString returns Text, so the list shows the text while Number says which
    /// Studio Set was picked.
    /// </summary>
    private sealed record SetItem(int Number, string Text)
    {
        public override string ToString() => Text;
    }

    public UserStudioSetsWindow(IStudioSetHost host)
    {
        this.host = host;
        settings = host.Settings;
        // New objects are made here so that edits to the slots stay local until SaveSets. A null
        // name becomes "". The loops below index 0-7, so UserStudioSets needs at least eight
        // entries.
        sets = settings.UserStudioSets
            .Select(u => new UserStudioSet { Defined = u.Defined, Name = u.Name ?? "" })
            .ToArray();

        Title = "User Studio Sets";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        var heading = new TextBlock { Text = "User Studio Sets (USER1 - USER8)" };
        heading.Classes.Add("heading");
        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Text = "Each user set is one of the Integra-7's 64 Studio Set memories. Copy an existing " +
                "Studio Set into a user set, rename it, or select it to put tones on its parts. " +
                "Every change is kept by saving (WRITE) on the Integra-7 itself - this window tells you " +
                "which number to write to, then checks it. Studio Sets 1-16 are Roland's and are never used."
        };

        // First user set number.
        firstBox.Value = FirstStudioSet;
        // Field initializers run before the constructor body, so firstBox and the other controls
        // declared further down already exist here. The value is set before this handler is
        // attached, so that first assignment does not call OnFirstChanged.
        firstBox.ValueChanged += async (_, _) => await OnFirstChanged();
        var readButton = new Button { Content = "Read Names", Margin = new Thickness(16, 0, 0, 0) };
        ToolTip.SetTip(readButton, "Read the names of the 8 user Studio Sets from the Integra-7.");
        readButton.Click += async (_, _) => await ReadNames();
        var firstRow = new StackPanel { Orientation = Orientation.Horizontal };
        firstRow.Children.Add(new TextBlock
        {
            Text = "USER1 is Integra-7 Studio Set number:", VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        firstRow.Children.Add(firstBox);
        firstRow.Children.Add(firstRange);
        firstRow.Children.Add(readButton);

        // Table.
        var table = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Index -1 makes Row use the header brush. The header cells need no later updates, so
        // their blocks are discarded.
        table.Children.Add(Row(new[] { "User Set", "Studio Set #", "Name", "Status" }, header: true,
            out _, -1));
        for (var i = 0; i < 8; i++)
        {
            // Copied into its own variable so each PointerPressed lambda captures that row's
            // index. Capturing the shared loop variable would make every row select index 8.
            var index = i;
            // The empty texts are filled later by RefreshTable through the cells array.
            var row = Row(new[] { "", "", "", "" }, header: false, out var blocks, index);
            for (var c = 0; c < 4; c++)
            {
                cells[i, c] = blocks[c];
            }
            row.PointerPressed += (_, _) => Select(index);
            rowBorders[i] = row;
            table.Children.Add(row);
        }

        // Operations.
        ToolTip.SetTip(renameButton, "Rename the selected user set (then WRITE it on the Integra-7).");
        renameButton.Click += async (_, _) => await Rename();
        ToolTip.SetTip(copyButton, "Copy the chosen Studio Set into the selected user set, with the name above.");
        copyButton.Click += async (_, _) => await Copy();
        ToolTip.SetTip(selectButton, "Select the user set and close, so you can put tones on its parts in the main window.");
        selectButton.Click += async (_, _) => await SelectForEditing();
        ToolTip.SetTip(deleteButton, "Reset the selected user set and name it USERn again.");
        deleteButton.Click += async (_, _) => await Delete();

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        nameRow.Children.Add(new TextBlock { Text = "Name:", VerticalAlignment = VerticalAlignment.Center, Width = 80 });
        nameRow.Children.Add(nameBox);
        nameRow.Children.Add(renameButton);

        var copyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        copyRow.Children.Add(new TextBlock { Text = "Copy from:", VerticalAlignment = VerticalAlignment.Center, Width = 80 });
        copyRow.Children.Add(copyFrom);
        copyRow.Children.Add(copyButton);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(88, 8, 0, 0)
        };
        buttonRow.Children.Add(selectButton);
        buttonRow.Children.Add(deleteButton);

        status.Classes.Add("sub");
        var closeButton = new Button
        {
            Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        closeButton.Classes.Add("accent");
        // Passes resultMessage as the dialog result; it is null unless SelectForEditing ran.
        closeButton.Click += (_, _) => Close(resultMessage);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { heading, intro, firstRow, table, selectedLabel, nameRow, copyRow, buttonRow, status, closeButton }
        };

        // Show what's already in use on the Integra-7, then fill in what can
        // be read so far (Read Names reads the rest).
        DetectSetsOnIntegra7(save: false);
        // Done in this order so the combo box and table already reflect what DetectSetsOnIntegra7
        // found. Select(0) comes after loading is cleared and calls RefreshTable again to
        // highlight the first row.
        FillCopyFrom();
        RefreshTable();
        loading = false;
        Select(0);
    }

    private readonly Border[] rowBorders = new Border[8];
    private readonly TextBlock[,] cells = new TextBlock[8, 4];
    /// <summary>
    /// The maximum of 57 keeps USER8 at 64 or lower: 57 + 7 = 64, the last of the 64 memories.
    /// </summary>
    private readonly NumericUpDown firstBox = new()
    {
        Minimum = WorkbenchSettings.FirstAllowedStudioSet, Maximum = 57, Increment = 1, FormatString = "0", Width = 120
    };
    private readonly TextBlock firstRange = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
    };
    private readonly TextBlock selectedLabel = new() { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 12, 0, 6) };
    private readonly TextBox nameBox = new() { Width = 220, MaxLength = 16 };
    private readonly ComboBox copyFrom = new() { Width = 300 };
    private readonly Button renameButton = new() { Content = "Rename" };
    private readonly Button copyButton = new() { Content = "Copy to User Set" };
    private readonly Button selectButton = new() { Content = "Select for Editing Parts" };
    private readonly Button deleteButton = new() { Content = "Delete" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MinHeight = 36 };

    /// <summary>One table row: a bordered grid of text cells.</summary>
    private Border Row(string[] texts, bool header, out TextBlock[] blocks, int index)
    {
        // Fixed widths for the label, number and status columns; the name column takes the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("90,100,*,240"), Height = 26 };
        blocks = new TextBlock[texts.Length];
        for (var c = 0; c < texts.Length; c++)
        {
            var block = new TextBlock
            {
                Text = texts[c], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0),
                FontWeight = header ? FontWeight.Bold : FontWeight.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(block, c);
            grid.Children.Add(block);
            blocks[c] = block;
        }
        var p = ThemeManager.Current;
        return new Border
        {
            Child = grid,
            Background = ThemeManager.Brush(header ? p.Header : (index % 2 == 0 ? p.RowEven : p.RowOdd)),
            Cursor = header ? Cursor.Default : new Cursor(StandardCursorType.Hand)
        };
    }

    /// <summary>Works out which user sets already hold a copied Studio Set
    /// (its name read from the Integra-7 is not the INIT STUDIO default).
    /// Returns true if anything changed.</summary>
    private bool DetectSetsOnIntegra7(bool save)
    {
        var changed = false;
        for (var i = 0; i < 8; i++)
        {
            // Null means the host has no name for this number yet. That slot keeps its stored
            // state instead of being marked empty.
            var name = host.GetKnownStudioSetName(StudioSetNumber(i));
            if (name == null)
            {
                continue;
            }
            var trimmed = name.Trim();
            // A name counts as a copied set unless it is blank, "INIT STUDIO", or a default label
            // such as "USER3" or "user 12" (the word, optional spaces, then digits).
            var inUse = trimmed.Length != 0
                && !string.Equals(trimmed, "INIT STUDIO", StringComparison.OrdinalIgnoreCase)
                && !System.Text.RegularExpressions.Regex.IsMatch(
                    trimmed, @"^user\s*\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (inUse)
            {
                // Only a real difference sets changed, so a repeat run with the same names reports
                // false and does not save.
                if (!sets[i].Defined || sets[i].Name != trimmed)
                {
                    sets[i].Defined = true;
                    sets[i].Name = trimmed;
                    changed = true;
                }
            }
            else if (sets[i].Defined)
            {
                sets[i].Defined = false;
                sets[i].Name = "";
                changed = true;
            }
        }
        if (changed && save)
        {
            SaveSets();
        }
        return changed;
    }

    private void SaveSets()
    {
        for (var i = 0; i < 8; i++)
        {
            // Fresh objects again, so later edits to the working array do not reach settings until
            // the next SaveSets.
            settings.UserStudioSets[i] = new UserStudioSet { Defined = sets[i].Defined, Name = sets[i].Name };
        }
        host.SaveSettings();
    }

    private void RefreshTable()
    {
        var p = ThemeManager.Current;
        for (var i = 0; i < 8; i++)
        {
            var studioName = host.GetKnownStudioSetName(StudioSetNumber(i));
            cells[i, 0].Text = UserLabel(i);
            cells[i, 1].Text = StudioSetNumber(i).ToString();
            // A defined slot shows its recorded name. An empty slot shows whatever name the device
            // reported, or its USERn label if none is known.
            cells[i, 2].Text = sets[i].Defined ? sets[i].Name : (studioName ?? UserLabel(i));
            cells[i, 3].Text = sets[i].Defined
                ? "In use"
                : studioName == null ? "Empty (name not read yet - Read Names)" : "Empty";
            var isSelected = i == selected;
            rowBorders[i].Background = ThemeManager.Brush(isSelected ? p.Selection : (i % 2 == 0 ? p.RowEven : p.RowOdd));
            for (var c = 0; c < 4; c++)
            {
                cells[i, c].Foreground = ThemeManager.Brush(isSelected ? p.SelectionText : p.Text);
                // Empty rows that are not selected are dimmed to 0.6 opacity.
                cells[i, c].Opacity = (sets[i].Defined || isSelected) ? 1 : 0.6;
            }
        }
        firstRange.Text = "(USER1 - USER8 = Studio Sets " + StudioSetNumber(0) + " - " + StudioSetNumber(7) + ")";
    }

    private void FillCopyFrom()
    {
        // Remembers the chosen Studio Set number, not its index, so the choice survives the
        // rebuild. The default is 1 when nothing is selected.
        var keep = (copyFrom.SelectedItem as SetItem)?.Number ?? 1;
        var items = new List<SetItem>();
        for (var n = 1; n <= 64; n++)
        {
            var userIndex = n - FirstStudioSet;
            // Tags numbers that fall in the user range. With a first number of 17, n = 19 gives
            // index 2 and the text "  [USER3]".
            var marker = userIndex is >= 0 and < 8 ? "  [" + UserLabel(userIndex) + "]" : "";
            items.Add(new SetItem(n, n + ":  " + host.GetStudioSetName(n) + marker));
        }
        copyFrom.ItemsSource = items;
        // Number n sits at index n - 1. The clamp keeps the index within 0-63.
        copyFrom.SelectedIndex = Math.Clamp(keep - 1, 0, items.Count - 1);
    }

    private void Select(int i)
    {
        selected = i;
        selectedLabel.Text = UserLabel(i) + "   (Integra-7 Studio Set " + StudioSetNumber(i) + ")   -   "
            + (sets[i].Defined ? "in use" : "empty");
        nameBox.Text = sets[i].Defined ? sets[i].Name : "";
        // Rename, Delete and Select need a defined slot. Copy stays enabled because copying is how
        // an empty slot becomes defined.
        renameButton.IsEnabled = sets[i].Defined;
        deleteButton.IsEnabled = sets[i].Defined;
        selectButton.IsEnabled = sets[i].Defined;
        // Status is cleared on each selection. Record saves and restores it around its own call to
        // Select.
        status.Text = "";
        RefreshTable();
    }

    private async Task OnFirstChanged()
    {
        // Ignored while loading, when the box is empty, or when the whole-number value has not
        // changed.
        if (loading || firstBox.Value is not decimal v || (int)v == FirstStudioSet)
        {
            return;
        }
        var newFirst = (int)v;
        var inUse = sets.Any(u => u.Defined);
        // The confirmation is only needed when some slot is defined. With every slot empty, the
        // move goes ahead at once.
        if (inUse && !await Dialogs.Confirm(this, "User Studio Sets",
                "Move USER1-USER8 to Studio Sets " + newFirst + "-" + (newFirst + 7) + "?\n\n" +
                "Nothing is changed on the Integra-7 - the Studio Sets at " + StudioSetNumber(0) + "-"
                + StudioSetNumber(7) + " stay as they are. This window will just use the new numbers.",
                "Move", "Cancel"))
        {
            // The box is put back with loading set, so this assignment does not re-enter the
            // handler.
            loading = true;
            firstBox.Value = FirstStudioSet;
            loading = false;
            return;
        }
        settings.UserStudioSetFirst = newFirst;
        // The old slot state belongs to the old numbers, so every slot is cleared before the new
        // range is scanned.
        foreach (var u in sets)
        {
            u.Defined = false;
            u.Name = "";
        }
        // The new location may already hold copied Studio Sets.
        DetectSetsOnIntegra7(save: false);
        SaveSets();
        FillCopyFrom();
        Select(selected);
    }

    private async Task ReadNames()
    {
        // -1 fails the factory-range test in Ready, so only the connection is checked.
        if (!await Ready(-1))
        {
            return;
        }
        if (!await Dialogs.Confirm(this, "Read Names",
                "Read the names of Studio Sets " + StudioSetNumber(0) + "-" + StudioSetNumber(7)
                + " from the Integra-7?\n\nThis selects each of them in turn (about 10 seconds), then goes back to the " +
                "Studio Set you're using now. Unsaved edits to the current Studio Set will be lost.",
                "Read", "Cancel"))
        {
            return;
        }
        status.Text = "Reading names...";
        // Disables the whole window during the read so no other operation can start. The finally
        // block enables it again even if the read throws.
        IsEnabled = false;
        string? error;
        try
        {
            error = await host.ReadStudioSetNamesAsync(StudioSetNumber(0), 8);
        }
        finally
        {
            IsEnabled = true;
        }
        // Unlike at startup, the detected changes are saved here because the names are freshly
        // read from the device.
        DetectSetsOnIntegra7(save: true);
        FillCopyFrom();
        Select(selected);
        // The host's error text, if any, replaces the success message, but the slot state above is
        // still updated from whatever names are known.
        status.Text = error ?? "Names read from the Integra-7.";
    }

    /// <summary>The name as sent to the Integra-7 (16 characters max).</summary>
    private static string CleanName(string name)
    {
        // Characters outside printable ASCII (space through '~') become spaces before trimming, so
        // "Grand\tPiano" becomes "Grand Piano".
        var text = new string((name ?? "").Trim().Select(c => c < ' ' || c > '~' ? ' ' : c).ToArray()).Trim();
        // Cut to 16 characters, then trailing spaces left by the cut are removed. "Strings and
        // Brass Pad" gives "Strings and Bras".
        return text.Length > 16 ? text[..16].TrimEnd() : text;
    }

    /// <summary>Confirms the target Studio Set is a user set, the Integra-7 is
    /// connected and allows edits. Returns false (and says why) otherwise.</summary>
    private async Task<bool> Ready(int targetStudioSet)
    {
        // Only positive numbers below the first allowed set are refused, so -1 or 0 skips this
        // check.
        if (targetStudioSet is > 0 and < WorkbenchSettings.FirstAllowedStudioSet)
        {
            await Dialogs.ShowMessage(this, "User Studio Sets",
                "Studio Set " + targetStudioSet + " is one of Roland's factory Studio Sets (1-16" +
                ") and is protected.\n\nUser sets must use Studio Sets " +
                WorkbenchSettings.FirstAllowedStudioSet + "-" + 64 + ".");
            return false;
        }
        var problem = host.CheckStudioSetConnection();
        if (problem != null)
        {
            await Dialogs.ShowMessage(this, "User Studio Sets", problem);
            return false;
        }
        return true;
    }

    /// <summary>Tells the user how to save the edit on the Integra-7, then
    /// checks that it worked by reading the name back.</summary>
    private async Task<bool> WriteOnIntegra7(int number, string name, string userLabel)
    {
        // Defensive bound: a factory number returns false without showing any steps.
        if (number < WorkbenchSettings.FirstAllowedStudioSet)
        {
            return false;
        }
        var steps = "Now save it on the Integra-7 itself:\n\n"
            + "   1.  Hold SHIFT and press EDIT  (WRITE MENU).\n"
            + "   2.  Choose STUDIO SET WRITE and press ENTER.\n"
            + "   3.  The name \"" + name + "\" is already filled in - press ENTER.\n"
            + "   4.  Choose Studio Set " + number + " (" + userLabel + ") and press ENTER.\n"
            + "   5.  At \"Are you sure?\" choose OK and press ENTER.\n\n"
            + "Press OK here after it's saved, or Cancel if you didn't save it.";
        if (!await Dialogs.Confirm(this, "Write Studio Set " + number, steps, "OK", "Cancel"))
        {
            status.Text = "Not saved - nothing was changed in " + userLabel + ".";
            return false;
        }
        // Selecting the target number loads what is stored there, so the name read next is the
        // saved name rather than the edit buffer.
        await host.SelectStudioSetAsync(number);
        var onDevice = await host.ReadCurrentStudioSetNameAsync();
        // The check is trimmed and case-insensitive. A null reply is treated as success but
        // reported as unchecked below.
        if (onDevice != null && !string.Equals(onDevice.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            await Dialogs.ShowMessage(this, "Write Studio Set " + number,
                "Studio Set " + number + " is named \"" + onDevice + "\", not \"" + name
                + "\" - it doesn't look like it was saved there.\n\nPlease try again.");
            status.Text = "Studio Set " + number + " wasn't saved - " + userLabel + " is unchanged.";
            return false;
        }
        status.Text = onDevice == null
            ? userLabel + " saved (not checked - no reply from the Integra-7)."
            : userLabel + " saved and checked: Studio Set " + number + " is \"" + onDevice + "\".";
        return true;
    }

    /// <summary>Marks a user set as defined or empty (name too) and refreshes.</summary>
    private void Record(int i, bool defined, string name)
    {
        sets[i].Defined = defined;
        sets[i].Name = defined ? name : "";
        // The host is told the name even when the slot becomes empty; Delete passes the USERn
        // label, which DetectSetsOnIntegra7 treats as empty.
        host.UpdateStudioSetName(StudioSetNumber(i), name);
        SaveSets();
        FillCopyFrom();
        var message = status.Text ?? "";
        // Select clears status, so the message WriteOnIntegra7 left there is saved and put back.
        Select(i);
        status.Text = message;
        host.RefreshParts();
    }

    private async Task Copy()
    {
        var i = selected;
        var number = StudioSetNumber(i);
        if (copyFrom.SelectedItem is not SetItem source)
        {
            return;
        }
        // Name fallbacks: the typed name, then the source Studio Set's name, then the slot's USERn
        // label, so the name is never empty.
        var name = CleanName(nameBox.Text ?? "");
        if (name.Length == 0)
        {
            name = CleanName(host.GetStudioSetName(source.Number));
        }
        if (name.Length == 0)
        {
            name = UserLabel(i);
        }
        if (sets[i].Defined && !await Dialogs.Confirm(this, "Copy to " + UserLabel(i),
                UserLabel(i) + " (\"" + sets[i].Name + "\") is in use.\n\nReplace it with a copy of Studio Set " + source.Number + "?",
                "Replace", "Cancel"))
        {
            return;
        }
        // Asked after the replace confirmation, so a cancelled replace shows no connection
        // message.
        if (!await Ready(number))
        {
            return;
        }
        IsEnabled = false;
        string? error;
        try
        {
            // Loads the source into the current Studio Set and renames it there. The user's WRITE
            // step then saves that content under the new name at the user number.
            await host.SelectStudioSetAsync(source.Number);
            error = host.SetCurrentStudioSetName(name);
        }
        finally
        {
            IsEnabled = true;
        }
        if (error != null)
        {
            status.Text = "Could not set the name: " + error;
            return;
        }
        if (await WriteOnIntegra7(number, name, UserLabel(i)))
        {
            Record(i, true, name);
        }
    }

    private async Task Rename()
    {
        var i = selected;
        var number = StudioSetNumber(i);
        var name = CleanName(nameBox.Text ?? "");
        if (name.Length == 0)
        {
            await Dialogs.ShowMessage(this, "Rename " + UserLabel(i), "Please type a name first.");
            return;
        }
        if (!await Ready(number))
        {
            return;
        }
        IsEnabled = false;
        string? error;
        try
        {
            // Rename loads the user set itself rather than a source, so its parts are kept and
            // only the name changes.
            await host.SelectStudioSetAsync(number);
            error = host.SetCurrentStudioSetName(name);
        }
        finally
        {
            IsEnabled = true;
        }
        if (error != null)
        {
            status.Text = "Could not set the name: " + error;
            return;
        }
        if (await WriteOnIntegra7(number, name, UserLabel(i)))
        {
            Record(i, true, name);
        }
    }

    private async Task SelectForEditing()
    {
        var i = selected;
        var number = StudioSetNumber(i);
        if (!await Ready(number))
        {
            return;
        }
        await host.SelectStudioSetAsync(number);
        // Updates the parts shown in the main window for the newly selected set before the window
        // closes.
        host.RefreshParts();
        resultMessage = UserLabel(i) + " (\"" + sets[i].Name + "\", Studio Set " + number
            + ") selected - put tones on its parts, then WRITE it on the Integra-7 to Studio Set " + number + ".";
        Close(resultMessage);
    }

    private async Task Delete()
    {
        var i = selected;
        var number = StudioSetNumber(i);
        if (!await Dialogs.Confirm(this, "Delete " + UserLabel(i),
                "Delete " + UserLabel(i) + " (\"" + sets[i].Name + "\")?\n\nStudio Set " + number
                + " will be reset and named " + UserLabel(i) + " again.", "Delete", "Cancel"))
        {
            return;
        }
        if (!await Ready(number))
        {
            return;
        }
        // Find a factory INIT STUDIO set to reset from (the name lets us find it).
        var init = -1;
        // Stops at the first INIT STUDIO found outside the user range. Numbers inside the range
        // are skipped because they are the sets being reset.
        for (var n = 1; n <= 64 && init < 0; n++)
        {
            var userIndex = n - FirstStudioSet;
            var isUser = userIndex >= 0 && userIndex < 8;
            if (!isUser && string.Equals(host.GetStudioSetName(n).Trim(), "INIT STUDIO", StringComparison.OrdinalIgnoreCase))
            {
                init = n;
            }
        }
        var name = UserLabel(i);
        IsEnabled = false;
        string? error;
        try
        {
            // Without an INIT STUDIO set, the user set itself is loaded, so only its name is reset
            // and its parts stay.
            await host.SelectStudioSetAsync(init > 0 ? init : number);
            error = host.SetCurrentStudioSetName(name);
        }
        finally
        {
            IsEnabled = true;
        }
        if (error != null)
        {
            status.Text = "Could not set the name: " + error;
            return;
        }
        if (await WriteOnIntegra7(number, name, UserLabel(i)))
        {
            // Records the slot as empty. The status text set next replaces the message
            // WriteOnIntegra7 left, to say whether the parts were reset.
            Record(i, false, name);
            status.Text = UserLabel(i) + " deleted" + (init > 0
                ? " (reset from Studio Set " + init + ", INIT STUDIO)."
                : " (name reset; parts kept - no INIT STUDIO set known).");
        }
    }
}
