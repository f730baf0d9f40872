/*
 * Headless UI tests for tone previews: a list row's ▶, preview on select, Play Entire List, Sound
 * Banks and Single Patch. Each test drives the main window through the Ui helpers and records
 * where the emulated module's received list stands. It then compares the MIDI bytes sent after
 * that point with what the preview settings call for. The helpers below read note-ons and All
 * Notes Off for a 1-based channel out of those raw messages.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Integra7Control.App.Views;
using Integra7Control.Core.Settings;

namespace Integra7Control.Tests;

/// <summary>Previews, Play Entire List, Single Patch and Sound Banks.</summary>
public class PreviewJobsTests
{
    /// <summary>
    /// Makes previews short: four scale notes 20 apart. Play Entire List and Play All then finish
    /// within the wait times the tests use.
    /// </summary>
    private static void QuickScale(WorkbenchSettings s)
    {
        s.PreviewMode = WorkbenchSettings.PreviewModeScale;
        s.PreviewNotes = 4;
        s.PreviewDelay = 20;
    }

    /// <summary>The ▶ button on the list row of the tone with this name.</summary>
    private static Button Play(MainWindow w, string name) => w.ToneList.GetVisualDescendants().OfType<Button>()
        .First(b => b.Classes.Contains("play") && b.DataContext is ToneRow r && r.Tone.Name == name);

    /// <summary>
    /// Returns the key of each note-on on a 1-based channel, in the order sent. Channel 3 gives
    /// status 0x90 | 2 = 0x92. A note-on with velocity 0 acts as a note-off, so it is left out.
    /// </summary>
    private static List<int> NotesOn(List<byte[]> sent, int channel) =>
        sent.Where(b => b[0] == (0x90 | (channel - 1)) && b[2] > 0).Select(b => (int)b[1]).ToList();

    /// <summary>
    /// Looks for the standard All Notes Off message, Control Change 123 with value 0, on the
    /// channel. Channel 1 gives B0 7B 00.
    /// </summary>
    private static bool AllNotesOff(List<byte[]> sent, int channel) =>
        sent.Any(b => b.SequenceEqual(new byte[] { (byte)(0xB0 | (channel - 1)), 123, 0 }));

    /// <summary>
    /// Changes in the Preview Options window are saved to the settings file at once. The test reads
    /// them back without closing the window, then reuses the same window later to switch the mode.
    /// </summary>
    [AvaloniaFact]
    public async Task Row_play_previews_the_chosen_scale_on_the_Part_channel_and_play_again_stops_the_phrase()
    {
        var w = await Ui.StartAsync();
        // Index 2 is the third entry, so the preview goes out with status nibble 2 (0xC2, 0x92).
        w.PartBox.SelectedIndex = 2; // channel 3
        Ui.Click(w, "Preview Options");
        var options = Assert.Single(Ui.Open<PreviewOptionsWindow>(w));
        Ui.All<RadioButton>(options)[1].IsChecked = true; // notes up a scale
        var numbers = Ui.All<NumericUpDown>(options);
        numbers[2].Value = 4;
        numbers[3].Value = 20;
        var saved = WorkbenchSettings.Load(out _);
        // The mode is stored as 0 for the second radio button, with 4 notes and a delay of 20.
        Assert.Equal((0, 4, 20), (saved.PreviewMode, saved.PreviewNotes, saved.PreviewDelay));

        await Ui.SearchAsync(w, "Full Grand 1");
        // Only messages sent after this count belong to this preview.
        int from = Ui.Module.Received.Count;
        Ui.Click(Play(w, "Full Grand 1"));
        // IsPreviewing goes true as soon as the click returns. The wait below ends when the scale
        // has played out.
        Assert.True(w.IsPreviewing);
        await Ui.UntilAsync(() => !w.IsPreviewing);
        var sent = Ui.Since(from);
        // The program change must come before the notes. First finds the first 0xC2 message, and
        // its program number 0 selects the tone.
        Assert.Equal(new byte[] { 0xC2, 0 }, sent.First(b => b[0] == 0xC2)); // the tone first, on channel 3
        // A setting of 4 notes yields five note-ons, rising by semitone from 58.
        Assert.Equal([58, 59, 60, 61, 62], NotesOn(sent, 3));

        Ui.All<RadioButton>(options)[0].IsChecked = true; // the phrase lasts ~3 s: stop it
        from = Ui.Module.Received.Count;
        Ui.Click(Play(w, "Full Grand 1"));
        // Waits for the phrase to start sounding, so the second click stops a phrase that is
        // playing instead of starting another.
        await Ui.UntilAsync(() => NotesOn(Ui.Since(from), 3).Count > 0);
        Ui.Click(Play(w, "Full Grand 1"));
        await Ui.UntilAsync(() => !w.IsPreviewing);
        // Stopping a preview ends with All Notes Off on the Part channel.
        Assert.True(AllNotesOff(Ui.Since(from), 3));
        // Picking the phrase radio button saved that mode too.
        Assert.Equal(WorkbenchSettings.PreviewModePhrase, WorkbenchSettings.Load(out _).PreviewMode);
    }

    /// <summary>
    /// Runs in two stages. A user file preview plays once to its end. Then the loop mode plays and
    /// is stopped, once for a piano tone and once for a drum kit.
    /// </summary>
    [AvaloniaFact]
    public async Task Own_file_piano_loop_and_drum_loop_for_a_kit_play_on_the_Part_channel()
    {
        // A small file: one note (70) on channel 5, 1/4 s long.
        string file = Path.Combine(Path.GetTempPath(), "preview-own-" + Environment.ProcessId + ".mid");
        // File name includes the process id so parallel test processes don't share a file.
        File.WriteAllBytes(file, [0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 0, 96,
            0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 12, 0, 0x94, 70, 100, 48, 0x84, 70, 0, 0, 0xFF, 0x2F, 0]);
        // StartWithAsync edits the settings before the window opens, so the first preview already
        // uses the file.
        var w = await Ui.StartWithAsync(s => { s.PreviewMode = WorkbenchSettings.PreviewModeUserFile; s.PreviewUserFile = file; });

        await Ui.SearchAsync(w, "Full Grand 1");
        int from = Ui.Module.Received.Count;
        Ui.Click(Play(w, "Full Grand 1"));
        await Ui.UntilAsync(() => !w.IsPreviewing);
        // The file's note is heard on the Part channel, channel 1, not on the channel written in
        // the file.
        Assert.Equal([70], NotesOn(Ui.Since(from), 1));

        Ui.Click(w, "Preview Options");
        var radios = Ui.All<RadioButton>(Assert.Single(Ui.Open<PreviewOptionsWindow>(w)));
        radios[2].IsChecked = true; // the piano loop; a drum kit takes the drum loop
        // Each pair is a tone and the first note its loop must play. The kit must start the drum
        // loop on 49, the piano its loop on 72.
        foreach (var (name, firstNote) in new[] { ("Full Grand 1", 72), ("Pop Kit 1", 49) })
        {
            await Ui.SearchAsync(w, name);
            from = Ui.Module.Received.Count;
            Ui.Click(Play(w, name));
            // The loops run until stopped, so the test waits only for their first note before the
            // second click.
            await Ui.UntilAsync(() => NotesOn(Ui.Since(from), 1).Count > 0);
            Assert.Equal(firstNote, NotesOn(Ui.Since(from), 1)[0]);
            Ui.Click(Play(w, name));
            await Ui.UntilAsync(() => !w.IsPreviewing);
            Assert.True(AllNotesOff(Ui.Since(from), 1));
        }
    }

    [AvaloniaFact]
    public async Task Own_file_that_cannot_be_read_says_so()
    {
        // The path doesn't exist. The preview must end on its own and report the file by its name
        // alone.
        var w = await Ui.StartWithAsync(s => { s.PreviewMode = WorkbenchSettings.PreviewModeUserFile; s.PreviewUserFile = "/nowhere/gone.mid"; });
        await Ui.SearchAsync(w, "Full Grand 1");
        Ui.Click(Play(w, "Full Grand 1"));
        await Ui.UntilAsync(() => !w.IsPreviewing);
        // The status line begins with the short file name, not the full path.
        Assert.StartsWith("Could not read gone.mid", w.StatusText.Text);
    }

    [AvaloniaFact]
    public async Task Preview_on_select_plays_the_chosen_tone_and_space_stops_it()
    {
        var w = await Ui.StartAsync();
        // Ticking the box saves PreviewOnSelect at once.
        w.PreviewOnSelectBox.IsChecked = true;
        Assert.True(WorkbenchSettings.Load(out _).PreviewOnSelect);
        await Ui.SearchAsync(w, "Full Grand 1");
        int from = Ui.Module.Received.Count;
        // Setting SelectedIndex directly stands in for a keyboard selection. That alone must start
        // a preview.
        w.ToneList.SelectedIndex = 0; // by keyboard
        await Ui.UntilAsync(() => NotesOn(Ui.Since(from), 1).Count > 0);
        // Space, raised as a KeyDown on the list, stops the preview that is running.
        w.ToneList.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Space });
        await Ui.UntilAsync(() => !w.IsPreviewing);
        Assert.True(AllNotesOff(Ui.Since(from), 1));
    }

    [AvaloniaFact]
    public async Task Play_entire_list_sends_and_previews_each_tone_and_the_button_stops_it()
    {
        // The delay of 60 makes each tone's scale last long enough to be stopped after its first
        // note, in the second half of the test.
        var w = await Ui.StartWithAsync(s => { QuickScale(s); s.PreviewDelay = 60; });
        await Ui.SearchAsync(w, "Full Grand");
        int from = Ui.Module.Received.Count;
        Ui.Click(w, "Play Entire List");
        // The search for "Full Grand" lists two tones. The job is done when both program changes
        // on channel 1 have gone out and no preview is running.
        await Ui.UntilAsync(() => Ui.Since(from).Count(b => b[0] == 0xC0) == 2 && !w.IsPreviewing);
        var sent = Ui.Since(from);
        // The tones go out in list order, as programs 0 then 1.
        Assert.Equal([0, 1], sent.Where(b => b[0] == 0xC0).Select(b => (int)b[1]));
        // Splits the log at the second tone's program change, so each tone's notes can be counted
        // apart.
        int second = sent.FindIndex(b => b.SequenceEqual(new byte[] { 0xC0, 1 }));
        // Five notes per tone: the four-note scale gives five note-ons, as in the first test.
        Assert.Equal(5, NotesOn(sent[..second], 1).Count);
        Assert.Equal(5, NotesOn(sent[second..], 1).Count);

        from = Ui.Module.Received.Count;
        Ui.Click(w, "Play Entire List");
        await Ui.UntilAsync(() => NotesOn(Ui.Since(from), 1).Count > 0);
        Ui.Click(w, "Play Entire List");
        // Waits 600 with no condition, long enough for a second tone to have started if stopping
        // had failed.
        await Ui.IdleAsync(600);
        Assert.False(w.IsPreviewing);
        Assert.True(AllNotesOff(Ui.Since(from), 1));
        // A single program change shows the list stopped during the first tone.
        Assert.Single(Ui.Since(from), b => b[0] == 0xC0); // the second tone never came
    }

    /// <summary>
    /// Finds a bank's row in the Sound Banks window by the TextBlock showing its MSB:LSB label.
    /// </summary>
    private static Grid BankRow(SoundBanksWindow banks, string bank) => Ui.All<Grid>(banks)
        .First(g => g.Children.OfType<TextBlock>().Any(t => t.Text == bank));

    [AvaloniaFact]
    public async Task Sound_banks_show_lists_one_bank_and_play_all_plays_it()
    {
        // QuickScale makes each tone's preview five notes, so a whole bank plays out quickly.
        var w = await Ui.StartWithAsync(QuickScale);
        Ui.Click(w, "Sound Banks");
        var banks = Assert.Single(Ui.Open<SoundBanksWindow>(w));
        Ui.Click(BankRow(banks, "86:64"), "Show");
        Assert.StartsWith("Bank 86:64", w.ListTitle.Text);
        // Show loads only that bank's tones into the main list, four for 86:64.
        Assert.Equal(4, w.ToneList.ItemCount);

        int from = Ui.Module.Received.Count;
        // The 88:64 bank is started only so that the 86:64 Play All must take its place.
        Ui.Click(BankRow(banks, "88:64"), "Play All"); // a bank that is playing gives way to the next Play All
        await Ui.UntilAsync(() => NotesOn(Ui.Since(from), 1).Count > 0);
        from = Ui.Module.Received.Count;
        Ui.Click(BankRow(banks, "86:64"), "Play All");
        // Four program changes on channel 1 and no preview running mean the 86:64 bank has played
        // through.
        await Ui.UntilAsync(() => Ui.Since(from).Count(b => b[0] == 0xC0) == 4 && !w.IsPreviewing);
        // Extra idle time lets any late message from the stopped 88:64 job arrive before the log
        // is checked.
        await Ui.IdleAsync(300);
        var sent = Ui.Since(from);
        Assert.Equal([0, 1, 2, 3], sent.Where(b => b[0] == 0xC0).Select(b => (int)b[1]));
        // Bank select MSB (CC 0) carries the bank's first number. Only 86 may appear, so nothing
        // from 88:64 went out after the restart.
        Assert.Contains(new byte[] { 0xB0, 0, 86 }, sent);
        Assert.DoesNotContain(new byte[] { 0xB0, 0, 88 }, sent);
        // 20 note-ons are 4 tones times the 5 notes of QuickScale.
        Assert.Equal(20, NotesOn(sent, 1).Count);

        // A bank whose expansion is in no slot can't be played.
        Assert.False(Ui.Button(BankRow(banks, "93:1"), "Play All").IsEnabled);
    }

    /// <summary>
    /// Send, Play and Save in the Single Patch window, then a Save that must be refused for a
    /// Studio Set bank.
    /// </summary>
    [AvaloniaFact]
    public async Task Single_patch_sends_plays_and_saves_the_entered_patch_but_not_a_studio_set()
    {
        var w = await Ui.StartWithAsync(QuickScale);
        Ui.Click(w, "Single Patch");
        var single = Assert.Single(Ui.Open<SinglePatchWindow>(w));
        var boxes = Ui.All<NumericUpDown>(single);
        // The boxes are MSB, LSB and patch number, in that order.
        boxes[0].Value = 87; boxes[1].Value = 64; boxes[2].Value = 5; // Stage EP

        int from = Ui.Module.Received.Count;
        Ui.Click(single, "Send");
        // Send is bank select MSB (CC 0), bank select LSB (CC 32), then a program change. Patch 5
        // goes out as program 4, one less. SysEx messages (0xF0) are left out of the comparison.
        Assert.Equal([[0xB0, 0, 87], [0xB0, 32, 64], [0xC0, 4]], Ui.Since(from).Where(b => b[0] != 0xF0));
        // Send alone plays nothing.
        Assert.Empty(NotesOn(Ui.Since(from), 1));

        Ui.Click(single, "Play");
        await Ui.UntilAsync(() => !w.IsPreviewing);
        // from is not reset, so the count includes Send, which had no notes. All five are from
        // Play.
        Assert.Equal(5, NotesOn(Ui.Since(from), 1).Count);

        Ui.Click(single, "Save");
        var prompt = await Ui.DialogAsync(w, "Name the Patch");
        Ui.All<TextBox>(prompt).Single().Text = "My EP";
        Ui.Click(prompt, "OK");
        // Saving happens after the name prompt closes, so the test polls the settings file.
        await Ui.UntilAsync(() => WorkbenchSettings.Load(out _).SavedPatches.Any(p => p.Name == "My EP"));
        var patch = WorkbenchSettings.Load(out _).SavedPatches.Single();
        // The patch is saved with the numbers as entered, 5 and not 4.
        Assert.Equal((87, 64, 5), (patch.Msb, patch.Lsb, patch.Patch));

        // MSB 85 is the bank the main window uses for Studio Sets on channel 16, and Save must
        // turn it down.
        boxes[0].Value = 85; boxes[1].Value = 0; boxes[2].Value = 1; // a Studio Set
        Ui.Click(single, "Save");
        await Ui.IdleAsync();
        Assert.Contains(Ui.All<TextBlock>(single), t => t.Text == "Studio Sets can't be saved as patches.");
        // The refusal is shown in the window itself, and no name prompt opens.
        Assert.DoesNotContain(Ui.Open<Window>(w), x => x.Title == "Name the Patch");
    }
}
