/* Integra7 Control - cross-platform workbench for the Roland Integra-7 */
using System;
using Avalonia.Controls;

namespace Integra7Control.App.Views;

/// <summary>
/// Shows the application's version history, which lives in the text file
/// that is shipped with the program. A checkbox lets the user switch off
/// showing it every time the application starts.
/// </summary>
public sealed class VersionHistoryWindow : Window
{
    /// <summary>
    /// The name of the embedded text resource, and of the file that is
    /// shipped with the application.
    /// </summary>
    public const string FileName = "Integra7VersionHistory.txt";

    private readonly CheckBox showOnStartup = new() { Content = "Show version history on startup" };

    /// <summary>
    /// Creates the window.
    /// </summary>
    /// <param name="showAtStartup">The current state of the checkbox.</param>
    public VersionHistoryWindow(bool showAtStartup)
    {
        // The title keeps the Integra-7 name even when the product name changes.
        Title = "Roland Integra-7 Workbench - Version History";
        Width = 680;
        Height = 600;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = Integra7Control.App.Theme.ThemeManager.UiFont;

        // The caller's setting goes in here, and ShowOnStartup reads it back after the window
        // closes. An unset (null) state reads as false.
        showOnStartup.IsChecked = showAtStartup;

        var text = new TextBox
        {
            Text = Load(),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
            FontFamily = new Avalonia.Media.FontFamily("Consolas, Menlo, monospace"),
            FontSize = 12,
        };

        var close = new Button
        {
            Content = "Close",
            MinWidth = 90,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();

        // In a DockPanel the child added last fills the remaining space. Docking Close to the
        // right therefore leaves the rest of the row to the checkbox.
        var buttons = new DockPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        buttons.Children.Add(close);
        buttons.Children.Add(showOnStartup);

        var panel = new DockPanel { Margin = new Avalonia.Thickness(14) };
        // The button row is added before the text box so that the text box, added last, takes all
        // the height left over.
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        panel.Children.Add(text);
        Content = panel;
    }

    /// <summary>Whether the window should be shown when the application starts.</summary>
    public bool ShowOnStartup => showOnStartup.IsChecked == true;

    /// <summary>
    /// Reads the text from the embedded resource. If it cannot be read, the
    /// window says so rather than showing nothing.
    /// </summary>
    private static string Load()
    {
        try
        {
            // The resource is looked up by exactly FileName, so the embedded resource's name must
            // match it. A missing resource gives null here rather than an exception.
            using var stream = System.Reflection.Assembly
                .GetExecutingAssembly().GetManifestResourceStream(FileName);
            if (stream == null)
                return "(The version history could not be read.)";
            using var reader = new System.IO.StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception e)
        {
            // Any read failure becomes the window's text, so the constructor never throws over a
            // missing history.
            return $"(The version history could not be read: {e.Message})";
        }
    }
}
