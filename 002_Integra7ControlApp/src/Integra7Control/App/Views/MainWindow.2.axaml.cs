using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Integra7Control.App.Localization;
using Integra7Control.App.Midi;
using Melanchall.DryWetMidi.MusicTheory;
using Integra7Control.App.Services;
using Integra7Control.App.ViewModels;
using Integra7Control.Core;
using MidiReopenPair = (Integra7Control.App.Midi.MidiDeviceEntry? In, Integra7Control.App.Midi.MidiDeviceEntry? Out);

namespace Integra7Control.App.Views;

public partial class MainWindow : Window, IStudioSetHost
{
    private enum SortColumn
    {
        None,
        ListNo,
        Bank,
        Patch,
        Name,
        Category,
        Needs
    }
}
