/* Integra7 Control - cross-platform workbench for the Roland Integra-7 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Integra7Control.App.Theme;

/// <summary>
/// The user-selectable colour styles.
///
/// The category grid and the instrument knobs are painted directly on to a
/// surface with drawing calls, so they can only use colours that the program
/// supplies itself. The rest of the interface - buttons, text boxes, combo
/// boxes, checkboxes and the tone names - is made of stock Avalonia
/// controls, and those can be given their colours as resources. Restyling
/// the application means doing both: pushing the palette into the resource
/// dictionary, which re-colours all the controls, and repainting the drawn
/// surfaces from the same palette.
///
/// All colours are stored as 0xAARRGGBB.
/// </summary>
public sealed class Palette
{
    // Values are ARGB: the high byte is alpha, and everything here is opaque.
    public uint Window;
    public uint Panel;
    public uint PanelBorder;
    public uint ListBorder;
    public uint Widget;
    public uint WidgetHover;
    public uint WidgetBorder;
    public uint Text;
    public uint SubText;
    public uint Accent;
    /// <summary>Text on the accent-coloured button.</summary>
    public uint OnAccent;
    public uint RowEven;
    public uint RowOdd;
    public uint Selection;
    public uint SelectionText;
    public uint Header;
    /// <summary>
    /// The knob colours are read directly by the drawn knob and fader and are never pushed as
    /// resources.
    /// </summary>
    public uint KnobTrack;
    public uint KnobFace;
    public uint KnobBorder;
    /// <summary>
    /// GridBackground, the tile colours and ScrollThumb are likewise not pushed by Apply; only code
    /// that paints reads them.
    /// </summary>
    public uint GridBackground;

    // The category grid's tiles, which are drawn directly into the
    // grid's canvas.
    public uint Tile;
    public uint TileHover;
    public uint TileBorder;
    public uint TileText;
    public uint TileSubText;

    /// <summary>The heart that marks a tone as a favourite.</summary>
    public uint Favourite;

    /// <summary>The colour of the tone that matches the connected Integra-7.</summary>
    public uint CurrentTone;

    /// <summary>The colour of warnings.</summary>
    public uint Warning;

    /// <summary>The thumb of a scroll bar.</summary>
    public uint ScrollThumb;

    /// <summary>A tooltip's background.</summary>
    public uint Tooltip;

    /// <summary>The style's display name.</summary>
    public string Name = "";

    /// <summary>Whether the style is dark overall, which decides the system icons.</summary>
    public bool IsDark => Brightness(Window) < 0.5;

    /// <summary>
    /// Converts one of the ARGB values above into an Avalonia colour.
    /// </summary>
    public static Color C(uint argb) => Color.FromUInt32(argb);

    /// <summary>
    /// Perceived brightness from 0 to 1, weighting green most and blue least, with alpha ignored.
    /// The weights sum to 1, so a grey of level v/255 comes out as v/255. The dark window
    /// 0xff202020 gives about 0.13, below the 0.5 that IsDark tests, while the light window
    /// 0xfff3f3f3 gives about 0.95.
    /// </summary>
    private static double Brightness(uint argb)
    {
        double r = ((argb >> 16) & 0xff) / 255.0;
        double g = ((argb >> 8) & 0xff) / 255.0;
        double b = (argb & 0xff) / 255.0;
        return Math.Sqrt(0.241 * r * r + 0.691 * g * g + 0.068 * b * b);
    }

    /// <summary>Returns the palette of a style, clamped to the known styles.</summary>
    public static Palette Get(int style) => All[Math.Clamp(style, 0, NumStyles - 1)];

    /// <summary>The light style.</summary>
    public const int WindowsLight = 0;
    /// <summary>
    /// Like the other style constants, this is an index into All, so the entries there must stay in
    /// constant order.
    /// </summary>
    public const int LightGray = 1;

    /// <summary>The dark style.</summary>
    public const int WindowsDark = 2;
    public const int SteelBlue = 3;
    /// <summary>
    /// Must equal the length of All. Get and Apply clamp against it, so an out-of-range style falls
    /// back to the nearest end: 9 gives SteelBlue and -1 gives WindowsLight.
    /// </summary>
    public const int NumStyles = 4;

    /// <summary>The order in which the styles are offered to the user.</summary>
    public static readonly int[] DisplayOrder = { WindowsLight, LightGray, SteelBlue, WindowsDark };

    /// <summary>
    /// Indexed by the style constants. Each entry's Window colour decides IsDark, and through it
    /// the Avalonia theme variant Apply requests.
    /// </summary>
    private static readonly Palette[] All =
    {
        // 0 Windows 11 light
        new Palette
        {
            Name = "Windows 11 light",
            Window = 0xfff3f3f3, Panel = 0xfffbfbfb, PanelBorder = 0xffe0e0e0,
            ListBorder = 0xffb4b4b4,
            Widget = 0xffffffff, WidgetHover = 0xfff5f5f5, WidgetBorder = 0xffc8c8c8,
            Text = 0xff1b1b1b, SubText = 0xff5f5f5f, Accent = 0xff0067c0,
            OnAccent = 0xffffffff,
            RowEven = 0xffffffff, RowOdd = 0xfff5f5f5,
            Selection = 0xffcce4f7, SelectionText = 0xff1b1b1b,
            Header = 0xfff3f3f3,
            KnobTrack = 0xffc4c4c4, KnobFace = 0xffffffff, KnobBorder = 0xff9a9a9a,
            GridBackground = 0xffffffff,
            Tile = 0xfff3f4f8, TileHover = 0xffdce5f7, TileBorder = 0xffd6dae3,
            TileText = 0xff1b1b1b, TileSubText = 0xff5f5f5f,
            Favourite = 0xffc28a00, CurrentTone = 0xffe05a00, Warning = 0xffb85400,
            ScrollThumb = 0xffa0a0a0, Tooltip = 0xffffffff,
        },
        // 1 Light gray
        new Palette
        {
            Name = "Light gray",
            Window = 0xffe6e6e6, Panel = 0xffcccccc, PanelBorder = 0xffadadad,
            ListBorder = 0xff8a8a8a,
            Widget = 0xfff4f4f4, WidgetHover = 0xffe8e8e8, WidgetBorder = 0xff8a8a8a,
            Text = 0xff111111, SubText = 0xff3a3a3a, Accent = 0xff0067c0,
            OnAccent = 0xffffffff,
            RowEven = 0xffbbbbbb, RowOdd = 0xffc3c3c3,
            Selection = 0xff0067c0, SelectionText = 0xffffffff,
            Header = 0xffcccccc,
            KnobTrack = 0xffa2a2a2, KnobFace = 0xfffbfbfb, KnobBorder = 0xff7a7a7a,
            GridBackground = 0xffffffff,
            Tile = 0xfff2f4f8, TileHover = 0xffdce5f7, TileBorder = 0xffc6cbd8,
            TileText = 0xff111111, TileSubText = 0xff3a3a3a,
            Favourite = 0xffa86e00, CurrentTone = 0xffe05a00, Warning = 0xffb85400,
            ScrollThumb = 0xff7a7a7a, Tooltip = 0xfff4f4f4,
        },
        // 2 Windows 11 dark
        new Palette
        {
            Name = "Windows 11 dark",
            Window = 0xff202020, Panel = 0xff2b2b2b, PanelBorder = 0xff3a3a3a,
            ListBorder = 0xff555555,
            Widget = 0xff373737, WidgetHover = 0xff404040, WidgetBorder = 0xff555555,
            Text = 0xffffffff, SubText = 0xffc5c5c5, Accent = 0xff4cc2ff,
            OnAccent = 0xff000000,
            RowEven = 0xff272727, RowOdd = 0xff2d2d2d,
            Selection = 0xff3d4a57, SelectionText = 0xffffffff,
            Header = 0xff2b2b2b,
            KnobTrack = 0xff5a5a5a, KnobFace = 0xff454545, KnobBorder = 0xff6a6a6a,
            GridBackground = 0xff272727,
            Tile = 0xff323232, TileHover = 0xff3d4a57, TileBorder = 0xff454545,
            TileText = 0xffffffff, TileSubText = 0xffc5c5c5,
            Favourite = 0xffffc83d, CurrentTone = 0xffff8a3d, Warning = 0xffffa726,
            ScrollThumb = 0xff6a6a6a, Tooltip = 0xff2b2b2b,
        },
        // 3 Steel blue
        new Palette
        {
            Name = "Steel blue",
            Window = 0xffdde3ea, Panel = 0xffc9d3de, PanelBorder = 0xff9aa9ba,
            ListBorder = 0xff7f90a3,
            Widget = 0xfff3f6f9, WidgetHover = 0xffe6ebf1, WidgetBorder = 0xff8696a8,
            Text = 0xff18222e, SubText = 0xff3d4b5b, Accent = 0xff24476e,
            OnAccent = 0xffffffff,
            RowEven = 0xffbcc8d5, RowOdd = 0xffc4cfdb,
            Selection = 0xff24476e, SelectionText = 0xffffffff,
            Header = 0xffc9d3de,
            KnobTrack = 0xff9aabbe, KnobFace = 0xfff8fafc, KnobBorder = 0xff71839a,
            GridBackground = 0xfff3f6f9,
            Tile = 0xffe8edf3, TileHover = 0xffd5dfea, TileBorder = 0xffa9b7c6,
            TileText = 0xff18222e, TileSubText = 0xff3d4b5b,
            Favourite = 0xffa86e00, CurrentTone = 0xffe05a00, Warning = 0xffb85400,
            ScrollThumb = 0xff71839a, Tooltip = 0xfff3f6f9,
        },
    };
}

/// <summary>
/// Keeps track of the chosen style and applies it.
///
/// <see cref="CurrentStyle"/> is whatever the last <see cref="Apply"/> call
/// set it to.
/// </summary>
public static class ThemeManager
{
    /// <summary>The style currently applied.</summary>
    public static int CurrentStyle { get; private set; }

    /// <summary>The colours currently applied.</summary>
    public static Palette Current { get; private set; } = Palette.Get(Palette.WindowsLight);

    /// <summary>Raised after a style has been applied, so the drawn controls repaint.</summary>
    public static event Action? Changed;

    /// <summary>
    /// A solid brush of the given colour, given as an AARRGGBB word.
    /// </summary>
    public static IBrush Brush(uint argb) =>
        new SolidColorBrush(Palette.C(argb), 1);

    /// <summary>
    /// Applies a style: pushes it into the resource dictionary, which
    /// re-colours every stock control, and remembers it for the drawn
    /// surfaces. Subscribers are told to repaint.
    /// </summary>
    public static void Apply(int style)
    {
        // Before the Avalonia application exists this returns without touching anything. Current,
        // CurrentStyle and the resources stay as they were, and Changed is not raised.
        var app = Application.Current;
        if (app == null)
            return;

        // Get clamps the index and CurrentStyle is clamped the same way, so the two always
        // describe the same style, even for an out-of-range request.
        Palette p = Palette.Get(style);
        Current = p;
        CurrentStyle = Math.Clamp(style, 0, Palette.NumStyles - 1);

        // Avalonia's own glyphs and borders follow the theme variant, so it
        // is set to match the style's overall brightness.
        app.RequestedThemeVariant = p.IsDark ? ThemeVariant.Dark : ThemeVariant.Light;

        // Entries are overwritten in place on every call. A key set for only some styles would
        // keep the previous style's value afterwards, so every key here is set for every style.
        var r = app.Resources;
        // Each call stores a new brush per key, replacing the previous style's brush rather than
        // changing it.
        void Set(string key, uint argb) => r[key] = Brush(argb);
        // The system accent resources are colours, not brushes.
        void SetColor(string key, uint argb) => r[key] = Palette.C(argb);

        Set("I7Window", p.Window);
        Set("I7Panel", p.Panel);
        Set("I7PanelBorder", p.PanelBorder);
        Set("I7ListBorder", p.ListBorder);
        Set("I7Widget", p.Widget);
        Set("I7WidgetHover", p.WidgetHover);
        Set("I7WidgetBorder", p.WidgetBorder);
        Set("I7Text", p.Text);
        Set("I7SubText", p.SubText);
        Set("I7Accent", p.Accent);
        Set("I7OnAccent", p.OnAccent);
        Set("I7RowEven", p.RowEven);
        Set("I7RowOdd", p.RowOdd);
        Set("I7Selection", p.Selection);
        Set("I7SelectionText", p.SelectionText);
        Set("I7Header", p.Header);
        // The reserved meanings, pushed here so they follow every style.
        Set("I7Favourite", p.Favourite);
        Set("I7CurrentTone", p.CurrentTone);
        Set("I7Warning", p.Warning);
        Set("I7Tooltip", p.Tooltip);

        // The native accent colours, light and dark variants alike, so an
        // accent-styled button is this style's accent however it was styled.
        SetColor("SystemAccentColor", p.Accent);
        SetColor("SystemAccentColorDark1", p.Accent);
        SetColor("SystemAccentColorDark2", p.Accent);
        SetColor("SystemAccentColorDark3", p.Accent);
        SetColor("SystemAccentColorLight1", p.Accent);
        SetColor("SystemAccentColorLight2", p.Accent);
        SetColor("SystemAccentColorLight3", p.Accent);

        // Controls. Overriding the stock theme resources repaints every
        // button, combo box and text box in the application.
        Set("ButtonBackground", p.Widget);
        Set("ButtonBackgroundPointerOver", p.WidgetHover);
        // A pressed button takes the selection pair, so its text uses SelectionText, which each
        // palette chooses to read on Selection.
        Set("ButtonBackgroundPressed", p.Selection);
        Set("ButtonBackgroundDisabled", p.Panel);
        Set("ButtonForeground", p.Text);
        Set("ButtonForegroundPointerOver", p.Text);
        Set("ButtonForegroundPressed", p.SelectionText);
        Set("ButtonForegroundDisabled", p.SubText);
        Set("ButtonBorderBrush", p.WidgetBorder);
        Set("ButtonBorderBrushPointerOver", p.Accent);
        Set("ButtonBorderBrushPressed", p.Accent);
        Set("ButtonBorderBrushDisabled", p.PanelBorder);
        Set("RepeatButtonBackgroundDisabled", p.Widget);
        Set("RepeatButtonForegroundDisabled", p.SubText);

        Set("ComboBoxBackground", p.Widget);
        Set("ComboBoxBackgroundPointerOver", p.WidgetHover);
        Set("ComboBoxBackgroundPressed", p.WidgetHover);
        Set("ComboBoxBackgroundFocused", p.Widget);
        Set("ComboBoxBackgroundDisabled", p.Panel);
        Set("ComboBoxForeground", p.Text);
        Set("ComboBoxForegroundFocused", p.Text);
        Set("ComboBoxForegroundDisabled", p.SubText);
        Set("ComboBoxBorderBrush", p.WidgetBorder);
        Set("ComboBoxBorderBrushPointerOver", p.Accent);
        Set("ComboBoxBorderBrushPressed", p.Accent);
        // The combo box's drop-down surfaces and glyph.
        Set("ComboBoxDropDownBackground", p.Panel);
        Set("ComboBoxDropDownBorderBrush", p.PanelBorder);
        Set("ComboBoxDropDownGlyphForeground", p.SubText);
        Set("ComboBoxItemForeground", p.Text);
        Set("ComboBoxItemBackgroundPointerOver", p.WidgetHover);
        Set("ComboBoxItemBackgroundSelected", p.Selection);
        Set("ComboBoxItemBackgroundSelectedPointerOver", p.Selection);
        Set("ComboBoxItemForegroundSelected", p.SelectionText);
        Set("ComboBoxItemForegroundSelectedPointerOver", p.SelectionText);

        Set("TextControlBackground", p.Widget);
        Set("TextControlBackgroundPointerOver", p.WidgetHover);
        Set("TextControlBackgroundFocused", p.Widget);
        Set("TextControlBackgroundDisabled", p.Panel);
        Set("TextControlForeground", p.Text);
        Set("TextControlForegroundPointerOver", p.Text);
        Set("TextControlForegroundFocused", p.Text);
        Set("TextControlForegroundDisabled", p.SubText);
        Set("TextControlBorderBrush", p.WidgetBorder);
        Set("TextControlBorderBrushPointerOver", p.Accent);
        Set("TextControlBorderBrushFocused", p.Accent);
        Set("TextControlPlaceholderForeground", p.SubText);
        Set("TextControlSelectionHighlightColor", p.Accent);

        Set("CheckBoxForegroundUnchecked", p.Text);
        Set("CheckBoxForegroundChecked", p.Text);
        Set("CheckBoxForegroundUncheckedPointerOver", p.Text);
        Set("CheckBoxForegroundCheckedPointerOver", p.Text);
        Set("CheckBoxCheckBackgroundFillChecked", p.Accent);
        Set("CheckBoxCheckBackgroundFillCheckedPointerOver", p.Accent);
        Set("CheckBoxCheckBackgroundStrokeUnchecked", p.WidgetBorder);
        // The check glyph sits on the Accent fill, so it takes OnAccent, the palette's text colour
        // for accent backgrounds.
        Set("CheckBoxCheckGlyphForegroundChecked", p.OnAccent);
        Set("CheckBoxCheckGlyphForegroundCheckedPointerOver", p.OnAccent);

        Set("ToolTipBackground", p.Tooltip);
        Set("ToolTipForeground", p.Text);
        Set("ToolTipBorderBrush", p.PanelBorder);
        Set("MenuFlyoutPresenterBackground", p.Panel);
        Set("MenuFlyoutItemBackgroundPointerOver", p.Selection);

        // Raised last, after Current and every resource are set, so the drawn controls repaint
        // from the new palette. They subscribe through this static event from their constructors.
        Changed?.Invoke();
    }

    /// <summary>
    /// The application's default UI font.
    /// </summary>
    public static FontFamily UiFont { get; } =
        OperatingSystem.IsWindows() ? new FontFamily("Segoe UI") : FontFamily.Default;
}
