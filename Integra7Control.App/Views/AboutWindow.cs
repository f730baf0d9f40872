/*
 * Builds an About dialog entirely in code: a bordered panel with version text, a subtitle taken
 * from the supplied version label, contact lines in a two-column grid, then a line with the tone
 * count and settings path, and an OK row. The window reports its outcome through Close. The
 * version-history link closes it with the string "history", while OK, Enter and Escape close it
 * with no result. Link buttons open nothing themselves and pass their URL to the caller's openUrl
 * callback. Colours are read from ThemeManager's current palette when the window is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Theme;

namespace Integra7Control.App.Views;

public sealed class AboutWindow : Window
{
    public const string AppVersion = "2.0.0";
    public const string AppVersionDate = "November 1, 2026";

    // Title + stacked details (web/mail lines plus phone), ended by the OK row.
    public AboutWindow(string versionLabel, int toneCount, string settingsPath,
        Action<string> openUrl)
    {
        Title = "About Integra7Control";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = ThemeManager.UiFont;

        var p = ThemeManager.Current;
        var accent = ThemeManager.Brush(p.Accent);

        // Column 0 is a fixed 90-pixel label column, and column 1 takes the remaining width for
        // the values.
        var details = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*"),
            Margin = new Thickness(0, 16, 0, 0) };

        // Button styled as a link to the version notes.
        var historyLink = new Button { Content = "Version History", Classes = { "link" },
            FontSize = 13 };
        ToolTip.SetTip(historyLink, "What's new in each version.");
        historyLink.Click += (_, _) => Close("history");

        // Each call appends one Auto-height row, so r must equal the number of rows already added,
        // as the calls 0, 1, 2 below do, or controls land in the wrong row.
        void AddLine(int r, string label, Control value)
        {
            details.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = Text(label); l.Margin = new Thickness(0, 3); l.VerticalAlignment = VerticalAlignment.Center;
            value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(l, r); Grid.SetRow(value, r); Grid.SetColumn(value, 1);
            details.Children.Add(l); details.Children.Add(value);
        }

        // Text button presented as a link, with the URL as its tooltip.
        Button Link(string text, string url)
        {
            var b = new Button { Content = text, Classes = { "link" }, FontSize = 13 };
            ToolTip.SetTip(b, url);
            // The click only forwards the URL, so how web and mailto links actually open depends
            // on the openUrl callback.
            b.Click += (_, _) => openUrl(url);
            return b;
        }

        AddLine(0, "Website:", Link("www.harborsound.example", "https://www.harborsound.example"));
        AddLine(1, "EMail:", Link("info@harborsound.example", "mailto:info@harborsound.example"));
        // Plain bold text rather than a link, so this value has no click action.
        AddLine(2, "Text:", Text("555-0100 (USA)"));

        var company = Text("Harbor Sound Works", 28);
        company.Foreground = accent;
        company.Margin = new Thickness(0, 0, 0, 6);

        // The subtitle keeps only what follows the first " - " in versionLabel. For example,
        // "Device - 1.10" finds the separator at index 6 and slices from 9, giving "1.10". Without
        // a separator, the label is left out.
        var panel = new Border
        {
            BorderThickness = new Thickness(1), BorderBrush = ThemeManager.Brush(p.PanelBorder),
            Background = ThemeManager.Brush(p.Panel), Padding = new Thickness(20, 16),
            Child = new StackPanel
            {
                Children =
                {
                    Text($"Integra7Control      Version {AppVersion}      {AppVersionDate}", 16),
                    new TextBlock
                    {
                        Text = versionLabel.Contains(" - ")
                            ? "Roland Integra-7 Workbench  -  " + versionLabel[(versionLabel.IndexOf(" - ") + 3)..]
                            : "Roland Integra-7 Workbench",
                        FontSize = 12, Margin = new Thickness(0, 2, 0, 22), TextWrapping = TextWrapping.Wrap,
                        Foreground = ThemeManager.Brush(p.SubText),
                    },
                    company,
                    Text("100 Main Street"),
                    Text("Springfield, ST, 00000, USA"),
                    details,
                },
            },
        };

        // The newline puts the settings path on its own line, and wrapping keeps long paths inside
        // the fixed width.
        var count = new TextBlock
        {
            Text = $"{toneCount} tones and Studio Sets in the tone list.\nSettings: {settingsPath}",
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 10, 0, 0),
            Foreground = ThemeManager.Brush(p.SubText),
        };

        var ok = new Button { Content = "OK", Classes = { "accent" }, MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => Close();

        // OK is docked right before the history panel is added, because the DockPanel's last child
        // fills the remaining left space.
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(ok, Dock.Right);
        bottom.Children.Add(ok);
        bottom.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center, Children = { historyLink } });

        // Enter and Escape close with no result, like OK, so only the history link returns
        // "history".
        KeyDown += (_, e) => { if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Escape) Close(); };
        Content = new StackPanel { Margin = new Thickness(14), Children = { panel, count, bottom } };
    }

    /// <summary>
    /// Creates bold text at the given size, 13 by default, for the labels and headings built here.
    /// </summary>
    internal static TextBlock Text(string text, double size = 13) =>
        new() { Text = text, FontWeight = FontWeight.Bold, FontSize = size };
}
