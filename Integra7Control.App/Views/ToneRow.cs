namespace Integra7Control.App.Views;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Integra7Control.App.Theme;
using Integra7Control.Core;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Sounds;

/// <summary>
/// One tone in the list: plain fields plus PropertyChanged for the few
/// things that change on their own - the star, the current tone bar, the
/// play state, whether the tone is playable, and the selected row's own brushes.
/// </summary>
public sealed class ToneRow : System.ComponentModel.INotifyPropertyChanged
{
    private bool isSelected;
    private bool isCurrent;
    private bool isFavourite;
    private bool isPlayable;
    private bool isPlaying;

    /// <summary>
    /// The fields are set directly, so nothing is raised during construction.
    /// </summary>
    public ToneRow(Tone tone, int index, bool favourite, bool playable, bool current)
    {
        Tone = tone;
        Index = index;
        this.isFavourite = favourite;
        this.isPlayable = playable;
        this.isCurrent = current;
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public Tone Tone { get; }
    public int Index { get; }

    // The views' plain fields
    public string ListNo => Tone.ListNo > 0 ? Tone.ListNo.ToString() : "";
    public string Bank => Tone.BankText;
    public string Patch => Tone.Patch.ToString();
    public string Name => Tone.Name;
    public string Category => Tone.Category;

    /// <summary>The expansion a grayed-out tone needs to be loaded
    /// (its ID, e.g. SN-U110-05), or "" for the tones already loaded.</summary>
    public string Needs => SoundList.FindExpansion(Tone.Expansion)?.Id ?? "";

    public string Star => isFavourite ? "★" : "☆";
    public bool CanSave => !Tone.IsStudioSet;
    public bool CanPlay => true; // every row is clickable; a grayed-out one plays once its expansion is loaded
    public string PlayText => isPlaying ? "■" : "▶";
    public bool CanFavourite => !Tone.IsStudioSet;

    /// <summary>The hover text. Grayed-out tones say what to load, and where.</summary>
    public string Tip
    {
        get
        {
            // An unplayable tone whose expansion SoundList can't find gets the normal tip below.
            if (!isPlayable)
            {
                var needed = SoundList.FindExpansion(Tone.Expansion);
                if (needed != null)
                {
                    return "Needs " + needed.DisplayName + " in an expansion slot (Expansion Slots)";
                }
            }

            if (Tone.IsStudioSet)
            {
                return "Studio Set " + Tone.Patch + " - Send selects it (all 16 parts change)";
            }

            return Tone.Name + "  (" + Tone.ShortName + ", bank " + Tone.BankText + ", patch " + Tone.Patch + ")\n"
                 + "Optional: drag it onto a part in the Studio Set panel to put it on that part.";
        }
    }

    // Brushes the theme decides, re-announced whenever the colours or the state change.
    private static Palette P => ThemeManager.Current;
    /// <summary>
    /// Selection wins over striping; otherwise Index 0, 2, 4 get RowEven and 1, 3, 5 get RowOdd.
    /// </summary>
    public IBrush RowBackground => ThemeManager.Brush(isSelected ? P.Selection : (Index % 2 == 0 ? P.RowEven : P.RowOdd));
    /// <summary>
    /// A new brush on each read; a tone that can't be played keeps the text colour at 40% opacity,
    /// and StarBrush and IconBrush pick up that dimming by reusing TextBrush.
    /// </summary>
    public IBrush TextBrush => new SolidColorBrush(Palette.C(isSelected ? P.SelectionText : P.Text), isPlayable ? 1 : 0.4);
    public IBrush StarBrush => isFavourite ? ThemeManager.Brush(P.Favourite) : TextBrush;
    public IBrush BarBrush => isCurrent ? ThemeManager.Brush(P.CurrentTone) : Brushes.Transparent;

    // The send/save/play buttons' colours.
    private uint SendGreen => P.IsDark ? 0xFF5CC46AU : 0xFF2E7D32U;
    private uint SaveYellow => P.IsDark ? 0xFFE0B030U : 0xFFB8860BU;

    /// <summary>
    /// Playing overrides this, so PlayBrush shows the current tone colour even on a dimmed row.
    /// </summary>
    private IBrush IconBrush(uint colour) => isPlayable
        ? ThemeManager.Brush(isSelected ? P.SelectionText : colour) // the selection's text colour on the selected row
        : TextBrush;                                                // grayed out together with its row
    public IBrush SendBrush => IconBrush(SendGreen);
    public IBrush SaveBrush => IconBrush(SaveYellow);

    // One play symbol: the theme's accent normally; once playing, the current
    // tone colour, and the symbol turns to a stop.
    public IBrush PlayBrush => isPlaying ? ThemeManager.Brush(P.CurrentTone) : IconBrush(P.Accent);

    // The interlocked properties, each announced on its own
    public bool IsSelected { get => isSelected; set { if (isSelected != value) { isSelected = value; RaiseColours(); } } }
    /// <summary>
    /// Only the bar depends on being current.
    /// </summary>
    public bool IsCurrent { get => isCurrent; set { if (isCurrent != value) { isCurrent = value; Raise(nameof(BarBrush)); } } }
    public bool IsFavourite { get => isFavourite; set { if (isFavourite != value) { isFavourite = value; Raise(nameof(Star)); Raise(nameof(StarBrush)); } } }
    public bool IsPlaying { get => isPlaying; set { if (isPlaying != value) { isPlaying = value; Raise(nameof(PlayText)); Raise(nameof(PlayBrush)); } } }
    /// <summary>
    /// Tip reads isPlayable, and every brush either dims through TextBrush or picks a colour by it,
    /// so both the colours and Tip are raised.
    /// </summary>
    public bool IsPlayable { get => isPlayable; set { if (isPlayable != value) { isPlayable = value; RaiseColours(); Raise(nameof(Tip)); } } }

    /// <summary>
    /// Every brush reads the current palette, so a theme change has to re-raise all of them,
    /// BarBrush included even though selection doesn't affect it.
    /// </summary>
    public void RaiseColours()
    {
        Raise(nameof(RowBackground));
        Raise(nameof(TextBrush));
        Raise(nameof(StarBrush));
        Raise(nameof(BarBrush));
        Raise(nameof(SendBrush));
        Raise(nameof(SaveBrush));
        Raise(nameof(PlayBrush));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
