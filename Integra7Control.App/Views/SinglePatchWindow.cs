/*
 * A fixed-size dialog that turns three numeric boxes (bank MSB, bank LSB and patch 1-128) into a
 * Tone and hands it to the send, play and save callbacks supplied by the caller. Every box change
 * re-runs ShowInfo. ShowInfo looks the numbers up in the shared SoundList and describes one of
 * three cases: a listed tone, a user-tone bank or an unknown patch. Current repeats the lookup
 * when a button is clicked, so each button acts on the boxes' latest values. The window itself
 * only builds Tones; the callbacks do the actual work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Integra7Control.App.Theme;
using Integra7Control.Core.Sounds;

namespace Integra7Control.App.Views;

/// <summary>
/// Auditions a single patch (bank MSB / LSB / program) on the Integra-7, without building a
/// Studio Set: Send just selects it, Play previews it.
/// </summary>
public sealed class SinglePatchWindow : Window
{
    private readonly SoundList soundList;
    private readonly NumericUpDown msbBox;
    private readonly NumericUpDown lsbBox;
    private readonly NumericUpDown patchBox;
    private readonly TextBlock info;

    public SinglePatchWindow(SoundList soundList, Func<Tone, bool> onSend, Func<Tone, Task> onPlay, Func<Tone, Task> onSave)
    {
        this.soundList = soundList;
        Title = "Single Patch";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        // The boxes start at MSB 89, LSB 64 and patch 1. The patch box is 1-based, and its hint
        // says it goes out as Program Change 0-127.
        msbBox = Box(0, 127, 89);
        lsbBox = Box(0, 127, 64);
        patchBox = Box(1, 128, 1);
        // Box has already set the initial values before these handlers are attached, so no event
        // fires while info is still null.
        foreach (var box in new[] { msbBox, lsbBox, patchBox })
            box.ValueChanged += (_, _) => ShowInfo();

        // The label and box columns size to their content, and the hint column takes the remaining
        // width.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        AddEntryRow(0, "Bank MSB:", msbBox, "CC 0", ref grid);
        AddEntryRow(1, "Bank LSB:", lsbBox, "CC 32", ref grid);
        AddEntryRow(2, "Patch:", patchBox, "1-128 (sent as Program Change 0-127)", ref grid);

        info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MinHeight = 40 };

        Button send = new() { Content = "Send", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        send.Classes.Add("accent");
        ToolTip.SetTip(send, "Select this bank and patch on the Integra-7 (Part channel) without playing it.");
        send.Click += (_, _) => onSend(Current());

        Button play = new() { Content = "Play", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(play, "Send it and play the preview (Preview Options). Press again to stop.");
        play.Click += async (_, _) => await onPlay(Current());

        Button save = new() { Content = "Save...", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(save, "Add it to Saved Patches.");
        // The looked-up Tone can be a Studio Set entry from the list. For one of those, a message
        // goes into info instead of calling onSave, and it stays there until the next box change.
        save.Click += async (_, _) =>
        {
            Tone tone = Current();
            if (tone.IsStudioSet)
                info.Text = "Studio Sets can't be saved as patches.";
            else
                await onSave(tone);
        };

        Button close = new() { Content = "Close", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        close.Click += (_, _) => Close();

        TextBlock heading = new() { Text = "Single Patch" };
        heading.Classes.Add("heading");
        StackPanel panel = new() { Margin = new Thickness(20) };
        panel.Children.Add(heading);
        panel.Children.Add(grid);
        panel.Children.Add(info);

        StackPanel buttonRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        buttonRow.Children.Add(send);
        buttonRow.Children.Add(play);
        buttonRow.Children.Add(save);
        buttonRow.Children.Add(close);
        panel.Children.Add(buttonRow);

        Content = panel;
        // This call is needed because the default values never raised ValueChanged.
        ShowInfo();
    }

    /// <summary>
    /// A null Value falls back to 0, 0 and 1, the boxes' minimums.
    /// </summary>
    private (int Msb, int Lsb, int Patch) Numbers() =>
        ((int)(msbBox.Value ?? 0), (int)(lsbBox.Value ?? 0), (int)(patchBox.Value ?? 1));

    /// <summary>The Tone for the boxes' current values.</summary>
    private Tone Current()
    {
        var (msb, lsb, patch) = Numbers();
        // A negative index means no listed tone matches these three numbers.
        int index = soundList.FindTone(msb, lsb, patch);
        if (index >= 0)
            return soundList.Tones[index];
        // An unlisted number gets a Tone named from its bank. For example, MSB 89, LSB 64, patch 1
        // becomes "Patch 89:64 #1", or "User tone …" for a user bank. It has an empty short name
        // and category, and its expansion is taken from the bank.
        return new Tone
        {
            Msb = msb,
            Lsb = lsb,
            Patch = patch,
            Name = SoundList.IsUserToneBank(msb, lsb) ? $"User tone {msb}:{lsb} #{patch}" : $"Patch {msb}:{lsb} #{patch}",
            ShortName = "",
            Category = "",
            Expansion = SoundList.ExpansionForBank(msb, lsb),
        };
    }

    private void ShowInfo()
    {
        var (msb, lsb, patch) = Numbers();
        int index = soundList.FindTone(msb, lsb, patch);
        if (index >= 0)
        {
            Tone tone = soundList.Tones[index];
            Expansion? expansion = SoundList.FindExpansion(tone.Expansion);
            // This produces, for example, "Name   (Category, bank, needs Id)". An empty category
            // or a missing expansion drops that part.
            info.Text = $"{tone.Name}   ({(tone.Category.Length > 0 ? tone.Category + ", " : "")}{soundList.DescribeBank(msb, lsb)}{(expansion is not null ? ", needs " + expansion.Id : "")})";
        }
        else if (SoundList.IsUserToneBank(msb, lsb))
            info.Text = $"A user tone ({soundList.DescribeBank(msb, lsb)}) - its name is only in the Integra-7.";
        else
            info.Text = $"Not in the tone list - {soundList.DescribeBank(msb, lsb)}.";
    }

    /// <summary>
    /// Builds a whole-number spin box 120 wide, limited to min..max.
    /// </summary>
    internal static NumericUpDown Box(decimal min, decimal max, decimal value) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = value,
        Increment = 1,
        FormatString = "0",
        Width = 120,
    };

    /// <summary>
    /// Each call appends one Auto row. The row argument must equal the number of rows already
    /// added, so that the label (column 0), box (column 1) and hint (column 2) land in that new
    /// row.
    /// </summary>
    private static void AddEntryRow(int row, string label, Control box, string hint, ref Grid grid)
    {
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        TextBlock labelBlock = new() { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3) };
        TextBlock hintBlock = new() { Text = hint, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 3, 0, 3), FontSize = 12 };
        hintBlock.Classes.Add("sub");
        Grid.SetRow(labelBlock, row);
        Grid.SetRow(box, row);
        Grid.SetRow(hintBlock, row);
        Grid.SetColumn(box, 1);
        Grid.SetColumn(hintBlock, 2);
        box.Margin = new Thickness(0, 3);
        grid.Children.Add(labelBlock);
        grid.Children.Add(box);
        grid.Children.Add(hintBlock);
    }
}
