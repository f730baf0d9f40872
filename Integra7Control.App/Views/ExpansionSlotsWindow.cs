using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Theme;
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;

namespace Integra7Control.App.Views;

// Choose which expansions are loaded in the Integra-7's four virtual slots, and (optionally)
// load them now. The Integra-7 never reports its slot assignment, so the selections are kept
// by the app instead.
public sealed class ExpansionSlotsWindow : Window
{
    /// <summary>
    /// Letters has four entries and is indexed up to WorkbenchSettings.NumSlots, so NumSlots must
    /// not exceed four.
    /// </summary>
    static readonly string[] Letters = { "A", "B", "C", "D" };
    readonly ComboBox[] boxes = new ComboBox[WorkbenchSettings.NumSlots];
    readonly Func<int[], string?> loadIntoIntegra7;
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };

    // currentSlots: expansion code per slot (0 = empty), A..D. null result = cancelled.
    public ExpansionSlotsWindow(int[] currentSlots, Func<int[], string?> loadIntoIntegra7, bool midiOpen)
    {
        this.loadIntoIntegra7 = loadIntoIntegra7;
        Title = "Expansion Slots";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        // Index 0 is "(empty)", so a box's index is the expansion's position in
        // SoundList.Expansions plus one. IndexForCode and Codes both depend on this offset.
        var items = new List<string> { "(empty)" };
        items.AddRange(SoundList.Expansions.Select(e => e.DisplayName));

        var grid = new Grid { ColumnDefinitions = new("Auto,*"), Margin = new(0, 4, 0, 4) };
        for (int i = 0; i < WorkbenchSettings.NumSlots; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var letter = new TextBlock { Text = $"Slot {Letters[i]}:", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 4, 12, 4) };
            var box = new ComboBox { ItemsSource = items, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new(0, 4, 0, 4) };
            // If currentSlots is shorter than the number of slots, the remaining slots start empty
            // instead of throwing.
            int code = currentSlots.Length > i ? currentSlots[i] : 0;
            box.SelectedIndex = IndexForCode(code);
            Grid.SetRow(letter, i); Grid.SetRow(box, i); Grid.SetColumn(box, 1);
            grid.Children.Add(letter); grid.Children.Add(box);
            boxes[i] = box;
        }

        // Loading needs the MIDI Out port, so the button stays disabled when it is closed. The
        // tooltip says why.
        var loadNow = new Button { Content = "Load into Integra-7", IsEnabled = midiOpen };
        loadNow.Classes.Add("accent");
        ToolTip.SetTip(loadNow, midiOpen
            ? "Load these expansions into the Integra-7 now, and record them."
            : "Open the Integra-7's MIDI Out port first (Sound Module panel).");
        loadNow.Click += (_, _) => Load();
        var clear = new Button { Content = "Clear All Slots" };
        clear.Click += (_, _) => { foreach (var b in boxes) b.SelectedIndex = 0; };

        var ok = new Button { Content = "OK", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Classes.Add("accent");
        // OK only returns the chosen codes and never sends anything. Cancel returns null.
        ok.Click += (_, _) => Close(Codes());
        var cancel = new Button { Content = "Cancel", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close(null);

        var help = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0), Text =
            "To see which expansions are loaded, on the INTEGRA-7's front panel press [MENU], choose EXPANSION and press [ENTER] (shortcut: hold [SHIFT] and press [MENU]). The screen shows the expansion in each Virtual Slot, A to D.\n\n"
            + "To choose which expansions the INTEGRA-7 loads when it is switched on: press [MENU], choose SYSTEM, press [ENTER], and set Startup Exp Slot A-D. Then hold [SHIFT] and press [EDIT] to save the system settings." };
        help.Classes.Add("sub");

        var title = new TextBlock { Text = "Integra-7 Expansion Sound Banks (Slots A-D)" };
        title.Classes.Add("heading");
        var sp = new StackPanel { Margin = new(20) };
        sp.Children.Add(title);
        sp.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8), Text =
            "Choose the expansion in each of the Integra-7's four virtual slots. Tones from expansions that aren't in a slot are shown dimmed and can't be sent. OK only records your choice - the Integra-7 can't report what is loaded. \"Load into Integra-7\" also loads them now (the Integra-7 takes a few seconds)." });
        sp.Children.Add(grid);
        sp.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { loadNow, clear } });
        sp.Children.Add(status);
        sp.Children.Add(help);
        sp.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 16, 0, 0), Children = { ok, cancel } });
        Content = sp;
    }

    /// <summary>
    /// Maps an expansion code to a box index: its list position plus one. Code 0, or a code not in
    /// the list, gives 0 ("(empty)"). For example, the code of Expansions[2] gives 3.
    /// </summary>
    static int IndexForCode(int code)
    {
        for (int i = 0; i < SoundList.Expansions.Count; i++)
            if (SoundList.Expansions[i].Code == code) return i + 1;
        return 0;
    }

    /// <summary>
    /// Index 0 ("(empty)") and -1 (nothing selected) both give code 0.
    /// </summary>
    int[] Codes() => boxes.Select(b => b.SelectedIndex > 0 ? SoundList.Expansions[b.SelectedIndex - 1].Code : 0).ToArray();

    void Load()
    {
        int[] codes = Codes();
        // A null result means the load worked. Any other value is an error message to show.
        string? error = loadIntoIntegra7(codes);
        if (error != null) { status.Text = error; return; }   // keep the window open on error
        Close(codes);
    }
}
