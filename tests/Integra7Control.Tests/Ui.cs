using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Integra7Control.App.Views;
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
        var w = new MainWindow();
        w.Show();
        await UntilAsync(() => w.PartsStatus.Text?.StartsWith("Read ") == true);
        if (closeHistory) foreach (var h in Open<VersionHistoryWindow>(w)) h.Close();
        await IdleAsync();
        return w;
    }

    /// <summary>Runs the UI until the condition holds; fails after the time-out.</summary>
    public static async Task UntilAsync(Func<bool> condition, int timeoutMs = 10000)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("The window never got there.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static async Task IdleAsync(int ms = 100)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < ms) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
    }

    /// <summary>The open windows of a type that this window owns, directly or through another.</summary>
    public static List<T> Open<T>(Window owner) where T : Window =>
        owner.OwnedWindows.SelectMany(o => Open<T>(o).Prepend(o as T)).OfType<T>().ToList();

    /// <summary>The controls of a type inside a window or panel.</summary>
    public static List<T> All<T>(Control root) where T : Control => root.GetLogicalDescendants().OfType<T>().ToList();

    /// <summary>The button showing this text (or a text starting so) inside a window.</summary>
    public static Button Button(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content is string s && s.StartsWith(text));

    public static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static void Click(Control root, string text) => Click(Button(root, text));
}
