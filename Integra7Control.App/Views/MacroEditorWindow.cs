/*
 * Builds a window for editing the macro definitions stored in the shared WorkbenchSettings. Each
 * macro gets a name box, and each of its targets gets a control picker plus From and To number
 * fields. Every user edit writes straight into settings.Macros and then calls the onChanged
 * callback passed in by the caller. The loading flag stops those write-backs while the constructor
 * or LoadExample sets widget values in code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;

namespace Integra7Control.App.Views;

public sealed class MacroEditorWindow : Window
{
    private readonly WorkbenchSettings settings;
    private readonly Action onChanged;
    /// <summary>
    /// These widget arrays are indexed [macro, target] and kept so that LoadExample can refresh
    /// Macro 1's displayed values after rewriting its settings.
    /// </summary>
    private readonly TextBox[] names = new TextBox[PartControls.NumMacros];
    private readonly ComboBox[,] boxes = new ComboBox[PartControls.NumMacros, PartControls.NumMacroTargets];
    private readonly NumericUpDown[,] froms = new NumericUpDown[PartControls.NumMacros, PartControls.NumMacroTargets];
    private readonly NumericUpDown[,] tos = new NumericUpDown[PartControls.NumMacros, PartControls.NumMacroTargets];
    /// <summary>
    /// Starts true so that handlers fired by the constructor's initial Text, SelectedIndex and
    /// Value assignments return early; it is cleared as the constructor's last step.
    /// </summary>
    private bool loading = true;

    public MacroEditorWindow(WorkbenchSettings settings, Action onChanged)
    {
        this.settings = settings;
        this.onChanged = onChanged;
        Title = "Macros";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Text = "A macro is one knob that moves up to 4 part controls together. For example, a \"Brighten\" macro can open the filter and add resonance as you turn a single knob.\n\nTo set one up: type a name, choose the part controls it moves, and set each one's From value (sent when the macro knob is at 0%) and To value (sent at 100%). Then turn the macro's knob in the Macros panel.\n\nFor Pan, Cutoff, Resonance, Attack, Decay, Release and the Vibrato controls, 64 means \"the tone's own setting\". Set To lower than From to move a control the other way.",
        };

        // Item 0 is "(none)", so combo index i+1 stands for PartControls.All[i] and a stored
        // Control of -1 means no target. For example, Control 2 shows as SelectedIndex 3.
        var options = new List<string> { "(none)" };
        options.AddRange(PartControls.All.Select(c => $"{c.Name}  (CC {c.Cc})"));

        // The four columns hold the macro name, the control picker, From and To.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("130,*,126,126") };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        AddCell(grid, new TextBlock { Text = "Name", FontWeight = FontWeight.Bold }, 0, 0);
        AddCell(grid, new TextBlock { Text = "Part control", FontWeight = FontWeight.Bold }, 0, 1);
        AddCell(grid, new TextBlock { Text = "From", FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }, 0, 2);
        AddCell(grid, new TextBlock { Text = "To", FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }, 0, 3);

        var row = 1;
        for (var macroIndex = 0; macroIndex < PartControls.NumMacros; macroIndex++)
        {
            // Copies the loop counters so that each handler captures its own macro and target, not
            // the shared loop variable's final value.
            var macro = macroIndex;
            var definition = settings.Macros[macro];
            var name = new TextBox { Text = definition.Name, FontWeight = FontWeight.Bold, MaxLength = 24, VerticalAlignment = VerticalAlignment.Top };
            name.TextChanged += (_, _) =>
            {
                if (loading)
                {
                    return;
                }

                // A blank or whitespace-only name is saved as the 1-based fallback, e.g. "Macro 3"
                // for index 2. The text box itself keeps what was typed.
                var text = (name.Text ?? "").Trim();
                settings.Macros[macro].Name = text.Length > 0 ? text : $"Macro {macro + 1}";
                onChanged();
            };
            names[macro] = name;

            for (var targetIndex = 0; targetIndex < PartControls.NumMacroTargets; targetIndex++)
            {
                var target = targetIndex;
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var state = definition.Targets[target];

                var box = new ComboBox
                {
                    ItemsSource = options,
                    SelectedIndex = state.Control + 1,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                box.SelectionChanged += (_, _) =>
                {
                    // SelectedIndex is -1 when the selection is cleared. Skipping that case avoids
                    // storing -2 as a control.
                    if (loading || box.SelectedIndex < 0)
                    {
                        return;
                    }

                    // Undoes the +1 offset, so choosing "(none)" stores -1.
                    settings.Macros[macro].Targets[target].Control = box.SelectedIndex - 1;
                    onChanged();
                };

                var from = Number(state.From, v => settings.Macros[macro].Targets[target].From = v);
                var to = Number(state.To, v => settings.Macros[macro].Targets[target].To = v);
                boxes[macro, target] = box;
                froms[macro, target] = from;
                tos[macro, target] = to;

                // The name box goes only in the first target row of each macro. Top alignment
                // keeps it at the top of that macro's block.
                if (target == 0)
                {
                    AddCell(grid, name, row, 0);
                }

                AddCell(grid, box, row, 1);
                AddCell(grid, from, row, 2);
                AddCell(grid, to, row, 3);
                row++;
            }

            // Adds a 10-pixel spacer row after each macro's targets, and row is advanced past it.
            grid.RowDefinitions.Add(new RowDefinition(new GridLength(10)));
            row++;
        }

        var example = new Button { Content = "Load example into Macro 1" };
        ToolTip.SetTip(example, "Sets Macro 1 to \"Brighten\": Cutoff 64 to 110 and Resonance 64 to 90.");
        example.Click += async (_, _) => await LoadExample();
        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();
        var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { example } });

        Content = new StackPanel { Margin = new Thickness(20), Children = { intro, grid, footer } };
        // From this point on, changes made by the user are written to settings.
        loading = false;
    }

    /// <summary>
    /// Creates a 0–127 integer field whose changes go through the given setter and then onChanged.
    /// A cleared field (null Value) is ignored, so the stored value keeps its last number.
    /// </summary>
    private NumericUpDown Number(int value, Action<int> set)
    {
        var control = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 127,
            Value = value,
            Increment = 1,
            FormatString = "0",
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        control.ValueChanged += (_, _) =>
        {
            if (loading || !control.Value.HasValue)
            {
                return;
            }

            set((int)control.Value.Value);
            onChanged();
        };
        return control;
    }

    private static void AddCell(Grid grid, Control control, int row, int column)
    {
        // Every column except the name column gets a 6-pixel left gap.
        control.Margin = new Thickness(column == 0 ? 0 : 6, 2, 0, 2);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    private async Task LoadExample()
    {
        // Asks for confirmation only when Macro 1 already has at least one assigned target. A
        // macro with every target at -1 is replaced without asking.
        if (settings.Macros[0].Targets.Any(t => t.Control >= 0)
            && !await Dialogs.Confirm(this, "Load example", "This replaces Macro 1's settings with the \"Brighten\" example.", "Replace", "Cancel"))
        {
            return;
        }

        // Cutoff 64 -> 110 and Resonance 64 -> 90.
        var mapping = new (int control, int from, int to)[]
        {
            (PartControls.Cutoff, 64, 110),
            (PartControls.Resonance, 64, 90),
            (-1, 0, 127),
            (-1, 0, 127),
        };

        // Suppresses the per-widget handlers while the controls below are updated, so onChanged
        // fires once at the end instead of once per assignment.
        loading = true;
        settings.Macros[0].Name = "Brighten";
        names[0].Text = "Brighten";
        for (var target = 0; target < PartControls.NumMacroTargets; target++)
        {
            var state = settings.Macros[0].Targets[target];
            (state.Control, state.From, state.To) = mapping[target];
            boxes[0, target].SelectedIndex = state.Control + 1;
            froms[0, target].Value = state.From;
            tos[0, target].Value = state.To;
        }

        loading = false;
        onChanged();
    }
}
