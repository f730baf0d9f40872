/*
 * Builds in code the visual template for one tone-list row: a fixed-height Border around an
 * eleven-column Grid of TextBlocks and Buttons. Every shown value, brush, tooltip and visibility
 * flag is a Binding by property name, so the row shows its data only once a DataContext with those
 * properties is set. Local helpers put each cell into the shared grid and give each button the
 * "cell" class plus a class for its kind.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;

namespace Integra7Control.App.Views;

public partial class MainWindow : Window, IStudioSetHost
{
    /// <summary>
    /// Path markup that NewIcon parses with Geometry.Parse for each row built.
    /// </summary>
    private const string SaveIconData =
        "M15,9 L5,9 L5,5 L15,5 Z M12,19 A3,3 0 0,1 9,16 A3,3 0 0,1 12,13 A3,3 0 0,1 15,16 A3,3 0 0,1 12,19 Z M17,3 L5,3 C3.89,3 3,3.9 3,5 L3,19 A2,2 0 0,0 5,21 L19,21 A2,2 0 0,0 21,19 L21,7 Z";

    // One row of the tone list: accent strip, favourite star, details, and play/send/save actions.
    private Control BuildToneRow()
    {
        // The fixed height makes every row in the list the same height.
        var row = new Border { Height = 26 };
        row.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
        // This bound tip covers the row, while the play, send and save buttons set their own tips
        // further down.
        row.Bind(ToolTip.TipProperty, new Binding("Tip"));

        // Every column except Name (column 4) has a fixed pixel width, and Name's star width takes
        // what is left. The fixed columns add up to 4+32+64+52+130+62+56+44+50+50 = 544 pixels, so
        // in a 744-pixel row Name gets 200.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(4, GridUnitType.Pixel),
                new ColumnDefinition(32, GridUnitType.Pixel),
                new ColumnDefinition(64, GridUnitType.Pixel),
                new ColumnDefinition(52, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(130, GridUnitType.Pixel),
                new ColumnDefinition(62, GridUnitType.Pixel),
                new ColumnDefinition(56, GridUnitType.Pixel),
                new ColumnDefinition(44, GridUnitType.Pixel),
                new ColumnDefinition(50, GridUnitType.Pixel),
                new ColumnDefinition(50, GridUnitType.Pixel),
            }
        };
        row.Child = grid;

        // The accent has no width of its own, so it fills the 4-pixel column 0.
        var accent = new Border();
        Grid.SetColumn(accent, 0);
        accent.Bind(Border.BackgroundProperty, new Binding("BarBrush"));
        grid.Children.Add(accent);

        var star = NewCellButton(1, "star");
        star.Bind(ContentControl.ContentProperty, new Binding("Star"));
        star.Bind(Button.ForegroundProperty, new Binding("StarBrush"));
        // When the star is hidden, its column keeps its fixed 32 pixels and shows empty.
        star.Bind(Button.IsVisibleProperty, new Binding("CanFavourite"));

        AddText(2, "Category");

        var number = AddText(3, "ListNo");
        number.HorizontalAlignment = HorizontalAlignment.Right;
        // The right margin of 14 is larger than the default 6, so right-aligned numbers end short
        // of the next column.
        number.Margin = new Thickness(6, 0, 14, 0);

        var name = AddText(4, "Name");
        name.TextTrimming = TextTrimming.CharacterEllipsis;

        var bank = AddText(5, "Bank");
        bank.TextTrimming = TextTrimming.CharacterEllipsis;

        AddText(6, "Needs");

        var program = AddText(7, "Patch");
        program.HorizontalAlignment = HorizontalAlignment.Right;
        program.Margin = new Thickness(6, 0, 14, 0);

        var play = NewCellButton(8, "play");
        play.Bind(ContentControl.ContentProperty, new Binding("PlayText"));
        play.FontSize = 13;
        play.Bind(Button.ForegroundProperty, new Binding("PlayBrush"));
        play.Bind(Button.IsVisibleProperty, new Binding("CanPlay"));
        ToolTip.SetTip(play, "Send the tone and play the preview (opens Preview Options). Click again to stop.");

        var send = NewCellButton(9, "send");
        send.Bind(Button.ForegroundProperty, new Binding("SendBrush"));
        ToolTip.SetTip(send, "Send the tone to the Integra-7 (bank select + program change on the Part channel).");
        // The send button has no visibility binding, so it shows on every row.
        send.Content = NewIcon(SendIconData);

        var save = NewCellButton(10, "save");
        save.Bind(Button.ForegroundProperty, new Binding("SaveBrush"));
        save.Bind(Button.IsVisibleProperty, new Binding("CanSave"));
        ToolTip.SetTip(save, "Save the tone to your Saved Patches.");
        save.Content = NewIcon(SaveIconData);

        return row;

        // Each text cell shares the row's TextBrush. The block is returned so callers can change
        // alignment, margin or trimming after it is added.
        TextBlock AddText(int column, string path)
        {
            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };
            Grid.SetColumn(text, column);
            text.Bind(TextBlock.TextProperty, new Binding(path));
            text.Bind(TextBlock.ForegroundProperty, new Binding("TextBrush"));
            grid.Children.Add(text);
            return text;
        }

        // The "cell" class and the kind class are there for style selectors; no command or handler
        // is attached here.
        Button NewCellButton(int column, string kind)
        {
            var button = new Button();
            Grid.SetColumn(button, column);
            button.Classes.Add("cell");
            button.Classes.Add(kind);
            grid.Children.Add(button);
            return button;
        }

        // Makes a new 14-by-14 PathIcon each time, so no geometry is shared between rows.
        static PathIcon NewIcon(string data) => new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = Geometry.Parse(data)
        };
    }
}
