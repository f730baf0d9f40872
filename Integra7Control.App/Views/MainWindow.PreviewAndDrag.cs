using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using static Integra7Control.App.Controls.CategoryGrid;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;

namespace Integra7Control.App.Views;

/// <summary>
/// The main window: the sound list and the 16 Studio Set parts. Putting a tone on a part writes its
/// tone number into the Studio Set part (byte 6, in three 7-bit values) and then verifies the write by
/// reading it back; when that can't be confirmed it falls back to Bank Select + Program Change.
/// </summary>
public partial class MainWindow : Window, IStudioSetHost
{
    // ================================================================= parts

    /// <summary>
    /// Row click: toggle preview of part <paramref name="p"/> on its own MIDI channel. A preview of
    /// the same part that's sounding stops.
    /// </summary>
    private async Task TogglePartPreviewAsync(int p)
    {
        // A second click on the part that is sounding stops it. Any other preview, including a
        // tone preview, is replaced by this part's preview.
        if (IsPreviewing && playingKey == PartPlayKey(p))
        {
            await StopPreviewAsync();
            SetStatus("Preview stopped.");
            return;
        }
        if (!midi.IsOpen)
        {
            SetStatus("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.", sticky: true);
            return;
        }
        var info = parts[p];
        // Only a part that has been read can be known to have its receive switch off. An unread
        // part is still tried.
        if (info.Read && !info.ReceiveOn)
        {
            SetStatus($"Part {p + 1}'s receive switch is off, so it won't play.");
            return;
        }
        // not read yet: try the part on its own channel anyway
        int ch = info.Read ? info.Channel : p + 1;
        bool drum = false;
        if (info.Read)
        {
            // Drum kits can only be recognised from a tone that has been read. An unread part
            // always previews as a non-drum sound.
            int i = soundList.FindTone(info.Msb, info.Lsb, info.Patch);
            drum = i >= 0 && soundList.Tones[i].IsDrumKit;
        }
        // Preview Options pops up beside the window while the part sounds
        OpenPreviewOptionsBeside();
        SetStatus($"Playing part {p + 1}{(info.Read && info.ToneName.Length > 0 ? $" ({info.ToneName})" : "")} on channel {ch}{(info.Read ? "." : " (parts not read yet).")}");
        await StartPartPreviewAsync(p, ch, drum);
    }

    /// <summary>A part's "Send to Part": sends its tone as Bank Select + Program Change on the part's channel.</summary>
    private void SendPart(int p)
    {
        var info = parts[p];
        // This needs the part's read values, because it re-sends the bank and patch the module
        // already reported.
        if (!info.Read || !info.ReceiveOn)
        {
            SetStatus($"Part {p + 1} hasn't been read yet, or its receive switch is off.");
            return;
        }
        if (!midi.IsOpen)
        {
            SetStatus("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.", sticky: true);
            return;
        }
        // "Send to Part" from here sends a program change - the part already has its tone; changing it is what a Studio Set part assignment is for
        string? error = midi.SendBankAndProgram(info.Channel, info.Msb, info.Lsb, info.Patch);
        SetStatus(error ?? $"Part {p + 1}: {info.ToneName} ({info.Msb}:{info.Lsb}, patch {info.Patch}) sent on channel {info.Channel}.");
    }

