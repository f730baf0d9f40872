/*
 * Builds a window that summarises each (MSB, LSB) bank of a tone list and lets the user show or
 * play a bank through callbacks from the caller. The constructor groups the tones into BankInfo
 * records once, then builds the fixed header and layout. Refresh rebuilds every row from those
 * records using the current theme palette and the expansion slots in the settings. Refresh runs at
 * construction and on every ThemeManager.Changed until the window closes. The Show and Play All
 * buttons pass only the bank's MSB and LSB to the supplied delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Theme;
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;

namespace Integra7Control.App.Views;

/// <summary>
/// Lists sound banks — (MSB, LSB) groups of tones — with a Show button per bank
/// that lists that bank's tones in the main window's palette, a Play All button
/// (plays every tone in the bank in turn)
/// and whether the bank needs an expansion and where that expansion is loaded
/// (or that it isn't in one of the four slots). Expansion-only banks are dimmed
/// when that expansion isn't loaded right now.
/// </summary>
public sealed class SoundBanksWindow : Window
{
    /// <summary>
    /// Nine column widths shared by the header and every row so they line up; the star column takes
    /// the leftover width, and every cells array passed to MakeRow has nine entries, with columns 7
    /// and 8 left blank for the buttons.
    /// </summary>
    private const string Columns = "*,64,52,76,96,64,46,62,70";

    // A tone list can name banks for several expansions; each (MSB, LSB) pair is a
    // bank. Groups keeps whatever order the banks appear in across the tone list.
    private sealed record BankInfo(int Msb, int Lsb, string Group, int Count, int FirstPatch, int LastPatch,
        int FirstList, int LastList, int Expansion);

    /// <summary>
    /// Read on every Refresh, so slot changes appear whenever Refresh is called again.
    /// </summary>
    private readonly WorkbenchSettings settings;
    private readonly List<BankInfo> banks = new();
    private readonly StackPanel rows = new();
    private readonly Border listBorder = new() { BorderThickness = new Avalonia.Thickness(1) };
    private readonly Action<int, int> onShow;
    private readonly Func<int, int, Task> onPlayAll;

    public SoundBanksWindow(SoundList soundList, WorkbenchSettings settings, Action<int, int> onShow,
        Func<int, int, Task> onPlayAll)
    {
        this.settings = settings;
        this.onShow = onShow;
        this.onPlayAll = onPlayAll;

        Title = "Sound Banks";
        Width = 860;
        Height = 640;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        // GroupBy keeps the order in which each (MSB, LSB) pair first appears in the tone list.
        foreach (IGrouping<(int, int), Tone> g in soundList.Tones.GroupBy(t => (t.Msb, t.Lsb)))
        {
            List<Tone> all = g.ToList();
            // Tones with ListNo 0 or less are left out of the list range; if none remain,
            // FirstList and LastList are 0 and the List # cell is left blank.
            List<Tone> withLists = all.Where(t => t.ListNo > 0).ToList();
            // The group name and expansion come from the bank's first tone only.
            banks.Add(new BankInfo(g.Key.Item1, g.Key.Item2, soundList.GroupNames[all[0].Group],
                all.Count, all.Min(t => t.Patch), all.Max(t => t.Patch),
                withLists.Count > 0 ? withLists.Min(t => t.ListNo) : 0,
                withLists.Count > 0 ? withLists.Max(t => t.ListNo) : 0, all[0].Expansion));
        }

        var title = new TextBlock { Text = "Integra-7 Sound Banks" };
        title.Classes.Add("heading");
        var note = new TextBlock
        {
            Text = "Show lists a bank's tones in the main window. Play All plays them one after " +
                   "another (Preview Options). Banks that need an expansion that isn't in one of the " +
                   "4 slots are dimmed.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
            FontSize = 12,
        };
        note.Classes.Add("sub");

        // The last two headings are empty because those columns hold the Show and Play All
        // buttons.
        Grid header = MakeRow(["Sound bank", "Bank", "Tones", "Patches", "List #", "Needs", "Slot", "", ""], true);

        var close = new Button { Content = "Close", MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        close.Click += (_, _) => Close();

        // Only the rows scroll; the header sits in the top panel and stays in view.
        listBorder.Child = new ScrollViewer { Content = rows };

        var top = new StackPanel();
        top.Children.Add(title);
        top.Children.Add(note);
        top.Children.Add(header);

        var layout = new DockPanel { Margin = new Avalonia.Thickness(16) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        layout.Children.Add(top);
        layout.Children.Add(close);
        // Added last so the list fills the space the DockPanel leaves between the top panel and
        // the Close button.
        layout.Children.Add(listBorder);
        Content = layout;

        ThemeManager.Changed += Refresh;
        // ThemeManager.Changed is static, so unsubscribing on close stops it from keeping this
        // window alive and rebuilding it.
        Closed += (_, _) => ThemeManager.Changed -= Refresh;
        Refresh();
    }

    /// <summary>
    /// Puts one trimmed TextBlock per cell into column i of a 26-pixel-high grid; bold is used only
    /// for the header.
    /// </summary>
    private static Grid MakeRow(string[] cells, bool bold)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Height = 26 };
        for (int i = 0; i < cells.Length; i++)
        {
            var text = new TextBlock
            {
                Text = cells[i],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(6, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            };
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return grid;
    }

    /// <summary>
    /// Clears and recreates every row and button, so it can be called repeatedly without
    /// duplicating rows.
    /// </summary>
    public void Refresh()
    {
        Palette p = ThemeManager.Current;
        listBorder.BorderBrush = ThemeManager.Brush(p.ListBorder);
        listBorder.Background = ThemeManager.Brush(p.RowEven);
        rows.Children.Clear();

        for (int i = 0; i < banks.Count; i++)
        {
            BankInfo b = banks[i];
            Expansion? ex = SoundList.FindExpansion(b.Expansion);
            // Expansion 0 means the bank needs no expansion and gets -1; otherwise this is the
            // expansion's position in Slots, or -1 if it isn't there, e.g. index 2 shows as slot
            // C.
            int slot = b.Expansion == 0 ? -1 : Array.IndexOf(settings.Slots, b.Expansion);
            bool avail = settings.IsExpansionLoaded(b.Expansion);
            // The Slot cell is blank when there is no known expansion, "-" when the expansion
            // isn't in a slot, and otherwise a letter A to D.
            var cells = new[]
            {
                b.Group,
                $"{b.Msb}:{b.Lsb}",
                b.Count.ToString(),
                $"{b.FirstPatch}-{b.LastPatch}",
                b.FirstList > 0 ? $"{b.FirstList}-{b.LastList}" : "",
                ex?.Id ?? "",
                slot < 0 ? (ex == null ? "" : "-") : "ABCD"[slot].ToString(),
                "",
                "",
            };
            Grid row = MakeRow(cells, false);
            // Rows alternate, starting with RowEven, which is also the list background.
            row.Background = ThemeManager.Brush(i % 2 == 0 ? p.RowEven : p.RowOdd);
            // Only the text cells are dimmed because the buttons are added after this; Show stays
            // usable, while Play All is disabled instead.
            if (!avail)
                foreach (TextBlock tb in row.Children.OfType<TextBlock>())
                    tb.Opacity = 0.45;

            // Copied into locals that the click handlers capture for this row.
            int msb = b.Msb, lsb = b.Lsb;

            var show = new Button
            {
                Content = "Show",
                FontSize = 12,
                Padding = new Avalonia.Thickness(6, 0),
                Height = 22,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(2, 0),
            };
            ToolTip.SetTip(show, $"List bank {msb}:{lsb}'s tones in the main window.");
            show.Click += (_, _) => onShow(msb, lsb);
            Grid.SetColumn(show, 7);
            row.Children.Add(show);

            var playAll = new Button
            {
                Content = "Play All",
                FontSize = 12,
                Padding = new Avalonia.Thickness(6, 0),
                Height = 22,
                IsEnabled = avail,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Avalonia.Thickness(2, 0),
            };
            ToolTip.SetTip(playAll, avail
                ? $"Play every tone in bank {msb}:{lsb} (Preview Options)."
                : $"Needs {ex?.DisplayName} in an expansion slot.");
            // The handler awaits the caller's delegate so the playback task runs without blocking
            // the window.
            playAll.Click += async (_, _) => await onPlayAll(msb, lsb);
            Grid.SetColumn(playAll, 8);
            row.Children.Add(playAll);

            // For example, "Bank name  -  bank 89:64, 256 tones" followed by a line naming the
            // expansion and either its slot letter or "not in a slot".
            ToolTip.SetTip(row, $"{b.Group}  -  bank {b.Msb}:{b.Lsb}, {b.Count} tones" +
                (ex != null ? $"\nNeeds {ex.DisplayName}" +
                    (slot < 0 ? " - not in a slot" : $" (slot {"ABCD"[slot]})") : ""));
            rows.Children.Add(row);
        }
    }
}
