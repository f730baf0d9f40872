/*
 * Loads the XAML markup, applies the light palette before any window exists, and, only under a
 * classic desktop lifetime, creates the main window before Avalonia's base completion runs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Integra7Control.App.Theme;
using Integra7Control.App.Views;

namespace Integra7Control.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        ThemeManager.Apply(Palette.WindowsLight);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