    /// <summary>
    /// Drag-and-drop of a tone onto a part: write the tone number into the Studio Set part, verify
    /// by reading it back, else fall back to a Bank Select + Program Change on the part's channel.
    /// </summary>
    private async Task AssignToneToPart(int p, Tone t)
    {
        if (t.IsStudioSet)
        {
            SetStatus("Studio Sets can't be put on a part - use Send to select a Studio Set.");
            return;
        }
        if (!IsPlayable(t))
        {
            SetStatus($"{t.Name} needs an expansion that isn't in one of your 4 expansion slots.");
            return;
        }
        if (!midi.IsOpen)
        {
            SetStatus("No MIDI Out is open - choose the INTEGRA-7 in the Sound Module panel.", sticky: true);
            return;
        }
        // The module holds the patch 0-based, while Tone.Patch is 1-based. For example, patch 1
        // becomes 0 and patch 128 becomes 127. Each value is masked to 7 bits to stay a valid MIDI
        // data byte.
        byte[] tone = { (byte)(t.Msb & 0x7F), (byte)(t.Lsb & 0x7F), (byte)((t.Patch - 1) & 0x7F) };
        // The readback below compares bytes 6 to 8 of the part. That only matches if this write
        // lands at byte 6 of StudioSetPart(p).
        string? error = midi.WriteData(Integra7Midi.Offset(Integra7Addresses.StudioSetPart(p), Integra7Addresses.PartBankMsb), tone);
        if (error != null)
        {
            SetStatus($"Could not put the tone on the part: {error}", sticky: true);
            return;
        }
        SetStatus($"Putting {t.Name} on part {p + 1}...");
        // The readback and the fallback both wait for this, so the module has finished the change
        // before either is sent.
        await Task.Delay(400); // let the module work the change in before anything is sent to it
        bool verified = false, verifyTried = false;
        if (midi.IsInputOpen)
        {
            // Nine bytes reach offsets 6 to 8, the three tone bytes just written. The timeout is
            // 600 ms.
            var r = await midi.RequestAsync(Integra7Addresses.StudioSetPart(p), 9, 600);
            // This separates "no reply" from "replied but the values differ" for the status text
            // below. Both cases still fall back.
            verifyTried = r.Data != null; // a reply arrived: the part settings can be read back
            verified = r.Data is { Length: >= 9 } && r.Data[6] == tone[0] && r.Data[7] == tone[1] && r.Data[8] == tone[2];
        }
        // The same channel rule as the preview: the read channel, or p + 1 when the part hasn't
        // been read.
        int channel = parts[p].Read ? parts[p].Channel : p + 1;
        if (verified)
            SetStatus($"{t.Name} ({t.BankText}, patch {t.Patch}) put on part {p + 1}.");
        else
        {
            // Bank Select + Program Change as the fallback
            midi.SendBankAndProgram(channel, t.Msb, t.Lsb, t.Patch);
            SetStatus($"{t.Name} sent to part {p + 1} as a program change on channel {channel}{(verifyTried ? " (the part didn't take the SysEx change)" : " (couldn't check the part - no MIDI In reply)")}.");
        }
        AddToRecent(t.Key);
        // This runs on success and on fallback alike, so the part row shows what the module
        // actually holds.
        ScheduleReadParts(300); // read the part values back
    }

    // ----------------------------------------------------------- press / drag routing

