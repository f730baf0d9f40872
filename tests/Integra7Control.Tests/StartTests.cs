/*
 * Startup test. Opens the main window with the version history left open and checks the start-up
 * state. That covers the tile grid, the INTEGRA-7 chosen as MIDI Out and In, the connection, the
 * Studio Set title, the parts read, and the settings file written under the test home folder.
 * Clearing the history window's checkbox and closing it must turn off ShowVersionHistoryOnStartup
 * in the saved settings.
 */
using Avalonia.Headless.XUnit;
using Integra7Control.App.Views;
using Integra7Control.Core.Settings;

namespace Integra7Control.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_shows_the_tiles_and_history_connects_to_the_INTEGRA_reads_the_parts_and_writes_the_settings()
    {
        // closeHistory: false keeps the version history window open, so the second half can find
        // and close it.
        var w = await Ui.StartAsync(closeHistory: false);

        Assert.True(w.TileGrid.IsVisible);
        Assert.Equal("INTEGRA-7", w.OutBox.SelectedItem);
        Assert.Equal("INTEGRA-7", w.InBox.SelectedItem);
        Assert.Equal("Connected", w.PortStatus.Text);
        Assert.Equal("Studio Set 1 - INIT STUDIO", w.StudioSetTitle.Text);
        // The parts status must not report parts that failed to answer.
        Assert.DoesNotContain("not answered", w.PartsStatus.Text);
        // The first part row's grid holds its channel in Children[1]. Part 1 shows channel 1.
        Assert.Equal("1", w.PartsLeft.Children.OfType<Avalonia.Controls.Border>().First().Child is Avalonia.Controls.Grid g
            ? ((Avalonia.Controls.TextBlock)g.Children[1]).Text : null);
        // The settings path is built from TestSetup.Home, so this run never touches the user's
        // real settings.
        Assert.Contains(Path.Combine(TestSetup.Home, ".config", "Tallowmere Labs", "Integra7Control Workbench"), WorkbenchSettings.FilePath);
        Assert.True(File.Exists(WorkbenchSettings.FilePath));

        // The version history is shown at start until its checkbox is cleared.
        var history = Assert.Single(Ui.Open<VersionHistoryWindow>(w));
        Ui.All<Avalonia.Controls.CheckBox>(history).Single().IsChecked = false;
        history.Close();
        // Lets the close be handled before the settings file is read back.
        await Ui.IdleAsync();
        Assert.False(WorkbenchSettings.Load(out _).ShowVersionHistoryOnStartup);
    }
}
