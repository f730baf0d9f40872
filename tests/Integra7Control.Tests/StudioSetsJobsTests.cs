/*
 * Headless tests for the User Studio Sets and Backup & Restore windows, run against the emulated
 * module. User sets are renumbered, named, copied, renamed, selected and deleted. The name bytes
 * are read back from the module's memory at each step. A copy counts as kept only after the
 * module's WRITE is simulated. Backups go to files under the test home folder, are listed and
 * previewed, and are restored into the current set. One plain test checks the .syx reader and
 * writer with no window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Integra7Control.App.Views;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;

namespace Integra7Control.Tests;

public class StudioSetsJobsTests
{
    /// <summary>
    /// Address of the current Studio Set's name. Reads take 16 bytes from here.
    /// </summary>
    private static readonly byte[] Name = [0x18, 0x00, 0x00, 0x00];

    [AvaloniaFact]
    public async Task User_Studio_Sets_first_number_read_names_copy_rename_select_and_delete()
    {
        var w = await Ui.StartAsync();
        Ui.FrontPanelName(21, "Live Set");
        Ui.FrontPanelName(23, "User 4");
        var u = await OpenUserSets(w);

        // First number: USER1 moves to Studio Set 20 and is remembered.
        Ui.All<NumericUpDown>(u).Single().Value = 20;
        await Ui.IdleAsync();
        // The first number is saved as soon as it changes, without a button.
        Assert.Equal(20, WorkbenchSettings.Load(out _).UserStudioSetFirst);

        // Read Names: sets 20-27 are selected in turn; a named set is in use, INIT STUDIO and USERn are not.
        Ui.Click(u, "Read Names");
        await Ui.AnswerAsync(u, "Read");
        // Reading eight sets in turn takes longer, so this wait is given 20000.
        await Ui.UntilAsync(() => Status(u) == "Names read from the Integra-7.", 20000);
        var saved = WorkbenchSettings.Load(out _);
        // Only USER2, set 21 "Live Set", is in use. USER1 has its default name, set 22 has INIT
        // STUDIO and set 23 has "User 4", a USERn name, so none of these count.
        Assert.Equal([false, true, false, false], saved.UserStudioSets.Take(4).Select(s => s.Defined));
        Assert.Equal("Live Set", saved.StudioSetNames[20]);

        // Copy Studio Set 2 into USER1 as "My Set": OK without WRITE on the module is caught...
        Ui.All<ComboBox>(u).Single().SelectedIndex = 1;
        Ui.All<TextBox>(u).Single().Text = "My Set";
        Ui.Click(u, "Copy to User Set");
        // Two OKs: the first confirms the copy, the second closes the message about writing on the
        // module.
        await Ui.AnswerAsync(u, "OK");
        await Ui.AnswerAsync(u, "OK");
        await Ui.UntilAsync(() => Status(u).Contains("wasn't saved"));
        // No WRITE was done, so the check fails and USER1 stays unused.
        Assert.False(WorkbenchSettings.Load(out _).UserStudioSets[0].Defined);
        // ...and after the user WRITEs it on the module the window checks it and keeps it.
        Ui.Click(u, "Copy to User Set");
        // Waits for the dialog that asks for the WRITE. The simulated WRITE must come before its
        // OK.
        await Ui.DialogAsync(u);
        FrontPanelWrite(20);
        await Ui.AnswerAsync(u, "OK");
        await Ui.UntilAsync(() => Status(u).Contains("saved and checked"));
        saved = WorkbenchSettings.Load(out _);
        Assert.True(saved.UserStudioSets[0].Defined);
        Assert.Equal("My Set", saved.UserStudioSets[0].Name);

        // Rename it.
        Ui.All<TextBox>(u).Single().Text = "Renamed";
        Ui.Click(u, "Rename");
        await Ui.AnswerAsync(u, "OK");
        await Ui.UntilAsync(() => Status(u).EndsWith("is \"Renamed\"."));
        // Rename changes the name in the current set's memory on the module.
        Assert.Equal("Renamed", Ascii(Ui.Module.Read(Name, 16)));
        Assert.Equal("Renamed", WorkbenchSettings.Load(out _).UserStudioSets[0].Name);

        // Select for Editing: the module is on Studio Set 20 and the window closes with the message.
        Ui.Click(u, "Select for Editing");
        await Ui.UntilAsync(() => Ui.Open<UserStudioSetsWindow>(w).Count == 0);
        // Set 20 is selected as bank 85:0 with program 19, one less than the number.
        Assert.Equal([0x55, 0x00, 19], Ui.Module.Read([0x01, 0x00, 0x00, 0x04], 3));
        Assert.Contains("USER1 (\"Renamed\", Studio Set 20) selected", w.StatusText.Text);

        // Delete: USER1 is empty again and Studio Set 20 is named USER1.
        u = await OpenUserSets(w);
        Ui.Click(u, "Delete");
        await Ui.AnswerAsync(u, "Delete");
        await Ui.AnswerAsync(u, "OK");
        await Ui.UntilAsync(() => Status(u).Contains("USER1 deleted"));
        Assert.False(WorkbenchSettings.Load(out _).UserStudioSets[0].Defined);
        // Delete puts the default name USER1 back into the name area.
        Assert.Equal("USER1", Ascii(Ui.Module.Read(Name, 16)));
    }

    [AvaloniaFact]
    public async Task User_Studio_Sets_without_MIDI_In_says_so_and_reads_nothing()
    {
        var w = await Ui.StartAsync();
        w.InBox.SelectedItem = "(none)";
        await Ui.IdleAsync();
        var u = await OpenUserSets(w);
        var before = Ui.Module.Received.Count;
        Ui.Click(u, "Read Names");
        // The first message says MIDI In is missing. After OK nothing has been sent.
        Assert.Contains("MIDI In", Ui.All<TextBlock>(await Ui.DialogAsync(u)).First().Text);
        await Ui.AnswerAsync(u, "OK");
        Assert.Equal(before, Ui.Module.Received.Count);
    }

    [AvaloniaFact]
    public async Task Backup_Restore_saves_the_current_set_and_the_ticked_sets_lists_previews_and_restores()
    {
        var w = await Ui.StartAsync();
        var folder = Path.Combine(TestSetup.Home, "Backups");
        ((IStudioSetHost)w).Settings.BackupFolder = folder;
        Ui.FrontPanelName(3, "Strings 3");
        Ui.Click(w, "Backup & Restore");
        var b = await Ui.DialogAsync<BackupRestoreWindow>(w);

        // The current set, as one .syx of 53 DT1 blocks.
        Ui.Click(b, "Back Up Current Studio Set");
        await Ui.UntilAsync(() => Status(b).StartsWith("Saved"));
        var single = Assert.Single(Directory.GetFiles(folder, "*.syx"));
        // ParseSyx gives one block per DT1 message in the file.
        Assert.Equal(53, StudioSetBackup.ParseSyx(single).Count);

        // Studio Sets 2 and 3 ticked: into a dated folder, then back to Studio Set 1.
        Ui.Click(b, "None");
        var boxes = Ui.All<CheckBox>(b);
        // Boxes 1 and 2 are Studio Sets 2 and 3.
        boxes[1].IsChecked = boxes[2].IsChecked = true;
        Ui.Click(b, "Back Up Selected");
        await Ui.AnswerAsync(b, "Back Up");
        await Ui.UntilAsync(() => Status(b).StartsWith("Saved 2 Studio Sets"), 20000);
        var run = Assert.Single(Directory.GetDirectories(folder, "Backup *"));
        // Files are named by two-digit set number and the set's name.
        Assert.Equal(["02 - INIT STUDIO.syx", "03 - Strings 3.syx"], Directory.GetFiles(run).Select(Path.GetFileName).Order());
        // After the run the module is back on program 0, Studio Set 1.
        Assert.Equal([0x55, 0x00, 0], Ui.Module.Read([0x01, 0x00, 0x00, 0x04], 3));

        // Listed and previewed; restoring sends the blocks back into the current set.
        var list = Ui.All<ListBox>(b).Single();
        // The list shows three entries: the single backup and the two from the run folder.
        Assert.Equal(3, list.ItemCount);
        list.SelectedItem = list.Items.Cast<object>().Single(i => i.ToString()!.StartsWith("03 - Strings 3"));
        // Choosing a file shows its set name and block count before it is restored.
        Assert.StartsWith("Studio Set: Strings 3   (53 blocks)", Ui.All<TextBlock>(b).Single(t => t.Text?.StartsWith("Studio Set:") == true).Text);
        Ui.Click(b, "Restore Selected");
        await Ui.AnswerAsync(b, "Restore");
        await Ui.UntilAsync(() => Status(b).Contains("loaded into the current Studio Set"));
        // The restored name is in the current set's memory.
        Assert.Equal("Strings 3", Ascii(Ui.Module.Read(Name, 16)));
    }

    [Fact]
    public void Backup_files_keep_only_the_Studio_Set_blocks_without_their_checksums()
    {
        var file = Path.Combine(Path.GetTempPath(), "sets-" + Environment.ProcessId + ".syx");
        // Three messages go in: one that isn't DT1 and two DT1 blocks at different addresses.
        StudioSetBackup.WriteSyx(file, [
            [0xF0, 0x7E, 0x10, 0x06, 0x02, 0x41, 0x64, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xF7],
            StudioSetBackup.BuildDT1(0x10, [0x01, 0x00, 0x00, 0x04], [0x55, 0x00, 0x02]),
            StudioSetBackup.BuildDT1(0x10, [0x18, 0x00, 0x20, 0x00], [0x00, 0x01, 0x7F])]);
        // Only the block at 18 00 20 00 comes back. Its data is the three bytes given, with no
        // checksum.
        var block = Assert.Single(StudioSetBackup.ParseSyx(file));
        File.Delete(file);
        Assert.Equal([0x18, 0x00, 0x20, 0x00], block.Address);
        Assert.Equal([0x00, 0x01, 0x7F], block.Data);
    }

    [AvaloniaFact]
    public async Task Backup_with_nothing_ticked_says_so_and_selects_nothing()
    {
        var w = await Ui.StartAsync();
        ((IStudioSetHost)w).Settings.BackupFolder = Path.Combine(TestSetup.Home, "Backups");
        Ui.Click(w, "Backup & Restore");
        var b = await Ui.DialogAsync<BackupRestoreWindow>(w);
        var before = Ui.Module.Received.Count;
        Ui.Click(b, "None");
        Ui.Click(b, "Back Up Selected");
        await Ui.IdleAsync();
        Assert.Equal("Tick at least one Studio Set.", Status(b));
        // Nothing is sent and no dialog opens when no set is ticked.
        Assert.Equal(before, Ui.Module.Received.Count);
        Assert.Empty(Ui.Open<Window>(b));
    }

    // ------------------------------------------------------------------ helpers

    private static Task<UserStudioSetsWindow> OpenUserSets(MainWindow w)
    {
        Ui.Click(w, "User Studio Sets");
        return Ui.DialogAsync<UserStudioSetsWindow>(w);
    }

    /// <summary>The window's status line: the last wrapping TextBlock before Close.</summary>
    private static string Status(Window owner) =>
        Ui.All<TextBlock>(owner).Last(t => t.TextWrapping == Avalonia.Media.TextWrapping.Wrap).Text ?? "";

    /// <summary>
    /// Turns name bytes into text through the app's own Integra7Addresses.Ascii.
    /// </summary>
    private static string Ascii(byte[] b) => Integra7Addresses.Ascii(b, 0, b.Length);

    /// <summary>STUDIO SET WRITE on the module: the edited name is stored under Studio Set n.</summary>
    private static void FrontPanelWrite(int number) => Ui.FrontPanelName(number, Ascii(Ui.Module.Read(Name, 16)));
}
