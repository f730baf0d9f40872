/*
 * Shows a caller-owned list of saved patches as striped rows, each with Send, Delete and up/down
 * move buttons. The list is held by reference, so deletes and reorders change the caller's list in
 * place. After each change the window rebuilds its rows with Refresh and then calls onChanged so
 * the owner can react. Send only passes the patch to the onSend callback and does not change the
 * list. Refresh also runs on every theme change while the window is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Theme;
using Integra7Control.Core.Settings;

namespace Integra7Control.App.Views;

/// <summary>
/// Dedicated window listing the saved patches (SAVED_PATCHES) with a Send
/// action for each, so the user can switch patches on the Integra-7 without
/// playing a note. Follows the app theme; the list is capped at 256 patches.
/// </summary>
public sealed class SavedPatchesWindow : Window
{
    /// <summary>
    /// This is the caller's list, not a copy, so every removal or swap made here is visible to the
    /// owner.
    /// </summary>
    private readonly List<SavedPatch> patches;
    private readonly Action<SavedPatch> onSend;
    /// <summary>
    /// Called after each confirmed delete and each move, always after Refresh has rebuilt the rows.
    /// </summary>
    private readonly Action onChanged;

    private readonly StackPanel rows = new();
    private readonly TextBlock count = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Border listBorder = new() { BorderThickness = new Thickness(1) };

    public SavedPatchesWindow(List<SavedPatch> patches, Action<SavedPatch> onSend, Action onChanged)
    {
        this.patches = patches;
        this.onSend = onSend;
        this.onChanged = onChanged;

        Title = "Saved Patches";
        Width = 680;
        Height = 560;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();

        var heading = new TextBlock { Text = "Saved Patches" };
        heading.Classes.Add("heading");
        var tip = new TextBlock
        {
            Text = "Patches you saved with the Save button in the tone list. Send selects the patch on the Integra-7 (on the Part channel) without playing it.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        tip.Classes.Add("sub");

        listBorder.Child = new ScrollViewer { Content = rows };

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(count);

        var header = new StackPanel
        {
            Children = { heading, tip }
        };
        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(header);
        panel.Children.Add(footer);
        panel.Children.Add(listBorder);

        Content = panel;

        // Re-skin when the theme changes while the window is open
        ThemeManager.Changed += Refresh;
        // Detaching on close stops the theme event from holding the window and rebuilding rows for
        // a window that is gone.
        Closed += (_, _) => ThemeManager.Changed -= Refresh;

        // The row panel stays empty until this first build.
        Refresh();
    }

    /// <summary>Rebuilds the rows from the patch list; also called after reorder/delete.</summary>
    public void Refresh()
    {
        // Every row is discarded and recreated, so the button handlers always capture the
        // positions from the current pass.
        rows.Children.Clear();
        Palette p = ThemeManager.Current;
        listBorder.BorderBrush = ThemeManager.Brush(p.ListBorder);
        listBorder.Background = ThemeManager.Brush(p.RowEven);

        for (int i = 0; i < patches.Count; i++)
        {
            var sp = patches[i];
            // The loop variable is shared across iterations, so a per-iteration copy is needed;
            // otherwise every Move closure would see the final value of i.
            int index = i;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("40,62,48,*,62,68,40,40,10"),
                Background = ThemeManager.Brush(i % 2 == 0 ? p.RowEven : p.RowOdd),
                Height = 28
            };

            void Add(Control c, int col)
            {
                Grid.SetColumn(c, col);
                grid.Children.Add(c);
            }

            // The displayed number is 1-based, so index 0 shows as "1".
            Add(Cell((i + 1).ToString(), HorizontalAlignment.Right), 0);
            Add(Cell($"{sp.Msb}:{sp.Lsb}", HorizontalAlignment.Left), 1);
            Add(Cell(sp.Patch.ToString(), HorizontalAlignment.Right), 2);
            Add(Cell(sp.Name, HorizontalAlignment.Left), 3);

            var send = new Button { Content = "Send", Padding = new Thickness(8, 1), VerticalAlignment = VerticalAlignment.Center };
            send.Classes.Add("accent");
            ToolTip.SetTip(send, $"Select \"{sp.Name}\" on the Integra-7 (on the Part channel) without playing it.");
            send.Click += (_, _) => onSend(sp);
            Add(send, 4);

            var remove = new Button { Content = "Delete", Padding = new Thickness(8, 1), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(remove, $"Delete \"{sp.Name}\" from Saved Patches.");
            remove.Click += async (_, _) =>
            {
                if (await Dialogs.Confirm(this, "Confirm Delete", $"Delete \"{sp.Name}\" from Saved Patches?",
                        "Yes", "No"))
                {
                    // Runs only after the user answers Yes. The rows are rebuilt before onChanged,
                    // so the view already shows the shorter list when the owner is notified.
                    patches.Remove(sp);
                    Refresh();
                    onChanged();
                }
            };
            Add(remove, 5);

            var up = new Button { Content = "▲", Padding = new Thickness(0), FontSize = 14, Width = 34, Height = 24,
                IsEnabled = i > 0, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(up, "Move up");
            up.Click += (_, _) => Move(index, -1);
            Add(up, 6);

            var down = new Button { Content = "▼", Padding = new Thickness(0), FontSize = 14, Width = 34, Height = 24,
                IsEnabled = i < patches.Count - 1, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(down, "Move down");
            down.Click += (_, _) => Move(index, 1);
            Add(down, 7);

            rows.Children.Add(grid);
        }

        // With an empty list, a placeholder line replaces the rows.
        if (patches.Count == 0)
            rows.Children.Add(new TextBlock { Text = "No saved patches yet.", Margin = new Thickness(10) });

        // For example, three patches show "3 / " followed by the maximum, then "patches".
        count.Text = $"{patches.Count} / {WorkbenchSettings.SavedPatchesMax} patches";
    }

    private void Move(int index, int delta)
    {
        int to = index + delta;
        // This guard drops moves past either end. For example, Move(0, -1) gives to = -1 and
        // leaves the list unchanged.
        if (to < 0 || to >= patches.Count)
            return;

        (patches[index], patches[to]) = (patches[to], patches[index]);
        // For example, Move(2, 1) swaps the patches at positions 2 and 3, then the rows are
        // rebuilt and the owner is notified.
        Refresh();
        onChanged();
    }

    /// <summary>
    /// Shared text cell for row columns, with 6 pixels of horizontal padding and vertical centring.
    /// </summary>
    internal static TextBlock Cell(string text, HorizontalAlignment align = HorizontalAlignment.Left) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = align,
        Margin = new Thickness(6, 0)
    };
}
