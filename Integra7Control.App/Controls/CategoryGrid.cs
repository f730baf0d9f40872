/* Integra7 Control - cross-platform workbench for the Roland Integra-7 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Integra7Control.App.Controls;

/// <summary>
/// The categories as a grid of large tiles instead of the plain list - a
/// picture with the category name printed under it, each with the
/// number of tones in it.
///
/// The tiles are laid out again whenever the control's size changes, and
/// each tile scales its emblem and its lettering to fit. Choosing a tile
/// raises <see cref="TileClicked"/> with its ID.
///
/// Layout: the number of columns is chosen to fit the whole grid inside
/// the window while keeping every tile under a cap. The tiles are square
/// while their band allows.
/// </summary>
public sealed class CategoryGrid : Control
{
    /// <summary>
    /// <see cref="TileClicked"/>'s tile ID for the "Favourites" tile.
    /// </summary>
    public const int TileFavourites = 1000;

    /// <summary>The "Recent" tile's ID.</summary>
    public const int TileRecent = 1001;

    /// <summary>The "Studio Sets" tile's ID.</summary>
    public const int TileStudioSets = 1002;

    /// <summary>The Sound Bank tile's ID.</summary>
    public const int TileSoundBank = 1003;

    /// <summary>The Bank tile's ID.</summary>
    public const int TileBank = 1004;

    /// <summary>Raised, with the tile's ID, when a tile is chosen.</summary>
    public event Action<int>? TileClicked;

    private List<Tile> tiles = new();
    private readonly List<Rect> tileBounds = new();
    private int hoverIndex = -1;

    /// <summary>Creates the grid.</summary>
    public CategoryGrid()
    {
        // The tiles are painted directly, so they follow the chosen
        // application style themselves.
        Integra7Control.App.Theme.ThemeManager.Changed += () => InvalidateVisual();
        // Keeps text that overflows its tile from painting outside the control.
        ClipToBounds = true;
    }

    /// <summary>
    /// Replaces the tiles shown.
    /// </summary>
    /// <param name="newTiles">The tile list.</param>
    public void SetTiles(List<Tile> newTiles)
    {
        tiles = newTiles;
        // The old index may point past the end of the new list.
        hoverIndex = -1;
        // Lays out at once because OnSizeChanged will not fire when the size is unchanged. Before
        // the first arrange Bounds is empty, so the tiles appear only after a size change.
        Layout(Bounds.Size);
        InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        Layout(e.NewSize);
        InvalidateVisual();
    }

    /// <summary>
    /// Chooses the column count and the tile rectangles for the given
    /// available area.
    /// </summary>
    /// <param name="size">The available area.</param>
    private void Layout(Size size)
    {
        tileBounds.Clear();
        // Leaves tileBounds empty, so Render draws only the background and no point hits a tile
        // until the area is large enough.
        if (tiles.Count == 0 || size.Width < 50 || size.Height < 50)
            return;

        Rect area = new Rect(size).Deflate(12);
        const double gap = 10;

        // Pick the column count, from three to ten, whose tile size is the
        // largest, with tiles capped in size.
        int cols = 3;
        double best = -1;
        for (int c = 3; c <= 10; c++)
        {
            // Rounds up, so a partial last row still counts as a row.
            int rows = (tiles.Count + c - 1) / c;
            double w = (area.Width - gap * (c - 1)) / c;
            double h = (area.Height - gap * (rows - 1)) / Math.Max(1, rows);
            // Square tiles where the band allows.
            double s = Math.Min(w, Math.Min(h, 190));
            // A larger column count must beat the best size by more than half a pixel, so
            // near-ties keep the smaller count. For example, 12 tiles in a 600x400 area give 92.5
            // at three columns, 126.7 at four and 112 at five, so four columns win.
            if (s > best + 0.5)
            {
                best = s;
                cols = c;
            }
        }

        // This recomputes from the chosen count without the 190 cap, so tiles can grow wider than
        // the cap used in the search.
        int rowCount = (tiles.Count + cols - 1) / cols;
        double cellW = (area.Width - gap * (cols - 1)) / cols;
        // The whole grid, so any number of categories fits without scrolling.
        double cellH = Math.Min((area.Height - gap * (rowCount - 1)) / Math.Max(1, rowCount), cellW);

        for (int i = 0; i < tiles.Count; i++)
        {
            int col = i % cols;
            int row = i / cols;
            tileBounds.Add(new Rect(area.X + col * (cellW + gap),
                                    area.Y + row * (cellH + gap), cellW, cellH));
        }
    }

    /// <inheritdoc />
    public override void Render(DrawingContext g)
    {
        var p = Integra7Control.App.Theme.ThemeManager.Current;
        Rect full = new Rect(Bounds.Size);
        // Deflating by half the pen width keeps the 1-pixel stroke inside the control.
        g.DrawRectangle(Integra7Control.App.Theme.ThemeManager.Brush(p.GridBackground), new Pen(
            Integra7Control.App.Theme.ThemeManager.Brush(p.PanelBorder), 1), full.Deflate(0.5), 8, 8);

        IBrush accent = Integra7Control.App.Theme.ThemeManager.Brush(p.Accent);
        // Bounds may be fewer than tiles while the area is too small, so both counts limit the
        // loop.
        for (int i = 0; i < tiles.Count && i < tileBounds.Count; i++)
        {
            Tile tile = tiles[i];
            Rect r = tileBounds[i];
            bool used = tile.Count > 0;
            // Empty tiles never highlight, which matches their not raising TileClicked.
            bool hot = i == hoverIndex && used;

            g.DrawRectangle(Integra7Control.App.Theme.ThemeManager.Brush(hot ? p.TileHover : p.Tile),
                new Pen(hot ? accent : Integra7Control.App.Theme.ThemeManager.Brush(p.TileBorder),
                    hot ? 2 : 1), r.Deflate(0.5), 8, 8);

            Rect inner = r.Deflate(8);
            // The emblem takes the upper part of the tile and the labels
            // the lower, so they never overlap.
            double labelH = Math.Min(38, inner.Height * 0.36);
            Rect icon = new Rect(inner.X, inner.Y, inner.Width, inner.Height - labelH);
            Rect labels = new Rect(inner.X, inner.Bottom - labelH, inner.Width, labelH);
            double side = Math.Min(icon.Width, icon.Height);
            IconPainter.Draw(g, tile.Icon,
                new Rect(icon.X + (icon.Width - side) / 2, icon.Y + (icon.Height - side) / 2,
                    side, side), used);

            // The name and the count under it, centred; empty tiles are faded.
            double alpha = used ? 1.0 : 0.35;
            // The name size follows the tile width. A 142.5-wide tile gives 15, and anything below
            // 114 wide stays at 12.
            double fs = Math.Clamp(r.Width / 9.5, 12, 16);
            Rect nameArea = new Rect(labels.X, labels.Y, labels.Width, labels.Height * 0.58);
            Rect countArea = new Rect(labels.X, nameArea.Bottom, labels.Width,
                labels.Height - nameArea.Height);
            DrawCentred(g, tile.Name, nameArea, fs, bold: true, p.TileText, alpha);
            // Uses the singular form only for exactly one tone.
            DrawCentred(g, tile.Count + (tile.Count == 1 ? " tone" : " tones"), countArea,
                13, bold: false, p.TileSubText, alpha);
        }
    }

    /// <summary>
    /// Paints text centred horizontally and vertically in a rectangle,
    /// shrinking it until it fits the width.
    /// </summary>
    /// <param name="g">The drawing context.</param>
    /// <param name="text">The text to paint.</param>
    /// <param name="area">The rectangle to centre in.</param>
    /// <param name="size">The starting font size.</param>
    /// <param name="bold">Whether to use a bold weight.</param>
    /// <param name="colour">The text colour (0xAARRGGBB).</param>
    /// <param name="alpha">The transparency, from 0 to 1.</param>
    private static void DrawCentred(DrawingContext g, string text, Rect area,
        double size, bool bold, uint colour, double alpha)
    {
        var brush = new SolidColorBrush(Integra7Control.App.Theme.Palette.C(colour), alpha);
        Typeface tf = new Typeface(Integra7Control.App.Theme.ThemeManager.UiFont, FontStyle.Normal,
            bold ? FontWeight.Bold : FontWeight.Normal, FontStretch.Normal);

        FormattedText ft;
        while (true)
        {
            ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, tf, size, brush);
            // The shrinking stops at 9 even if the text is still too wide; it is then centred and
            // spills past both sides of the area.
            if (ft.Width <= area.Width || size <= 9.0)
                break;
            size -= 0.5;
        }
        g.DrawText(ft, new Point(area.X + (area.Width - ft.Width) / 2,
            area.Y + (area.Height - ft.Height) / 2));
    }

    /// <summary>
    /// Finds the tile under the given point.
    /// </summary>
    /// <param name="pos">The point.</param>
    /// <returns>The tile index, or -1.</returns>
    private int TileAt(Point pos)
    {
        for (int i = 0; i < tileBounds.Count; i++)
            if (tileBounds[i].Contains(pos))
                return i;
        return -1;
    }

    /// <inheritdoc />
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        int hit = TileAt(e.GetPosition(this));
        // Repaints only when the hovered tile changes, not on every move.
        if (hit != hoverIndex)
        {
            hoverIndex = hit;
            // The hand cursor shows only over tiles that can be chosen.
            Cursor = hit >= 0 && tiles[hit].Count > 0
                ? new Cursor(StandardCursorType.Hand)
                : Cursor.Default;
            InvalidateVisual();
        }
    }

    /// <inheritdoc />
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Without this the last tile stays highlighted after the pointer leaves.
        hoverIndex = -1;
        InvalidateVisual();
    }

    /// <inheritdoc />
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        int hit = TileAt(e.GetPosition(this));
        // Empty tiles are shown but cannot be chosen.
        if (hit >= 0 && hit < tiles.Count && tiles[hit].Count > 0)
            TileClicked?.Invoke(tiles[hit].Id);
    }

    /// <summary>
    /// One category tile.
    /// </summary>
    /// <param name="Id">The category ID, or a synthetic tile ID
    /// (<see cref="CategoryGrid.TileFavourites"/> etc.).</param>
    /// <param name="Name">The family name.</param>
    /// <param name="Count">The number of tones in it.</param>
    /// <param name="Icon">The figure the tile is drawn with.</param>
    public sealed record Tile(int Id, string Name, int Count, TileIcon Icon);
}
