/*
 * Builds a window for saving Studio Sets to .syx files and loading them back, with its whole
 * layout made in code: a folder row, a backup column with 64 tick boxes, and a restore column with
 * a list of saved files and a text preview. A backup reads the Studio Set that is loaded now
 * through StudioSetBackup.ReadCurrentAsync over host.Midi and writes it with WriteSyx. A multi-set
 * backup first has host select each ticked number in turn, then selects the starting one again. A
 * restore parses a file and sends its blocks through link one after another. The busy flag keeps
 * these operations from starting on top of each other and stops the window closing while they run.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;
using System.Diagnostics;

namespace Integra7Control.App.Views;

/// <summary>
/// Backs up and restores the Integra-7's Studio Sets as .syx files. Backing up the ticked
/// Studio Sets takes over the PART EDIT buffer: each one is selected on the Integra-7, read
/// back and saved, and the Studio Set that was loaded when the backup started is selected
/// again at the end (its unsaved edits are lost). Restoring loads a file into the CURRENT
/// Studio Set, exactly as if you had typed it into the front panel: nothing is stored on the
/// Integra-7 until you WRITE it there.
/// </summary>
public sealed partial class BackupRestoreWindow : Window
{
    /// <summary>
    /// Supplies the MIDI connection, Settings, Studio Set selection, name lookups and part
    /// refreshes; every backup step goes through it.
    /// </summary>
    private readonly IStudioSetHost host;
    /// <summary>
    /// Used only by Restore, to send each parsed block to the Integra-7.
    /// </summary>
    private readonly Integra7Link link;

    private readonly TextBlock folderText;
    /// <summary>
    /// Index n - 1 holds the box for Studio Set n. Tick, BackUpSelected and the constructor all
    /// rely on this mapping.
    /// </summary>
    private readonly CheckBox[] setBoxes = new CheckBox[64];      // tick = back up/restore Studio Set 1..64
    /// <summary>
    /// Bounds for the Tick Range button. Either order works because the handler sorts them with Min
    /// and Max.
    /// </summary>
    private readonly NumericUpDown fromBox, toBox;
    private readonly ListBox backups;
    private readonly TextBlock preview;
    private readonly ProgressBar progress;
    private readonly TextBlock status;
    private readonly Button backupSelected, restoreSelected, cancel;

    /// <summary>
    /// Set by BackUpCurrent, BackUpSelected and Restore. Each of those returns at once while it is
    /// true, the Close button ignores clicks, and the Closing handler cancels the close.
    /// </summary>
    private bool busy;                  // a backup or restore is running
    /// <summary>
    /// Cleared at the start of a multi-set backup and set by Cancel. The backup loop reads it only
    /// before each Studio Set, so the one already being read still finishes.
    /// </summary>
    private bool cancelRequested;

    public BackupRestoreWindow(IStudioSetHost host, Integra7Link link)
    {
        this.host = host;
        this.link = link;
        Title = "Backup & Restore";
        Width = 960;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        // Backup folder (Settings; new backups land in a folder created inside it)
        folderText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var chooseFolder = new Button { Content = "Choose Folder..." };
        ToolTip.SetTip(chooseFolder, "Choose the folder for backups.");
        chooseFolder.Click += async (_, _) => await ChooseFolder();
        var openFolder = new Button { Content = "Open Folder" };
        openFolder.Click += (_, _) => OpenFolder();
        var folderRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var folderLabel = new TextBlock { Text = "Backup folder:", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var folderButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 0, 0) };
        folderButtons.Children.Add(chooseFolder);
        folderButtons.Children.Add(openFolder);
        DockPanel.SetDock(folderLabel, Dock.Left);
        DockPanel.SetDock(folderButtons, Dock.Right);
        folderRow.Children.Add(folderLabel);
        folderRow.Children.Add(folderButtons);
        folderRow.Children.Add(folderText);

        // Left: backup
        var backupHeader = new TextBlock { Text = "Back up" };
        backupHeader.Classes.Add("heading");
        var backupCurrent = new Button { Content = "Back Up Current Studio Set", Margin = new Thickness(0, 0, 0, 10) };
        backupCurrent.Classes.Add("accent");
        ToolTip.SetTip(backupCurrent, "Save the Studio Set that is loaded on the Integra-7 now (including unsaved edits) to a .syx file in the backup folder.");
        backupCurrent.Click += async (_, _) => await BackUpCurrent();

        // The Studio Sets to back up: all ticked by default (each is selected and read in turn,
        // so unticked ones are simply left alone)
        var setList = new StackPanel { Margin = new Thickness(6, 2) };
        // Labels take the names host knows when the window is built, for example "05  My Set" for
        // number 5.
        for (int n = 1; n <= 64; n++)
            setBoxes[n - 1] = new CheckBox { Content = n.ToString("00") + "  " + host.GetStudioSetName(n), IsChecked = true, MinHeight = 0, FontSize = 12 };
        foreach (var box in setBoxes)
            setList.Children.Add(box);
        var setBorder = new Border
        {
            BorderThickness = new Thickness(1), Height = 300,
            BorderBrush = ThemeManager.Brush(ThemeManager.Current.ListBorder),
            Background = ThemeManager.Brush(ThemeManager.Current.RowEven),
            Child = new ScrollViewer { Content = setList },
        };
        // Local helper that wraps a plain Action as a Click handler, so each selection button
        // needs only a caption and a lambda.
        Button Small(string text, Action click)
        {
            var button = new Button { Content = text };
            button.Click += (_, _) => click();
            return button;
        }
        var tickAll = Small("All", () => Tick(1, 64, true));
        var tickNone = Small("None", () => Tick(1, 64, false));
        // Clears every box, then ticks the eight numbers from UserStudioSetFirst to
        // UserStudioSetFirst + 7. Tick clamps the range to 1..64.
        var tickUsers = Small("User Sets", () => { Tick(1, 64, false); Tick(host.Settings.UserStudioSetFirst, host.Settings.UserStudioSetFirst + 7, true); });
        ToolTip.SetTip(tickUsers, "Just the 8 user Studio Sets (USER1-USER8).");
        fromBox = new NumericUpDown { Minimum = 1, Maximum = 64, Value = 1, Increment = 1, FormatString = "0", Width = 110 };
        toBox = new NumericUpDown { Minimum = 1, Maximum = 64, Value = 64, Increment = 1, FormatString = "0", Width = 110 };
        var tickRange = Small("Tick Range", () =>
        {
            // An empty NumericUpDown gives null, which falls back to 1 or 64. From 20 to 10 still
            // ticks 10..20.
            int from = (int)(fromBox.Value ?? 1), to = (int)(toBox.Value ?? 64);
            Tick(1, 64, false);
            Tick(Math.Min(from, to), Math.Max(from, to), true);
        });
        var selectionButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        selectionButtons.Children.Add(tickAll);
        selectionButtons.Children.Add(tickNone);
        selectionButtons.Children.Add(tickUsers);
        var rangeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
        rangeRow.Children.Add(new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center });
        rangeRow.Children.Add(fromBox);
        rangeRow.Children.Add(new TextBlock { Text = "to", VerticalAlignment = VerticalAlignment.Center });
        rangeRow.Children.Add(toBox);
        rangeRow.Children.Add(tickRange);

        backupSelected = new Button { Content = "Back Up Selected" };
        ToolTip.SetTip(backupSelected, "Select each ticked Studio Set on the Integra-7, read it, and save it to a dated subfolder. Unsaved edits to the current Studio Set are lost.");
        backupSelected.Click += async (_, _) => await BackUpSelected();
        cancel = new Button { Content = "Cancel", IsEnabled = false };
        // Only raises the flag and disables itself. The running loop in BackUpSelected notices the
        // flag at its next Studio Set and then still selects the original set again.
        cancel.Click += (_, _) => { cancelRequested = true; cancel.IsEnabled = false; status.Text = "Stopping..."; };
        var backupButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 10, 0, 0) };
        backupButtons.Children.Add(backupSelected);
        backupButtons.Children.Add(cancel);

        var left = new StackPanel();
        left.Children.Add(backupHeader);
        left.Children.Add(backupCurrent);
        left.Children.Add(new TextBlock { Text = "Studio Sets to back up (all are ticked to start with):", Margin = new Thickness(0, 0, 0, 4) });
        left.Children.Add(setBorder);
        left.Children.Add(selectionButtons);
        left.Children.Add(rangeRow);
        left.Children.Add(backupButtons);

        // Right: restore
        var restoreHeader = new TextBlock { Text = "Restore" };
        restoreHeader.Classes.Add("heading");
        backups = new ListBox { Height = 230 };
        backups.SelectionChanged += (_, _) => ShowPreview();
        // A double-click restores straight away, taking the same path as the Restore Selected
        // button.
        backups.DoubleTapped += async (_, _) => await RestoreSelected();
        preview = new TextBlock { FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 11, TextWrapping = TextWrapping.NoWrap };
        var previewBorder = new Border
        {
            BorderThickness = new Thickness(1), Padding = new Thickness(6), Margin = new Thickness(0, 6, 0, 0), Height = 150,
            BorderBrush = ThemeManager.Brush(ThemeManager.Current.ListBorder),
            Background = ThemeManager.Brush(ThemeManager.Current.RowEven),
            Child = new ScrollViewer { Content = preview, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto },
        };
        restoreSelected = new Button { Content = "Restore Selected" };
        restoreSelected.Classes.Add("accent");
        ToolTip.SetTip(restoreSelected, "Load the backup into the current Studio Set (then WRITE it on the Integra-7 to keep it).");
        restoreSelected.Click += async (_, _) => await RestoreSelected();
        // Small needs an Action, so it gets a no-op here. The awaited handler attached on the next
        // line does the real work.
        var restoreFromFile = Small("Restore From File...", () => { });
        restoreFromFile.Click += async (_, _) => await RestoreFromFile();
        // LoadBackupList matches Action directly, so it is passed as the click handler with no
        // wrapper.
        var refresh = Small("Refresh", LoadBackupList);
        var restoreButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 10, 0, 0) };
        restoreButtons.Children.Add(restoreSelected);
        restoreButtons.Children.Add(restoreFromFile);
        restoreButtons.Children.Add(refresh);
        var right = new StackPanel();
        right.Children.Add(restoreHeader);
        right.Children.Add(new TextBlock { Text = "Backups in the backup folder (newest first):", Margin = new Thickness(0, 0, 0, 4) });
        right.Children.Add(backups);
        right.Children.Add(previewBorder);
        right.Children.Add(restoreButtons);

        // Three columns: backup on the left, a fixed 20-pixel gap, and restore in column 2. The
        // left panel stays in column 0 by default.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };
        Grid.SetColumn(right, 2);
        columns.Children.Add(left);
        columns.Children.Add(right);

        status = new TextBlock { Classes = { "sub" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), MinHeight = 34 };
        progress = new ProgressBar { Height = 14, IsVisible = false, Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => { if (!busy) Close(); };

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(folderRow);
        panel.Children.Add(columns);
        panel.Children.Add(progress);
        panel.Children.Add(status);
        panel.Children.Add(close);
        Content = panel;

        // While busy, closing is refused and the reason is shown, so a running backup cannot lose
        // its window in the middle of switching Studio Sets.
        Closing += (_, e) => { if (busy) { e.Cancel = true; status.Text = "Please wait for the backup to finish (or press Cancel)."; } };
        // Folder and the backup list are filled only once the window is open, so Settings are read
        // then rather than at construction.
        Opened += (_, _) => { folderText.Text = Folder; LoadBackupList(); };
    }

    // The backup folder in force: the one chosen in Settings, else the default
    private string Folder => string.IsNullOrWhiteSpace(host.Settings.BackupFolder) ? StudioSetBackup.DefaultFolder() : host.Settings.BackupFolder!;

    private void Tick(int from, int to, bool ticked)
    {
        // The bounds are clamped to 1..64 first, so out-of-range arguments cannot index outside
        // setBoxes.
        for (int n = Math.Max(1, from); n <= Math.Min(64, to); n++)
            setBoxes[n - 1].IsChecked = ticked;
    }

    // ------------------------------------------------------------------
    // Folder controls
    // ------------------------------------------------------------------
    private async Task ChooseFolder()
    {
        // The result is a list; an empty list means the user dismissed the picker, and nothing
        // changes.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the folder for Integra7Control backups",
            AllowMultiple = false,
        });
        if (folders.Count == 0)
            return;
        // The chosen folder's URI is stored as a local file path and persisted at once. Folder
        // reads this setting on every use, so the label and list update right after.
        host.Settings.BackupFolder = folders[0].Path.LocalPath;
        host.SaveSettings();
        folderText.Text = Folder;
        LoadBackupList();
    }

    private void OpenFolder()
    {
        // Creates the folder if needed, so the file manager always has something to open. On
        // failure EnsureFolder has already written the reason to status.
        string? folder = EnsureFolder();
        if (folder is null)
            return;
        try
        {
            // macOS gets the folder through the "open" command, with the path quoted because it
            // may contain spaces. Other systems open the path with shell execute, which shows it
            // in the file manager.
            if (OperatingSystem.IsMacOS())
                Process.Start("open", "\"" + folder + "\"");
            else
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            status.Text = "Could not open the folder: " + ex.Message;
        }
    }

    // The backup folder, created if missing: null on a folder error
    // (with the reason in the status line).
    private string? EnsureFolder()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so this both checks the
            // path and creates it.
            Directory.CreateDirectory(Folder);
            return Folder;
        }
        catch (Exception ex)
        {
            status.Text = "Could not create the backup folder " + Folder + ": " + ex.Message;
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Backup: each ticked Studio Set is selected on the Integra-7 and read back; the one that was
    // loaded when the backup started is selected again at the end
    // ------------------------------------------------------------------
    private async Task BackUpCurrent()
    {
        if (busy)
            return;
        // A non-null string is a user-facing reason the Integra-7 cannot be reached, shown as it
        // is.
        string? check = host.CheckStudioSetConnection();
        if (check is not null)
        {
            status.Text = check;
            return;
        }
        string? folder = EnsureFolder();
        if (folder is null)
            return;
        busy = true;
        status.Text = "Reading the current Studio Set...";
        try
        {
            // blocks comes back null when the Integra-7 gives no usable reply; name is then
            // ignored.
            var (blocks, name) = await StudioSetBackup.ReadCurrentAsync(host.Midi);
            if (blocks is null)
            {
                status.Text = "Could not read the Studio Set from the Integra-7 (check the MIDI In port and the Device ID).";
                return;
            }
            // The file name is the Studio Set name made file-safe plus the time to the second. The
            // time uses hyphens instead of colons because Windows forbids colons in file names.
            string file = Path.Combine(folder, StudioSetBackup.SafeFileName(name!) + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".syx");
            StudioSetBackup.WriteSyx(file, blocks);
            status.Text = "Saved \"" + name + "\" to " + file;
            // Reloads the list so the new file shows at the top, since the list is sorted newest
            // first.
            LoadBackupList();
        }
        catch (Exception ex)
        {
            status.Text = "Could not save: " + ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    private async Task BackUpSelected()
    {
        if (busy)
            return;
        // Collects the ticked numbers in ascending order, for example boxes 3, 7 and 9 give [3, 7,
        // 9]. Later IndexOf calls depend on these being unique.
        var numbers = Enumerable.Range(1, 64).Where(n => setBoxes[n - 1].IsChecked == true).ToList();
        if (numbers.Count == 0)
        {
            status.Text = "Tick at least one Studio Set.";
            return;
        }
        string? check = host.CheckStudioSetConnection();
        if (check is not null)
        {
            status.Text = check;
            return;
        }
        string? folder = EnsureFolder();
        if (folder is null)
            return;
        // Nothing on the Integra-7 changes until the user confirms.
        if (!await Dialogs.Confirm(this, "Back Up Studio Sets", "Back up " + numbers.Count + " Studio Set" + (numbers.Count == 1 ? "" : "s") + "?\n\nThe Workbench selects each one on the Integra-7 and reads it (about 2-3 seconds each), then returns to the Studio Set you are using now.\n\nUnsaved edits to the current Studio Set will be lost - save them first.",
                "Back Up", "Cancel"))
            return;

        // The folder name is precise only to the minute, so two runs started in the same minute
        // share one folder.
        string runFolder = Path.Combine(folder, "Backup " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
        try
        {
            Directory.CreateDirectory(runFolder);  // fail before switching Studio Sets around
        }
        catch (Exception ex)
        {
            status.Text = "Could not create " + runFolder + ": " + ex.Message;
            return;
        }

        // Turns on busy, progress and Cancel, and turns off both start buttons. The finally block
        // below reverses every one of these changes.
        busy = true;
        cancelRequested = false;
        backupSelected.IsEnabled = false;
        restoreSelected.IsEnabled = false;
        cancel.IsEnabled = true;
        progress.Maximum = numbers.Count;
        progress.Value = 0;
        progress.IsVisible = true;
        int saved = 0, notAnswered = 0;
        string result;
        try
        {
            // The Studio Set that is loaded now is the one to restore afterwards - selecting and
            // reading the others stores nothing, but changes what is IN the PART EDIT buffer,
            // and pressing EDIT on the Integra-7 later would edit a different set than the one
            // on the display.
            var current = await host.Midi.RequestAsync(Integra7Addresses.SetupStudioSet, 3, 800);
            byte[]? d = current.Data;
            int original = d is not null && d.Length >= 3 && d[0] == 0x55 && d[1] == 0x00 ? d[2] + 1 : -1;
            foreach (int n in numbers)
            {
                if (cancelRequested)
                    break;
                // Selecting a Studio Set replaces the edit buffer, which ReadCurrentAsync then
                // reads back.
                await host.SelectStudioSetAsync(n);
                var (blocks, name) = await StudioSetBackup.ReadCurrentAsync(host.Midi);
                if (blocks is null)
                {
                    // Gives the Integra-7 one more chance after a 700 ms pause, because a freshly
                    // selected set may not answer the first request.
                    await Task.Delay(700);
                    (blocks, name) = await StudioSetBackup.ReadCurrentAsync(host.Midi);
                }
                if (blocks is not null)
                {
                    // Files are named by number and name, for example Studio Set 5 called "Piano"
                    // becomes "05 - Piano.syx", so they sort in Studio Set order.
                    StudioSetBackup.WriteSyx(Path.Combine(runFolder, n.ToString("00") + " - " + StudioSetBackup.SafeFileName(name!) + ".syx"), blocks);
                    if (!string.IsNullOrEmpty(name))
                        host.Settings.StudioSetNames[n - 1] = name!;
                    saved++;
                }
                else
                    notAnswered++;
                // Progress counts positions in the list, not Studio Set numbers. With [3, 7, 9], n
                // = 7 gives 2 of 3.
                progress.Value = numbers.IndexOf(n) + 1;
                status.Text = "Backing up " + (numbers.IndexOf(n) + 1) + " of " + numbers.Count + "  -  " + n + ": " + (name ?? "(no reply)");
                // An unplugged Integra-7 answers nothing - two silent Studio Sets in a row means
                // the rest would only wait out the timeout each
                if (saved == 0 && notAnswered >= 2)
                    break;
            }
            // Runs after cancel and after the early break alike. If an exception escapes the loop,
            // the catch skips this step.
            if (original >= 1)
            {
                await host.SelectStudioSetAsync(original);   // leave the Studio Set as we found it
            }
            result = (cancelRequested ? "Cancelled. " : "") + "Saved " + saved + " Studio Set" + (saved == 1 ? "" : "s") + " to " + runFolder +
                (notAnswered > 0 ? "  (" + notAnswered + " didn't answer)" : "") +
                (original >= 1 ? ".  Returned to Studio Set " + original + "." : ".");
            // Replaces the summary whenever nothing was saved, including a run cancelled before
            // its first save.
            if (saved == 0)
                result = "No Studio Sets were saved - check the MIDI In port and the Device ID.";
        }
        catch (Exception ex)
        {
            result = "Backup stopped: " + ex.Message;
        }
        finally
        {
            busy = false;
            progress.IsVisible = false;
            backupSelected.IsEnabled = true;
            restoreSelected.IsEnabled = true;
            cancel.IsEnabled = false;
        }
        // Runs after finally, so it also happens when the catch caught an error partway through
        // the run.
        host.SaveSettings();   // Studio Set names may have been learnt
        status.Text = result;
        LoadBackupList();
        // Parts are refreshed because the Integra-7's current Studio Set may have changed during
        // the run.
        host.RefreshParts();
    }

    // ------------------------------------------------------------------
    // Restore: the files in the backup folder (and its session subfolders)
    // ------------------------------------------------------------------
    private void LoadBackupList()
    {
        // Clears the preview because the old selection disappears when the list is replaced.
        preview.Text = "";
        var items = new List<BackupItem>();
        if (Directory.Exists(Folder))
        {
            try
            {
                // Trailing separators are removed so the folder comparison below matches,
                // whichever way the path was written.
                string top = new DirectoryInfo(Folder).FullName.TrimEnd(Path.DirectorySeparatorChar);
                // Searches subfolders too, so the per-run "Backup ..." folders are listed, newest
                // file first.
                foreach (var file in new DirectoryInfo(Folder).GetFiles("*.syx", SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTime))
                {
                    // Files directly in the backup folder are labelled "(single)"; others take the
                    // name of the folder that holds them. The comparison ignores case.
                    string backup = string.Equals(file.Directory?.FullName.TrimEnd(Path.DirectorySeparatorChar), top, StringComparison.OrdinalIgnoreCase)
                        ? "(single)" : (file.Directory?.Name ?? "");
                    items.Add(new BackupItem(file.FullName, Path.GetFileNameWithoutExtension(file.Name), backup, file.LastWriteTime));
                }
            }
            catch (Exception ex)
            {
                status.Text = "Could not list the backups: " + ex.Message;
            }
        }
        // Set even after a listing error, so whatever was gathered before the error still shows.
        backups.ItemsSource = items;
    }

    private void ShowPreview()
    {
        if (backups.SelectedItem is not BackupItem item)
        {
            preview.Text = "";
            return;
        }
        // Describe catches its own errors, so a bad file shows a message in the preview instead of
        // throwing.
        preview.Text = Describe(item.Path);
    }

    private string Describe(string path)
    {
        try
        {
            var blocks = StudioSetBackup.ParseSyx(path);
            byte[]? common = StudioSetBackup.FindBlock(blocks, Integra7Addresses.StudioSetCommon);
            // The Studio Set name is the first 16 bytes of the common block. Without that block,
            // "?" is shown along with the total block count.
            var text = new System.Text.StringBuilder(
                "Studio Set: " + (common is not null ? Integra7Addresses.Ascii(common, 0, 16) : "?") + "   (" + blocks.Count + " blocks)\n");
            for (int part = 0; part < 16; part++)
            {
                byte[]? data = StudioSetBackup.FindBlock(blocks, Integra7Addresses.StudioSetPart(part));
                // Takes bytes 6, 7 and 8 of the part block, the last plus one, to look up the tone
                // name. A missing or short block leaves the part blank.
                string tone = data is not null && data.Length > 8 ? host.ToneName(data[6], data[7], data[8] + 1) : "";
                // The name is cut to 20 characters and padded to 22, and part numbers are padded
                // to 2, so the two columns line up in the monospace preview.
                if (tone.Length > 20)
                    tone = tone.Substring(0, 20);
                text.Append((part + 1).ToString().PadLeft(2)).Append(' ').Append(tone.PadRight(22));
                // Ends the line after each odd index, giving two parts per line: 1 and 2, then 3
                // and 4, up to 15 and 16.
                if (part % 2 == 1)
                    text.Append('\n');
            }
            return text.ToString();
        }
        catch (Exception ex)
        {
            return "Could not read the file: " + ex.Message;
        }
    }

    private async Task RestoreSelected()
    {
        if (busy)
            return;
        if (backups.SelectedItem is not BackupItem item)
        {
            status.Text = "Select a backup in the list first (or use Restore From File...).";
            return;
        }
        await Restore(item.Path);
    }

    private async Task RestoreFromFile()
    {
        if (busy)
            return;
        IStorageFolder? start = null;
        try
        {
            // Opening the picker in the backup folder is only a convenience, so any error here is
            // ignored and the picker opens at its default place.
            if (Directory.Exists(Folder))
                start = await StorageProvider.TryGetFolderFromPathAsync(Folder);
        }
        catch
        {
        }
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Restore Studio Set Backup",
            SuggestedStartLocation = start,
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("SysEx files") { Patterns = new[] { "*.syx" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*" } },
            },
        });
        // A dismissed picker returns an empty list, and nothing is restored.
        if (picked.Count > 0)
            await Restore(picked[0].Path.LocalPath);
    }

    private async Task Restore(string path)
    {
        // Only an open MIDI port is checked here, since a restore writes and expects no reply.
        if (!host.Midi.IsOpen)
        {
            status.Text = "Choose the INTEGRA-7 for MIDI Out first (Sound Module panel).";
            return;
        }
        List<StudioSetBackup.Block> blocks;
        try
        {
            blocks = StudioSetBackup.ParseSyx(path);
        }
        catch (Exception ex)
        {
            status.Text = "Could not read the file: " + ex.Message;
            return;
        }
        // An empty list means no Studio Set data was found in the file; nothing has been sent at
        // this point.
        if (blocks.Count == 0)
        {
            await Dialogs.ShowMessage(this, "Restore", "This file doesn't contain an Integra-7 Studio Set.");
            return;
        }
        byte[]? common = StudioSetBackup.FindBlock(blocks, Integra7Addresses.StudioSetCommon);
        // Falls back to the file name when the file has no common block.
        string name = common is not null ? Integra7Addresses.Ascii(common, 0, 16) : Path.GetFileNameWithoutExtension(path);
        if (!await Dialogs.Confirm(this, "Restore Studio Set",
                "Load \"" + name + "\" into the current Studio Set?\n\nThis replaces the Studio Set that is loaded on the Integra-7 now (unsaved edits are lost). It is NOT stored until you WRITE it on the Integra-7 (hold SHIFT, press EDIT, STUDIO SET WRITE) to the number you want.",
                "Restore", "Cancel"))
            return;

        busy = true;
        int sent = 0;
        string? error = null;
        try
        {
            foreach (var block in blocks)
            {
                // Each block is written whole from offset 0 at its own address. A non-null string
                // is an error and stops the loop, so sent counts only the blocks written before
                // it.
                error = link.Write(block.Address, 0, block.Data);
                if (error is not null)
                    break;
                sent++;
                await Task.Delay(10);   // brief breath for the Integra-7's MIDI buffer
            }
        }
        finally
        {
            busy = false;
        }
        status.Text = error is not null
            ? "Restore stopped after " + sent + " blocks: " + error
            : "\"" + name + "\" loaded into the current Studio Set. WRITE it on the Integra-7 to keep it.";
        // Parts are reloaded so the app shows what the restore just changed in the current Studio
        // Set.
        host.RefreshParts();
    }

    private sealed record BackupItem(string Path, string SetName, string Backup, DateTime Saved)
    {
        /// <summary>
        /// The ListBox shows items through this text: the set name, the backup label ("(single)" or
        /// the run folder), and the file's last write time to the minute.
        /// </summary>
        public override string ToString() => SetName + "   -   " + Backup + "   -   " + Saved.ToString("yyyy-MM-dd HH:mm");
    }
}
