using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Integra7Control.App.Views;
using Integra7Control.Core.Settings;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace Integra7Control.Tests;

/// <summary>Drives the program's windows as a user does: open, click, wait for what the module answers.</summary>
public static class Ui
{
    public static Integra7StandIn Module => Integra7StandIn.Instance;

    /// <summary>Starts the program fresh (no settings), shows the main window and waits until the 16 parts are read.</summary>
    public static async Task<MainWindow> StartAsync(bool closeHistory = true)
    {
        TestSetup.Fresh();
        var w = await ShowAsync();
        // A fresh start with no settings shows the version history. Pass false to keep it open.
        if (closeHistory) foreach (var h in Open<VersionHistoryWindow>(w)) h.Close();
        await IdleAsync();
        return w;
    }

    /// <summary>Starts the program with a settings file already holding these options (as a user who set them before).</summary>
    public static async Task<MainWindow> StartWithAsync(Action<WorkbenchSettings> edit)
    {
        TestSetup.Fresh();
        var s = WorkbenchSettings.Load(out _);
        // Otherwise the history window would open over the main window.
        s.ShowVersionHistoryOnStartup = false;
        edit(s);
        s.Save();
        return await ShowAsync();
    }

    static async Task<MainWindow> ShowAsync()
    {
        var w = new MainWindow();
        w.Show();
        // PartsStatus begins with "Read " only once the 16 parts are read.
        await UntilAsync(() => w.PartsStatus.Text?.StartsWith("Read ") == true);
        return w;
    }

    /// <summary>The messages the stand-in received from this index on.</summary>
    public static List<byte[]> Since(int from) => Module.Received.Skip(from).Select(m => m.Bytes).ToList();

    /// <summary>What another program, or a user on the module itself, puts into the module: one DT1.</summary>
    public static void Poke(byte[] address, params byte[] data)
    {
        byte[] body = [.. address, .. data];
        // Checksum: address plus data plus checksum is 0 mod 128. Example: 01 00 00 04 55 00 02
        // sums to 92, so the checksum is 36 (0x24). The outer % 128 turns a sum of 0 into 0, not
        // 128.
        var sum = (byte)((128 - body.Sum(b => b) % 128) % 128);
        using var port = OutputDevice.GetByName(Integra7StandIn.PortName);
        // DryWetMidi's SysEx data leaves out the leading F0 and ends with F7. 0x10 is the device
        // ID and 0x12 the DT1 command.
        port.SendEvent(new NormalSysExEvent([0x41, 0x10, 0x00, 0x00, 0x64, 0x12, .. body, sum, 0xF7]));
    }

    /// <summary>A user on the module itself gives Studio Set n a name (selecting it on channel 16) and comes back to Studio Set 1.</summary>
    public static void FrontPanelName(int number, string name)
    {
        FrontPanelSelect(number);
        // Spaces pad the name to 16 characters, one byte per character.
        Poke([0x18, 0x00, 0x00, 0x00], [.. name.PadRight(16).Select(c => (byte)c)]);
        // Goes back to Studio Set 1 so the module ends where the program started.
        FrontPanelSelect(1);
    }

    /// <summary>A user on the module itself selects Studio Set n (bank 85/0, channel 16).</summary>
    static void FrontPanelSelect(int number)
    {
        using var port = OutputDevice.GetByName(Integra7StandIn.PortName);
        // Channel index 15 is MIDI channel 16. Bank MSB 85 and LSB 0 must come before the program
        // change.
        port.SendEvent(new ControlChangeEvent((SevenBitNumber)0, (SevenBitNumber)85) { Channel = (FourBitNumber)15 });
        port.SendEvent(new ControlChangeEvent((SevenBitNumber)32, (SevenBitNumber)0) { Channel = (FourBitNumber)15 });
        // Program numbers are 0-based, so Studio Set n is sent as n - 1.
        port.SendEvent(new ProgramChangeEvent((SevenBitNumber)(byte)(number - 1)) { Channel = (FourBitNumber)15 });
    }

    /// <summary>Types in the search box; the box tells of the change a moment later.</summary>
    public static async Task SearchAsync(MainWindow w, string text)
    {
        w.SearchBox.Text = text;
        await IdleAsync();
    }

    /// <summary>Runs the UI until the condition holds; fails after the time-out.</summary>
    public static async Task UntilAsync(Func<bool> condition, int timeoutMs = 10000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is checked first, so a condition that already holds returns at once.
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("The window never got there.");
            // The headless UI has no loop of its own; queued UI work runs only here. The delay
            // gives the MIDI threads time to deliver.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static async Task IdleAsync(int ms = 100)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Always waits the full time rather than for a condition.
        while (clock.ElapsedMilliseconds < ms) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
    }

    /// <summary>The open windows of a type that this window owns, directly or through another.</summary>
    public static List<T> Open<T>(Window owner) where T : Window =>
        owner.OwnedWindows.SelectMany(o => Open<T>(o).Prepend(o as T)).OfType<T>().ToList();

    /// <summary>Waits until one window of a type (with this title, if given) is open under the owner and returns it.</summary>
    public static async Task<T> DialogAsync<T>(Window owner, string? title = null) where T : Window
    {
        bool Fits(T d) => title == null || d.Title == title;
        // Needs exactly one match, so two matching dialogs keep it waiting until the time-out.
        await UntilAsync(() => Open<T>(owner).Count(Fits) == 1);
        return Open<T>(owner).Single(Fits);
    }

    /// <summary>Waits until one window (with this title, if given) is open under the owner and returns it.</summary>
    public static Task<Window> DialogAsync(Window owner, string? title = null) => DialogAsync<Window>(owner, title);

    /// <summary>Waits for the owned dialog (with this title, if given) and clicks its button.</summary>
    public static async Task AnswerAsync(Window owner, string button, string? title = null)
    {
        Click(await DialogAsync(owner, title), button);
        await IdleAsync();
    }

    /// <summary>The controls of a type inside a window or panel.</summary>
    public static List<T> All<T>(Control root) where T : Control => root.GetLogicalDescendants().OfType<T>().ToList();

    /// <summary>The button showing this text inside a window, or else the first whose text starts so.</summary>
    public static Button Button(Control root, string text)
    {
        var buttons = All<Button>(root).Where(b => b.Content is string).ToList();
        // An exact match wins first, so "Read" picks the "Read" button, not "Read Names". Only
        // buttons with string content count, and First throws if none match.
        return buttons.FirstOrDefault(b => (string)b.Content! == text) ?? buttons.First(b => ((string)b.Content!).StartsWith(text));
    }

    /// <summary>
    /// Raises Click directly, without pointer input.
    /// </summary>
    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static void Click(Control root, string text) => Click(Button(root, text));

    /// <summary>A left click with the mouse at a point of a control.</summary>
    public static void ClickAt(Window w, Control c, Point at)
    {
        // The control must be in w's visual tree, or TranslatePoint returns null and Value throws.
        var p = c.TranslatePoint(at, w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
    }
}
