/*
 * Defines the icon identifiers used for tiles: instrument families, waveform shapes, drums, and
 * entries for favourites, recent items and the mixer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Integra7Control.App.Views;

namespace Integra7Control.App.Controls;

public enum TileIcon { Piano, ElectricPiano, Organ, Mallets, Guitar, Bass, Violin, Harp, Trumpet, Sax, Microphone, SawWave, PadWave, SquareWave, BassWave, Drum, Burst, Favourites, Recent, Mixer }
