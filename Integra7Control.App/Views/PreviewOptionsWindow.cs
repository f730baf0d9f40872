/*
 * Builds a small non-resizable dialog that edits the preview fields of a shared WorkbenchSettings
 * object in place. Every control's handler writes its new value straight into the settings and
 * then calls the onChanged callback, so edits apply at once and Close only dismisses the window.
 * The loading flag is true for the whole constructor, and the handlers ignore events while it is
 * set. A MIDI file can be picked through the window's storage provider, and its file name is shown
 * beside the picker button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Integra7Control.App.Theme;
using Integra7Control.Core.Settings;

namespace Integra7Control.App.Views;

/// <summary>
/// Preview options: what plays when a tone or a studio set part is previewed.
/// </summary>
public sealed class PreviewOptionsWindow : Window
{
    private readonly WorkbenchSettings settings;
    /// <summary>
    /// Invoked after every accepted edit, so the caller can react to each change without waiting
    /// for the window to close.
    /// </summary>
    private readonly Action onChanged;
    private readonly TextBlock fileText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Guards every handler until the constructor's last line clears it, so building the controls
    /// neither writes the settings back nor calls onChanged.
    /// </summary>
    private bool loading = true;

    public PreviewOptionsWindow(WorkbenchSettings settings, Action onChanged)
    {
        this.settings = settings;
        this.onChanged = onChanged;

        Title = "Preview Options";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        var modes = new (string Label, int Mode)[]
        {
            ("A short phrase - a scale up and down, or a beat for drum kits (as the VST)", WorkbenchSettings.PreviewModePhrase),
            ("Notes up a scale (set the notes and timing below)", WorkbenchSettings.PreviewModeScale),
            ("The sample piano loop", WorkbenchSettings.PreviewModePianoLoop),
            ("The sample drum loop", WorkbenchSettings.PreviewModeDrumLoop),
            ("Your own MIDI file:", WorkbenchSettings.PreviewModeUserFile)
        };

        var modeBox = new StackPanel { Spacing = 4 };
        foreach (var mode in modes)
        {
            // The radio that matches the stored mode starts checked; if the stored value matches
            // none of the five, no radio is checked.
            var radio = new RadioButton { Content = mode.Label, GroupName = "previewMode", IsChecked = settings.PreviewMode == mode.Mode };
            radio.IsCheckedChanged += (_, _) =>
            {
                // Switching radios in one group raises this event on both the old and the new
                // radio, so only the newly checked one stores its mode.
                if (loading || radio.IsChecked != true)
                {
                    return;
                }
                settings.PreviewMode = mode.Mode;
                onChanged();
            };
            modeBox.Children.Add(radio);
        }

        var choose = new Button { Content = "Choose File..." };
        choose.Click += async (_, _) => await ChooseFile();
        // The left margin indents the picker row under the radio buttons. The button is docked
        // right and added first, so the file name fills the remaining width and is trimmed with an
        // ellipsis when it is too long.
        var fileRow = new DockPanel { Margin = new Thickness(28, 0, 0, 0) };
        DockPanel.SetDock(choose, Dock.Right);
        fileRow.Children.Add(choose);
        fileRow.Children.Add(fileText);
        ShowFile();
        modeBox.Children.Add(fileRow);

        var drumBox = new CheckBox
        {
            Content = "Drum kits play the drum phrase / drum loop",
            IsChecked = settings.DrumKitsUseDrumLoop,
            Margin = new Thickness(0, 6, 0, 0)
        };
        drumBox.IsCheckedChanged += (_, _) =>
        {
            if (loading)
            {
                return;
            }
            settings.DrumKitsUseDrumLoop = drumBox.IsChecked == true;
            onChanged();
        };
        modeBox.Children.Add(drumBox);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), Margin = new Thickness(0, 10, 0, 0) };
        int row = 0;
        // Adds one grid row: the label goes in column 0 (the default), the control in column 1 and
        // the grey hint in column 2. The captured row counter advances after each call, so rows
        // follow the order of the calls.
        void Fields(string label, Control box, string hint)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3) };
            var note = new TextBlock { Text = hint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 3, 0, 3), FontSize = 12 };
            note.Classes.Add("sub");
            Grid.SetRow(name, row);
            Grid.SetRow(box, row);
            Grid.SetRow(note, row);
            Grid.SetColumn(box, 1);
            Grid.SetColumn(note, 2);
            box.Margin = new Thickness(0, 3);
            grid.Children.Add(name);
            grid.Children.Add(box);
            grid.Children.Add(note);
            row++;
        }

        // Makes a whole-number spinner clamped to min..max. The set delegate receives the decimal
        // value cast to int, and a cleared box (a null Value) stores nothing.
        NumericUpDown Number(double min, double max, int value, Action<int> set)
        {
            var box = new NumericUpDown { Minimum = (decimal)min, Maximum = (decimal)max, Value = value, Increment = 1, FormatString = "0", Width = 120 };
            box.ValueChanged += (_, _) =>
            {
                if (loading || box.Value == null)
                {
                    return;
                }
                set((int)box.Value.Value);
                onChanged();
            };
            return box;
        }

        // The octave is stored as an offset; for example, setting the spinner to -2 stores -2, and
        // the control never goes past -3 or +3.
        Fields("Octave:", Number(-3, 3, settings.PreviewOctave, v => settings.PreviewOctave = v), "every preview, -3 to +3");
        Fields("Velocity:", Number(1, 127, settings.PreviewVelocity, v => settings.PreviewVelocity = v), "phrase and scale (the loops keep their own)");
        Fields("Scale notes:", Number(4, 88, settings.PreviewNotes, v => settings.PreviewNotes = v), "around middle C");
        Fields("Note delay (ms):", Number(20, 1000, settings.PreviewDelay, v => settings.PreviewDelay = v), "scale: each note's length and gap");

        var close = new Button { Content = "Close", MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        // No separate save step is needed, because the handlers have already written each change.
        close.Click += (_, _) => Close();

        var body = new StackPanel { Margin = new Thickness(20) };
        var heading = new TextBlock { Text = "Preview" };
        heading.Classes.Add("heading");
        body.Children.Add(heading);
        var hint = new TextBlock
        {
            Text = "These settings are used whenever a tone or a Studio Set part is previewed. To hear them, press ▶ on a tone in the tone list or on a part in the Studio Set panel (press it again to stop). They also apply to Enter / Space / double-click, Preview on select, Play Entire List and Single Patch. Tones in the list play on the Part channel; a Studio Set part plays on its own channel.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            FontSize = 12
        };
        hint.Classes.Add("sub");
        body.Children.Add(hint);
        body.Children.Add(modeBox);
        body.Children.Add(grid);
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { close }
        });
        Content = body;

        loading = false;
    }

    private void ShowFile()
    {
        // Shows only the file name, for example "song.mid" for a full path ending in that name; a
        // null or empty path shows the placeholder instead.
        fileText.Text = string.IsNullOrEmpty(settings.PreviewUserFile) ? "(no file chosen)" : System.IO.Path.GetFileName(settings.PreviewUserFile);
    }

    private async Task ChooseFile()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a MIDI file to preview tones with",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("MIDI files") { Patterns = new[] { "*.mid", "*.midi" } }
            }
        });
        // A cancelled picker returns an empty list, which leaves the stored path, the label and
        // onChanged untouched.
        if (picked.Count == 0)
        {
            return;
        }
        // AllowMultiple is false, so only the first item is used, converted to a local file-system
        // path.
        string path = picked[0].Path.LocalPath;
        settings.PreviewUserFile = path;
        ShowFile();
        // The tooltip carries the full path because the label shows only the name. It is set only
        // after a pick, so a path loaded with the window has no tooltip.
        ToolTip.SetTip(fileText, path);
        onChanged();
    }
}
