/*
 * Builds the main window, loads the saved settings and runs the one-time V15 import steps. It then
 * links each settings control (style, part channel, Studio Set channel, device ID, ports, send and
 * preview toggles) to a handler that writes the change back into settings and saves at once. While
 * the constructor fills those controls from settings, the initialising flag makes every handler
 * return early. The flag is cleared only after the panels, boxes and port lists are built, just
 * before the ports open and port polling starts. Messages go through SetStatus, which clears
 * itself on a timer unless sticky, and each MIDI send flashes a light that a short timer turns
 * off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Integra7Control.App.Controls;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;

namespace Integra7Control.App.Views;

/// <summary>The main window.</summary>
public partial class MainWindow : Window, IStudioSetHost
{
    public const string VersionLabel = "Version 2.0.0";
    private const string CoffeeUrl = "https://buymeacoffee.com/syvevo";
    private const string WebsiteUrl = "https://syvevo.com";
    private const int MaxRecent = 64;
    private const int StudioSetCount = 64;

    private readonly SoundList soundList = SoundList.LoadBuiltIn();
    private readonly Integra7Midi midi = new();
    /// <summary>
    /// Loaded once in the constructor; every change handler changes it and then calls SaveSettings.
    /// </summary>
    private readonly WorkbenchSettings settings;
    private readonly List<string> recent = new();
    private List<ToneRow> rows = new();
    private readonly Dictionary<int, string> currentToneByChannel = new();
    private int openTile = -1;
    private string lastSearch = "";
    private SortColumn sortColumn = SortColumn.None;
    private bool sortForwards = true;
    /// <summary>
    /// Stays true until the end of the constructor, so setting SelectedIndex, Value or IsChecked
    /// from settings does not save them again or open ports early.
    /// </summary>
    private bool initialising = true;
    private bool suppressSend;
    private SavedPatchesWindow? savedPatchesWindow;
    /// <summary>
    /// One-shot: each tick stops the timer and paints the light off, so the light goes dark 120 ms
    /// after the last send.
    /// </summary>
    private readonly DispatcherTimer lightTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    private bool bridgeErrorShown;

    private const string NoPort = "(none)";
    /// <summary>
    /// Runs every two seconds from the end of the constructor until the window closes.
    /// </summary>
    private readonly DispatcherTimer portTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private string? lastOpenError;
    private bool userChoseNone;
    private bool userChoseNoIn;
    private bool portStatusProblem;
    private Integra7Link? link;
    private PartControlsPanel? partControls;
    private MixerWindow? mixerWindow;
    private SplitsLayersWindow? splitsWindow;
    private byte[]? lastSystemCommon;

    private const string PartColumns = "34,46,*,52,46,28,28";
    private const string SendIconData = "M2,21 L23,12 L2,3 L2,10 L17,12 L2,14 Z";
    /// <summary>
    /// Sixteen PartInfo objects are created up front, so every index holds an object from the
    /// start.
    /// </summary>
    private readonly PartInfo[] parts = Enumerable.Range(0, 16).Select(_ => new PartInfo()).ToArray();
    private readonly PartRow[] partRows = new PartRow[16];
    private readonly List<Avalonia.Controls.Grid> partHeaders = new();
    /// <summary>
    /// Holds sixteen slots, all null at first.
    /// </summary>
    private byte[][] lastPartsData = new byte[16][];
    private byte[]? lastStudioSetCommon;
    private bool partsReading;
    private bool partsReadPending;
    private readonly DispatcherTimer partsReadTimer = new();
    private int dropHighlight = -1;
    private int learnNameFor;
    private readonly Dictionary<int, string> soundListStudioSetNames = new();

    private Avalonia.Point? pressPoint;
    private ToneRow? pressRow;
    private bool pressRowWasSelected;
    private bool pointerDownOnList;
    private bool dragging;
    private ToneRow? pendingSendRow;
    private bool studioSetBoxQuiet;
    private int studioSetShown = -1;
    private bool scanFinished = true;

    private const int ToneLoadMs = 150;
    private const int StudioSetLoadMs = 900;

    private System.Threading.CancellationTokenSource? previewCancel;
    private System.Threading.Tasks.Task? previewTask;
    private string? playingKey;
    private int playingChannel;
    private bool playingList;
    private bool stopListRequested;
    private PreviewOptionsWindow? previewOptionsWindow;
    private SoundBanksWindow? soundBanksWindow;
    private SinglePatchWindow? singlePatchWindow;
    private int bankMsb;
    private int bankLsb;
    private UserStudioSetsWindow? userSetsWindow;
    private BackupRestoreWindow? backupWindow;

    public MainWindow()
    {
        InitializeComponent();
        FontFamily = ThemeManager.UiFont;

        // isNew reports whether Load started fresh settings. In that case the V15 import runs even
        // if its done flag is already set.
        settings = WorkbenchSettings.Load(out var isNew);
        // Holds the first import message only, because each later step fills it only while it is
        // still null.
        var v15Note = (isNew || !settings.V15ImportDone) ? ImportFromV15() : null;
        if (!settings.V15StudioSetNamesDone)
        {
            // The flag is set before importing, so the save that follows records this step as done
            // whatever it finds.
            settings.V15StudioSetNamesDone = true;
            var n = V15Import.ImportStudioSetNames(settings);
            // For example, if the first import returned null and 12 names came across, the note
            // reads "Imported 12 Studio Set names…".
            if (n > 0 && v15Note == null) v15Note = "Imported " + n + " Studio Set names from Workbench V1.5.";
            SaveSettings();
        }
        if (!settings.V15UserSetsDone)
        {
            settings.V15UserSetsDone = true;
            var n = V15Import.ImportUserSetsAndBackupFolder(settings);
            if (n > 0 && v15Note == null)
                v15Note = "Imported " + n + " user Studio Set" + (n == 1 ? "" : "s") + " from Workbench V1.5.";
            SaveSettings();
        }
        ApplyStudioSetNames();   // after any V1.5 import
        ThemeManager.Apply(settings.Style);

        StyleBox.ItemsSource = Palette.DisplayOrder.Select(id => Palette.Get(id).Name).ToList();
        // IndexOf gives -1 if the saved style is not in DisplayOrder, which leaves no selection.
        // The handler ignores index -1.
        StyleBox.SelectedIndex = Array.IndexOf(Palette.DisplayOrder, settings.Style);
        StyleBox.SelectionChanged += (_, _) =>
        {
            if (initialising || StyleBox.SelectedIndex < 0) return;
            settings.Style = Palette.DisplayOrder[StyleBox.SelectedIndex];
            ThemeManager.Apply(settings.Style);
            foreach (var row in rows) row.RaiseColours();   // re-tint the coloured category bands
            // The port status and the MIDI light take their brushes from the theme, so both are
            // repainted after a style change.
            ColourPortStatus();
            UpdateMidiLight(false);
            SaveSettings();
        };

        // Items are the strings "1" to "16", and a box's index is the channel minus one, so
        // channel 10 is index 9.
        var channels = Enumerable.Range(1, 16).Select(c => c.ToString()).ToList();
        PartBox.ItemsSource = channels;
        PartBox.SelectedIndex = settings.PartChannel - 1;
        PartBox.SelectionChanged += (_, _) =>
        {
            if (initialising || PartBox.SelectedIndex < 0) return;
            settings.PartChannel = PartBox.SelectedIndex + 1;
            SaveSettings();
            // The current-tone marks, the part rows and the part controls title all depend on the
            // part channel, so each is refreshed.
            RefreshCurrentMarks();
            RefreshPartRows();
            UpdatePartControlsTitle();
            SetStatus("Tones are now sent on channel " + settings.PartChannel + ".");
        };

        // ToList gives this box its own list instance instead of sharing PartBox's.
        StudioSetChBox.ItemsSource = channels.ToList();
        StudioSetChBox.SelectedIndex = settings.StudioSetChannel - 1;
        StudioSetChBox.SelectionChanged += (_, _) =>
        {
            if (initialising || StudioSetChBox.SelectedIndex < 0) return;
            settings.StudioSetChannel = StudioSetChBox.SelectedIndex + 1;
            SaveSettings();
        };

        DeviceIdBox.Value = settings.DeviceId;
        // The box shows a 1-based ID and the MIDI object takes it zero-based: setting 17 becomes
        // byte 16.
        midi.DeviceId = (byte)(settings.DeviceId - 1);
        DeviceIdBox.ValueChanged += (_, _) =>
        {
            if (initialising) return;
            // A cleared box falls back to 17, which is byte 16 after the subtraction.
            settings.DeviceId = (int)(DeviceIdBox.Value ?? 17);
            midi.DeviceId = (byte)(settings.DeviceId - 1);
            SaveSettings();
        };

        OutBox.SelectionChanged += (_, _) =>
        {
            if (initialising) return;
            userChoseNone = (OutBox.SelectedItem as string) == NoPort;   // surely an explicit None
            // Records whether the user picked the NoPort entry before reopening the ports.
            OpenPorts();
        };
        InBox.SelectionChanged += (_, _) =>
        {
            if (initialising) return;
            userChoseNoIn = (InBox.SelectedItem as string) == NoPort;
            OpenPorts();
        };
        // Both MIDI events post their work to the UI thread before touching any controls.
        midi.Sent += () => Dispatcher.UIThread.Post(() => UpdateMidiLight(true));
        midi.Problem += text => Dispatcher.UIThread.Post(() => SetStatus(text));
        lightTimer.Tick += (_, _) => { lightTimer.Stop(); UpdateMidiLight(false); };
        statusTimer.Tick += (_, _) => { statusTimer.Stop(); StatusText.Text = ""; };
        portTimer.Tick += (_, _) => OnPortTimer();

        SendOnSelectBox.IsChecked = settings.SendOnSelect;
        SendOnSelectBox.IsCheckedChanged += (_, _) =>
        {
            if (initialising) return;
            settings.SendOnSelect = SendOnSelectBox.IsChecked ?? false;
            SaveSettings();
        };
        PreviewOnSelectBox.IsChecked = settings.PreviewOnSelect;
        PreviewOnSelectBox.IsCheckedChanged += (_, _) =>
        {
            if (initialising) return;
            settings.PreviewOnSelect = PreviewOnSelectBox.IsChecked ?? false;
            SaveSettings();
        };

        SearchBox.TextChanged += (_, _) => OnSearchChanged();
        SearchBox.KeyDown += OnSearchKeyDown;
        BankBox.SelectionChanged += (_, _) => OnBankChanged();
        CategoryBox.SelectionChanged += (_, _) => { if (!initialising) ApplyFilter(); };
        TileGrid.TileClicked += OpenTile;
        ToneList.SelectionChanged += OnToneSelectionChanged;
        // Every tone row's visuals come from BuildToneRow.
        ToneList.ItemTemplate = new FuncDataTemplate<ToneRow>((_, _) => BuildToneRow());
        // One handler on the list catches routed Click events from the buttons inside the rows,
        // instead of wiring each row.
        ToneList.AddHandler(Button.ClickEvent, ToneRowButton_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing lets the window see keys before the ListBox handles them itself.
        ToneList.AddHandler(KeyDownEvent, OnToneListKeyDown, RoutingStrategies.Tunnel);
        ToneList.DoubleTapped += OnToneListDoubleTapped;
        // handledEventsToo makes presses that list items have already handled still reach the
        // press and drag tracking.
        ToneList.AddHandler(PointerPressedEvent, OnTonePointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Pointer moves and releases are tracked on the whole window, so a drag that leaves the
        // list is still followed.
        AddHandler(PointerMovedEvent, OnWindowPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerReleasedEvent, OnWindowPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Losing capture ends a press on the list unless a drag is under way.
        ToneList.PointerCaptureLost += (_, _) => { if (!dragging) pointerDownOnList = false; };
        RecentBox.ItemsSource = new List<RecentItem>();

        // These are built while initialising is still true. The StudioSetBox handler is attached
        // only after the box is rebuilt, so filling it does not trigger it.
        BuildPartsPanel();
        BuildPartControls();
        RebuildStudioSetBox();
        StudioSetBox.SelectionChanged += (_, _) => OnStudioSetBoxChanged();
        RebuildBankBox();
        UpdateSlotLabels();
        RefreshSavedBox();
        RefreshPortLists(selectSaved: true);
        initialising = false;
        UpdateMidiLight(false);   // paint from the loaded style
        // Ports open only once initialising is false and the port boxes hold their saved choices.
        OpenPorts();
        portTimer.Start();

        ApplyFilter();
        Closing += (_, _) => SaveSettings();
        // The timer is stopped and the MIDI object disposed only after the window has closed,
        // after the Closing save.
        Closed += (_, _) => { portTimer.Stop(); midi.Dispose(); };
        Opened += async (_, _) =>
        {
            // Sizing waits for Opened, once the window is on a screen.
            FitToScreen();
            if (settings.ShowVersionHistoryOnStartup) await ShowVersionHistory();
        };

        // Both messages are sticky so they stay until the next message replaces them.
        if (!soundList.LoadedOk)
            SetStatus("The built-in tone list could not be read - please report this to Northwind Labs.", true);
        else if (v15Note != null) SetStatus(v15Note, true);
    }

    /// <summary>Fit a new window inside its screen's work area.</summary>
    private void FitToScreen()
    {
        try
        {
            // Uses the window's own screen, or the primary one if that cannot be found; with
            // neither, the size is left alone.
            var screen = Screens.ScreenFromVisual(this) ?? Screens.Primary;
            if (screen == null) return;
            const double margin = 16;   // leave a little of the desktop showing
            // WorkingArea is in device pixels, so dividing by Scaling gives window units: 1920
            // wide at 1.5 scaling gives 1280 − 16 = 1264.
            var maxW = screen.WorkingArea.Width / screen.Scaling - margin;
            // For example, 1040 high at scaling 1.0 gives 1040 − 16 − 24 = 1000.
            var maxH = screen.WorkingArea.Height / screen.Scaling - margin - 24;   // taskbar too
            if (Width > maxW) Width = maxW;
            if (Height > maxH) Height = maxH;
        }
        catch (Exception) { /* sizing is only a nicety */ }
    }

    /// <summary>Copy across what Workbench V1.5 kept, once. Returns what was imported, for the
    /// status line - or null if there was nothing to import.</summary>
    private string? ImportFromV15()
    {
        // Set and saved even when TryImport finds nothing, so this import is tried once.
        settings.V15ImportDone = true;
        var result = V15Import.TryImport(settings);
        SaveSettings();
        if (result == null) return null;
        // For example: "…: 1 saved patch, 2 expansion slots, 0 user Studio Sets."
        return "Imported your Workbench V1.5 settings: "
               + result.SavedPatches + " saved patch" + (result.SavedPatches == 1 ? "" : "es") + ", "
               + result.Slots + " expansion slot" + (result.Slots == 1 ? "" : "s") + ", "
               + result.UserSets + " user Studio Set" + (result.UserSets == 1 ? "" : "s") + ".";
    }

    private void SaveSettings()
    {
        // Save returns null on success, or the text of a problem to show.
        var text = settings.Save();
        if (text != null) SetStatus(text, sticky: true);   // a warning stays until the next message
        var bridgeProblem = V15Bridge.WriteSavedPatches(settings);
        // bridgeErrorShown is not reset in this window, so the bridge problem appears at most once
        // per window.
        if (bridgeProblem != null && !bridgeErrorShown)
        {
            bridgeErrorShown = true;
            SetStatus(bridgeProblem, sticky: true);   // show it once, not on every save
        }
    }

    /// <summary>Show a message in the status line. Most clear themselves after eight seconds;
    /// a sticky one stays until the next message.</summary>
    private void SetStatus(string text, bool sticky = false)
    {
        StatusText.Text = text;
        // Stopping first restarts the countdown for each message. A sticky message leaves the
        // timer stopped.
        statusTimer.Stop();
        if (!sticky) statusTimer.Start();
    }

    private void UpdateMidiLight(bool on)
    {
        var p = ThemeManager.Current;
        // A fixed colour while sending, otherwise the current theme's panel border colour.
        MidiLight.Background = on ? ThemeManager.Brush(0xFF2ECC40)
                                  : ThemeManager.Brush(p.PanelBorder);
        MidiLight.BorderBrush = ThemeManager.Brush(p.WidgetBorder);
        MidiLight.BorderThickness = new Avalonia.Thickness(1);
        // Restarting the timer on each send keeps the light lit while sends keep coming.
        if (on) { lightTimer.Stop(); lightTimer.Start(); }
    }
}