    /// <summary>A press on a tone row (not on a button in it): remember the row and the point - the start
    /// of a click or of a drag onto a part.</summary>
    private void OnTonePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        // Presses on the row's own buttons must not start a click or a drag. Those buttons handle
        // themselves.
        if (e.Source is Visual v && v.FindAncestorOfType<Button>(true) != null)
            return; // the preview / Send-to-part button on the row itself
        pressRow = (e.Source as Avalonia.StyledElement)?.DataContext as ToneRow;
        // This is taken at press time, so the release can tell a click on an already-selected row
        // from the click that selected it.
        pressRowWasSelected = pressRow?.IsSelected == true;
        pressPoint = e.GetPosition(this);
        pointerDownOnList = true;
        pendingSendRow = null;
        dragging = false;
    }

    /// <summary>The window is the common move/up target while dragging: move follows the pointer; release drops
    /// the dragged tone onto a part.
    /// </summary>
    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        if (pressPoint is not { } p || pressRow == null)
            return;
        var pos = e.GetPosition(this);
        if (!dragging)
        {
            // The pointer must move 6 units (window coordinates) on either axis before a press
            // becomes a drag. Smaller jitter stays a click.
            if (Math.Abs(pos.X - p.X) < 6 && Math.Abs(pos.Y - p.Y) < 6)
                return;
            // Studio Sets never start a drag, because AssignToneToPart would refuse them anyway.
            if (pressRow.Tone.IsStudioSet)
                return;
            dragging = true;
            DragGhostText.Text = $"♪  {pressRow.Tone.Name}   → drop on a part";
            DragGhost.IsVisible = true;
            SetStatus($"Drop \"{pressRow.Tone.Name}\" on one of the 16 parts to put it there.");
        }
        // The ghost is offset from the pointer. PartAt uses the pointer position, not hit testing,
        // so the ghost never blocks the drop.
        Canvas.SetLeft(DragGhost, pos.X + 16);
        Canvas.SetTop(DragGhost, pos.Y + 8);
        int over = PartAt(pos);
        // Part rows are only repainted when the highlighted part changes, not on every move.
        if (over != dropHighlight)
        {
            dropHighlight = over;
            RefreshPartRows();
        }
    }

    private async void OnWindowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (pressPoint == null)
            return;
        // Everything the release needs is copied out first, because EndPress clears these fields.
        var row = pressRow;
        bool wasDragging = dragging;
        bool wasSelected = pressRowWasSelected;
        var sendRow = pendingSendRow;
        // The drop target is taken at the release point, before the ghost and highlight are
        // cleared.
        int dropPart = wasDragging ? PartAt(e.GetPosition(this)) : -1;
        EndPress();
        if (wasDragging)
        {
            if (dropPart >= 0 && row != null)
                await AssignToneToPart(dropPart, row.Tone);
            else
                SetStatus("Drop the tone on one of the 16 parts to put it there.");
            return;
        }
        if (!settings.SendOnSelect)
            return; // a plain click only selects
        if (sendRow != null)
            ChooseTone(sendRow.Tone);
        else if (wasSelected && row != null && !(IsPreviewing && playingKey == row.Tone.Key))
            ChooseTone(row.Tone); // click on the already-selected tone: re-send, unless it is already sounding
    }

    /// <summary>Ends a press or a drag: hides the drag ghost and clears the drop highlight.</summary>
    private void EndPress()
    {
        pressPoint = null;
        pressRow = null;
        pointerDownOnList = false;
        pendingSendRow = null;
        // Only a real drag has a ghost and a highlight to undo, so a plain click doesn't repaint
        // the part rows.
        if (dragging)
        {
            dragging = false;
            DragGhost.IsVisible = false;
            dropHighlight = -1;
            RefreshPartRows();
        }
    }

    /// <summary>Index (0..15) of the part whose drop zone is under <paramref name="posInWindow"/>, or -1 when it's over none.</summary>
    private int PartAt(Point posInWindow)
    {
        for (int p = 0; p < 16; p++)
        {
            var root = partRows[p].Root;
            // TranslatePoint gives null when the row isn't in this window's visual tree. That part
            // is skipped, not matched.
            if (root.TranslatePoint(default, this) is { } top)
            {
                var bounds = new Rect(top, root.Bounds.Size);
                if (bounds.Contains(posInWindow))
                    return p;
            }
        }
        return -1;
    }

    // --------------------------------------------------- Studio Sets (in and out)

    /// <summary>Puts the stored Studio Set names on the Studio Set tones and the drop-down.</summary>
    private void ApplyStudioSetNames()
    {
        for (int n = 1; n <= StudioSetCount; n++)
        {
            // Studio Sets live in the sound list as bank 85:0, patch n.
            int i = soundList.FindTone(85, 0, n);
            if (i >= 0)
            {
                var t = soundList.Tones[i];
                // The sound list's own name is captured only once. Clearing a stored name then
                // restores it, not an earlier custom name.
                if (!soundListStudioSetNames.ContainsKey(n))
                    soundListStudioSetNames[n] = t.Name; // the name the sound list came with
                string stored = settings.StudioSetNames[n - 1];
                t.Name = string.IsNullOrEmpty(stored) ? soundListStudioSetNames[n] : stored;
            }
        }
        if (StudioSetBox?.ItemsSource != null) // only once the combo has been built
            RebuildStudioSetBox();
    }

    /// <summary>The Studio Set combo list, built from the (possibly customised) sound list.</summary>
    private void RebuildStudioSetBox()
    {
        var names = new List<string>();
        for (int n = 1; n <= StudioSetCount; n++)
        {
            int i = soundList.FindTone(85, 0, n);
            names.Add($"{n,2}   {(i >= 0 ? soundList.Tones[i].Name : $"Studio Set {n}")}");
        }
        // The quiet flag keeps OnStudioSetBoxChanged from sending a set because the list was
        // rebuilt. While studioSetShown is 0 the index is -1, which is no selection.
        studioSetBoxQuiet = true;
        StudioSetBox.ItemsSource = names;
        StudioSetBox.SelectedIndex = studioSetShown - 1;
        studioSetBoxQuiet = false;
    }

    /// <summary>Point the big Studio Set box at a set the synth is switching to, without re-sending it.</summary>
    private void SelectStudioSetInBox(int number)
    {
        studioSetShown = number;
        studioSetBoxQuiet = true;
        StudioSetBox.SelectedIndex = number - 1;
        studioSetBoxQuiet = false;
    }

    /// <summary>The big Studio Set box changed (by hand or by SelectStudioSetInBox - which is quiet, so only real user picks land here): send that set.</summary>
    private void OnStudioSetBoxChanged()
    {
        // Index -1, an empty selection, is ignored, as are changes made while initialising.
        if (studioSetBoxQuiet || initialising || StudioSetBox.SelectedIndex < 0)
            return;
        int n = StudioSetBox.SelectedIndex + 1;
        int i = soundList.FindTone(85, 0, n);
        // studioSetShown only moves when the send succeeded, so the box and the title keep
        // matching the module.
        if (i >= 0 && SendTone(soundList.Tones[i]))
        {
            studioSetShown = n;
            StudioSetTitle.Text = $"Studio Set {n} - {soundList.Tones[i].Name}  (loading...)";
        }
    }

    // ----------------------------------------------------------- MIDI: preview player

    public bool IsPreviewing => previewCancel != null;

    /// <summary>Start the preview of tone <paramref name="t"/>: select+send the tone first, then play until stopped, a new selection, or the tone ends.</summary>
    private Task StartPreviewAsync(Tone t, bool fromList = false) =>
        StartPreviewCoreAsync(t.Key, t, settings.PartChannel, t.IsDrumKit, t.IsStudioSet, sendFirst: true, fromList: fromList);

    /// <summary>Play an already-loaded part: just its tone as read from the module, on the part's channel.</summary>
    private Task StartPartPreviewAsync(int p, int channel, bool drum) =>
        StartPreviewCoreAsync(PartPlayKey(p), null, channel, drumKit: drum, studioSet: false, sendFirst: false, fromList: false);

    private static string PartPlayKey(int p) => "part:" + p;

    private async Task StartPreviewCoreAsync(string key, Tone? t, int channel, bool drumKit, bool studioSet, bool sendFirst, bool fromList)
    {
        if (!fromList && playingList)
            await StopListAsync(); // a single preview takes over whatever 'Play Entire List' was doing
        // The old preview loop has fully ended before anything new is sent, so two loops never
        // drive MIDI Out at once.
        await StopPreviewAsync();
        // A failed send returns before previewCancel is set, so nothing is marked as playing.
        if (sendFirst && t != null && !SendTone(t))
            return;
        var cts = new CancellationTokenSource();
        // This is set before the loop starts, so IsPreviewing and StopPreviewAsync see this
        // preview at once.
        previewCancel = cts;
        SetPlaying(key, channel);
        try
        {
            previewTask = RunPreviewAsync(channel, drumKit, studioSet, cts.Token);
            await previewTask;
        }
        finally
        {
            // A newer preview may have replaced previewCancel during the await. Only the owner
            // clears the shared state, but every caller disposes its own source.
            if (previewCancel == cts) // not superseded by a newer preview
            {
                previewCancel = null;
                previewTask = null;
                SetPlaying(null);
                if (!playingList)
                    PreviewProgress.Text = "";
            }
            cts.Dispose();
        }
    }

    private string listPosition = "";

    /// <summary>
    /// Minutes are truncated and seconds padded. For example, 75 s becomes "1:15" and 605 s becomes
    /// "10:05".
    /// </summary>
    private static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:D2}";

    /// <summary>
    /// Stop what's playing and wait for the preview loop to end. Safe to call when nothing is playing.
    /// </summary>
    private async Task StopPreviewAsync()
    {
        var cts = previewCancel;
        var task = previewTask;
        if (cts == null)
            return;
        // The source can already have been disposed by StartPreviewCoreAsync's finally block.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        if (task != null)
        {
            // Awaiting the loop is what lets callers start a new preview straight after this
            // returns.
            try { await task; } catch (Exception) { /* the loop is cancelled; nothing to clean up */ }
        }
    }

    /// <summary>Mark the tone now sounding (null when nothing plays), on that row's button and the part play buttons.</summary>
    private void SetPlaying(string? key, int channel = 0)
    {
        playingKey = key;
        playingChannel = key == null ? 0 : channel;
        UpdateMixerHighlights();
        foreach (var r in rows)
            r.IsPlaying = key != null && r.Tone.Key == key;
        RefreshPartPlayButtons();
    }

    private async Task TogglePreviewAsync(Tone t, bool openOptions = false)
    {
        if (IsPreviewing && playingKey == t.Key)
        {
            if (playingList)
                await StopListAsync(); // the button under the cursor stops the whole list, not just this tone
            else
                await StopPreviewAsync();
            SetStatus("Preview stopped.");
            return;
        }
        if (openOptions) OpenPreviewOptionsBeside();
        await StartPreviewAsync(t);
    }

    /// <summary>
    /// A chosen tone with "Send to Integra-7 on Select" on: play its preview when "Preview Tone on
    /// Select" is also on and no list is playing, else just send it.
    /// </summary>
    private void ChooseTone(Tone t)
    {
        // This is not awaited. The preview keeps running after the click handler returns.
        if (settings.PreviewOnSelect && !playingList)
            StartPreviewAsync(t);
        else
            SendTone(t);
    }

    /// <summary>
    /// Play Entire List / Stop: starts playing the visible list, or stops the list that is playing.
    /// </summary>
    private async void OnPlayAll(object? sender, RoutedEventArgs e)
    {
        if (playingList)
        {
            await StopListAsync();
            SetStatus("Play Entire List stopped.");
            return;
        }
        await PlayListAsync();
    }

    /// <summary>Wait for the sound to load, then play it the way Preview Options say, until it ends or is cancelled.</summary>
    private async Task RunPreviewAsync(int channel, bool drumKit, bool studioSet, CancellationToken cancel)
    {
        // A preview cancelled while the sound is still loading ends quietly, with no notes and no
        // error.
        try { await Task.Delay(studioSet ? StudioSetLoadMs : ToneLoadMs, cancel); }
        catch (TaskCanceledException) { return; }
        var progress = new Progress<MidiPreview.Progress>(p =>
            PreviewProgress.Text = listPosition + Clock(p.Elapsed) + " / " + Clock(p.Total));
        // Drum kits only get the drum loop when the setting asks for it. Otherwise they play like
        // any tone.
        bool drums = drumKit && settings.DrumKitsUseDrumLoop;
        int mode = settings.PreviewMode, velocity = settings.PreviewVelocity, octave = settings.PreviewOctave;
        string? error = null;
        if (mode == WorkbenchSettings.PreviewModePhrase)
            error = await MidiPreview.PlayPhraseAsync(midi, channel, drums, velocity, octave, progress, cancel);
        else if (mode == WorkbenchSettings.PreviewModeScale)
            error = await MidiPreview.PlayScaleAsync(midi, channel, settings.PreviewNotes, settings.PreviewDelay, velocity, octave, progress, cancel);
        else
        {
            // A user file that fails to load gives a null file and sets error. Nothing plays, and
            // the error is shown below.
            var file = mode == WorkbenchSettings.PreviewModeUserFile
                ? MidiPreview.LoadFile(settings.PreviewUserFile, out error)
                : MidiPreview.LoadBuiltIn(mode == WorkbenchSettings.PreviewModePianoLoop && !drums ? MidiPreview.PianoLoop : MidiPreview.DrumLoop);
            if (file != null)
                error = await MidiPreview.PlayFileAsync(midi, file, channel, octave, progress, cancel);
        }
        if (error != null)
            SetStatus(error, sticky: true);
    }

    /// <summary>Play Entire List: each tone of the visible list in turn, selected, sent and previewed, until the end or Stop.</summary>
    private async Task PlayListAsync()
    {
        // This snapshot keeps the order fixed even if the filter changes the visible rows while
        // the list plays.
        var list = rows.ToList();
        playingList = true;
        stopListRequested = false;
        try
        {
            // StopListAsync sets the flag and then stops the current preview. The await below
            // returns and the loop ends.
            for (int i = 0; i < list.Count && !stopListRequested; i++)
            {
                // Selecting the row must not send the tone itself. StartPreviewAsync sends it, and
                // sending twice would reload it.
                suppressSend = true;
                ToneList.SelectedItem = list[i];
                ToneList.ScrollIntoView(list[i]);
                suppressSend = false;
                listPosition = $"{i + 1} of {list.Count}   ";
                await StartPreviewAsync(list[i].Tone, fromList: true);
            }
        }
        finally
        {
            playingList = false;
            listPosition = "";
            PreviewProgress.Text = "";
        }
    }

    private async Task StopListAsync()
    {
        stopListRequested = true;
        await StopPreviewAsync();
    }

    // ----------------------------------------------------------- Preview Options

    private void OnPreviewOptions(object? sender, RoutedEventArgs e) => ShowPreviewOptions();

    /// <summary>Preview Options opened by a preview: placed beside the main window, which keeps the focus.</summary>
    private void OpenPreviewOptionsBeside()
    {
        if (previewOptionsWindow != null)
            return;
        ShowPreviewOptions(beside: true);
        // Posting this after Show gives the focus back to the main window once the new window has
        // taken it.
        Dispatcher.UIThread.Post(() => Activate());
    }

    private void ShowPreviewOptions(bool beside = false)
    {
        if (previewOptionsWindow != null) { previewOptionsWindow.Activate(); return; }
        previewOptionsWindow = new PreviewOptionsWindow(settings, () => SaveSettings());
        previewOptionsWindow.Closed += (_, _) => previewOptionsWindow = null;
        if (beside)
            PlaceBesideMainWindow(previewOptionsWindow);
        previewOptionsWindow.Show(this);
    }

    // ----------------------------------------------------------- browser windows (Sound Banks / Single Patch)

    private void OnSoundBanks(object? sender, RoutedEventArgs e)
    {
        if (soundBanksWindow != null) { soundBanksWindow.Activate(); return; }
        soundBanksWindow = new SoundBanksWindow(soundList, settings,
            onShow: (msb, lsb) => ShowBank(msb, lsb),
            onPlayAll: async (msb, lsb) => // show the bank, then play it
            {
                // Stopping first ends the old list's loop before ShowBank replaces the rows it was
                // playing.
                await StopListAsync(); // a list already playing ends first, or both would play at once
                ShowBank(msb, lsb);
                await PlayListAsync();
            });
        soundBanksWindow.Closed += (_, _) => soundBanksWindow = null;
        soundBanksWindow.Show(this);
    }

    private void OnSinglePatch(object? sender, RoutedEventArgs e)
    {
        if (singlePatchWindow != null) { singlePatchWindow.Activate(); return; }
        singlePatchWindow = new SinglePatchWindow(soundList,
            onSend: t => SendTone(t),
            onPlay: async t => await TogglePreviewAsync(t),
            onSave: async t => await SavePatch(t));
        singlePatchWindow.Closed += (_, _) => singlePatchWindow = null;
        singlePatchWindow.Show(this);
    }

    /// <summary>Show one bank in the main window's own list.</summary>
    private void ShowBank(int msb, int lsb)
    {
        bankMsb = msb;
        bankLsb = lsb;
        // initialising keeps the search, bank and Studio Set handlers from reacting to these
        // programmatic changes.
        initialising = true;
        SearchBox.Text = "";
        lastSearch = "";
        BankBox.SelectedIndex = 0;
        initialising = false;
        openTile = TileBank;
        RebuildCategoryBox();
        ApplyFilter();
        Activate();
    }

    /// <summary>
    /// Place a window next to this one: to its right edge when that fits on the screen, else tucked
    /// inside this window's right edge; clamped on-screen, a little below this window's top.
    /// </summary>
    private void PlaceBesideMainWindow(Window w)
    {
        // Any failure leaves the window at its default startup position.
        try
        {
            var screen = Screens.ScreenFromVisual(this) ?? Screens.Primary;
            if (screen == null)
                return;
            double s = screen.Scaling;
            PixelRect area = screen.WorkingArea;
            // Window sizes are device-independent and screen positions are pixels. For example, a
            // width of 400 at scaling 1.5 becomes 600 px.
            int wPx = (int)Math.Ceiling(w.Width * s);
            // right of the main window; if that runs off this screen, tuck it inside the right edge
            int right = Position.X + (int)Math.Ceiling(Bounds.Width * s);
            int top = Position.Y + (int)(60 * s);
            int x = right + (int)(8 * s) + wPx <= area.Right
                ? right + (int)(8 * s)
                : right - wPx - (int)(24 * s);
            // Math.Max keeps the clamp valid when the window is wider than the working area. The
            // window is then pinned to the left edge.
            x = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - wPx));
            // The top is kept at least 300 units above the bottom of the working area.
            int y = Math.Clamp(top, area.Y, Math.Max(area.Y, area.Bottom - (int)(300 * s)));
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Position = new PixelPoint(x, y);
        }
        catch (Exception)
        {
        }
    }

    // ----------------------------------------------------------- IStudioSetHost (User Studio Sets)

    Integra7Midi IStudioSetHost.Midi => midi;
    WorkbenchSettings IStudioSetHost.Settings => settings;

    string? IStudioSetHost.CheckStudioSetConnection()
    {
        if (!midi.IsOpen)
            return "Choose the INTEGRA-7 for MIDI Out first (Sound Module panel).";
        return !midi.IsInputOpen ? "Choose the INTEGRA-7 for MIDI In too (Sound Module panel) - it's needed to read and check Studio Sets." : null;
    }

    async Task IStudioSetHost.SelectStudioSetAsync(int number)
    {
        midi.SendBankAndProgram(settings.StudioSetChannel, 85, 0, number);
        await Task.Delay(StudioSetLoadMs);
    }

    string? IStudioSetHost.SetCurrentStudioSetName(string name)
    {
        // The name is always exactly 16 bytes: shorter names are padded with spaces and longer
        // ones cut. Characters outside printable ASCII (space to ~) become spaces.
        var data = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            char c = i < name.Length ? name[i] : ' ';
            data[i] = c is < ' ' or > '~' ? (byte)' ' : (byte)c;
        }
        return link.Write(Integra7Addresses.StudioSetCommon, 0, data);
    }

    async Task<string?> IStudioSetHost.ReadCurrentStudioSetNameAsync()
    {
        byte[]? b = await link.ReadAsync(Integra7Addresses.StudioSetCommon, 16, 1000);
        return b == null ? null : Integra7Addresses.Ascii(b, 0, b.Length);
    }

    string IStudioSetHost.GetStudioSetName(int number)
    {
        int i = soundList.FindTone(85, 0, number);
        return i >= 0 ? soundList.Tones[i].Name : $"Studio Set {number}";
    }

    string? IStudioSetHost.GetKnownStudioSetName(int number)
    {
        // Out-of-range numbers and slots with no stored name both give null.
        if (number is < 1 or > StudioSetCount || string.IsNullOrEmpty(settings.StudioSetNames[number - 1]))
            return null;
        return settings.StudioSetNames[number - 1];
    }

    void IStudioSetHost.UpdateStudioSetName(int number, string name)
    {
        if (number is < 1 or > StudioSetCount)
            return;
        settings.StudioSetNames[number - 1] = name;
        ApplyStudioSetNames(); // the tone, the drop-down - and re-applies every slot (incl. untouched ones with a saved name)
        SaveSettings();
        if (openTile == TileStudioSets)
            ApplyFilter();
    }

    async Task<string?> IStudioSetHost.ReadStudioSetNamesAsync(int first, int count)
    {
        // remember the module's current Studio Set, switch to each set 85.0.n in turn, read its
        // length-16 name, and put the module back where it was
        var setup = await midi.RequestAsync(Integra7Addresses.SetupStudioSet, 3, 800);
        // A reply of 85, 0, pc means a preset Studio Set is active, with pc 0-based. For example,
        // pc 4 returns to set 5. No reply or another bank gives -1, and then the module isn't
        // switched back.
        int returnTo = setup.Data is { Length: >= 3 } && setup.Data[0] == 85 && setup.Data[1] == 0 ? setup.Data[2] + 1 : -1;
        int read = 0;
        for (int n = first; n < first + count && n <= StudioSetCount; n++)
        {
            midi.SendBankAndProgram(settings.StudioSetChannel, 85, 0, n);
            // Reading too soon would return the previous set's name.
            await Task.Delay(700); // let the synth finish loading the set
            var r = await midi.RequestAsync(Integra7Addresses.StudioSetCommon, 16, 1000);
            if (r.Data != null)
            {
                // Only sets that replied are overwritten. The others keep their stored names.
                settings.StudioSetNames[n - 1] = Integra7Addresses.Ascii(r.Data, 0, 16);
                read++;
            }
        }
        if (returnTo >= 1)
            midi.SendBankAndProgram(settings.StudioSetChannel, 85, 0, returnTo);
        ApplyStudioSetNames();
        SaveSettings();
        // Switching sets changed every part, so the parts are read again.
        ScheduleReadParts(1000);
        // A partial read counts as success. The error is only returned when no set replied at all.
        return read == 0 ? "No reply from the Integra-7 - check the MIDI In port and the Device ID." : null;
    }

    string IStudioSetHost.ToneName(int msb, int lsb, int patch)
    {
        int i = soundList.FindTone(msb, lsb, patch);
        return i >= 0 ? soundList.Tones[i].Name : $"{msb}:{lsb} #{patch}";
    }

    void IStudioSetHost.SaveSettings() => SaveSettings();
    void IStudioSetHost.RefreshParts() => ScheduleReadParts(300);

    private async void OnUserStudioSets(object? sender, RoutedEventArgs e)
    {
        if (userSetsWindow != null) { userSetsWindow.Activate(); return; }
        userSetsWindow = new UserStudioSetsWindow(this);
        // The dialog's closing is awaited here, so the field is cleared without a Closed handler.
        string? error = await userSetsWindow.ShowDialog<string?>(this);
        userSetsWindow = null;
        if (!string.IsNullOrEmpty(error))
            SetStatus(error, sticky: true);
    }

    private void OnBackupRestore(object? sender, RoutedEventArgs e)
    {
        if (backupWindow != null) { backupWindow.Activate(); return; }
        backupWindow = new BackupRestoreWindow(this, link);
        backupWindow.Closed += (_, _) => backupWindow = null;
        backupWindow.Show(this);
    }
}
