using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Integra7Control.Core.Midi;

namespace Integra7Control.Core.Settings;

/// <summary>One saved Patch, in v1.5's catalogue format.</summary>
public sealed class SavedPatch
{
    public int Msb { get; set; }
    public int Lsb { get; set; }
    public int Patch { get; set; }
    public string Name { get; set; } = "";

    public override string ToString() => $"{Msb}:{Lsb}   {Patch}   {Name}";
}

/// <summary>
/// One Macro target: the control it moves (-1: none) and the range,
/// From to To, that it sweeps.
/// </summary>
public sealed class MacroTarget
{
    public int From { get; set; }
    /// <summary>
    /// -1 means no control. Repair accepts -1 to 14.
    /// </summary>
    public int Control { get; set; } = -1;
    public int To { get; set; } = 127;
}

public sealed class UserStudioSet
{
    public bool Defined { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>One Macro's setup: its name and four targets.</summary>
public sealed class MacroSettings
{
    public string Name { get; set; } = "";
    public MacroTarget[] Targets { get; set; } =
        Enumerable.Range(0, PartControls.NumMacroTargets).Select(_ => new MacroTarget()).ToArray();
}

/// <summary>
/// Everything the Workbench remembers between launches, in one JSON
/// file: under Library/Application Support on macOS, otherwise in the
/// user's roaming application data folder.
/// </summary>
public sealed class WorkbenchSettings
{
    /// <summary>
    /// This caps both the v1.5 import and Repair's trimming of a loaded list.
    /// </summary>
    public const int SavedPatchesMax = 256;

    /// <summary>v1.5's four Expansion Slots.</summary>
    public const int NumSlots = 4;

    /// <summary>
    /// What plays as a preview: the scale, a piano loop, a drum loop,
    /// a Standard MIDI File the musician chose, or a phrase.
    /// </summary>
    public const int PreviewModeScale = 0;
    public const int PreviewModePianoLoop = 1;
    public const int PreviewModeDrumLoop = 2;
    public const int PreviewModeUserFile = 3;
    public const int PreviewModePhrase = 4;
    public const int NumPreviewModes = 5;

    /// <summary>The lowest user Studio Set number.</summary>
    public const int FirstAllowedStudioSet = 17;

    // The settings file's version. Version 2 made the remembered window
    // at least 840 tall; version 3 raises it once to at least 1600 by 1000.

    public int FileVersion { get; set; } = 3;


    /// <summary>
    /// Repair keeps this within 0–3.
    /// </summary>
    public int Style { get; set; }

    public string MidiOut { get; set; } = "";
    public string MidiIn { get; set; } = "";

    /// <summary>The Integra-7's own Device ID: 17–32.</summary>
    public int DeviceId { get; set; } = 17;

    /// <summary>The channel the Parts are on.</summary>
    public int PartChannel { get; set; } = 1;

    /// <summary>The Studio Set's channel, 1–16.</summary>
    public int StudioSetChannel { get; set; } = 16;

    /// <summary>
    /// The Workbench's own window size, so it opens as it was left.
    /// </summary>
    public double WindowWidth { get; set; } = 1600;
    public double WindowHeight { get; set; } = 1000;
    public bool SendOnSelect { get; set; } = true;
    public bool PartsPanelVisible { get; set; } = true;

    /// <summary>The preview set, remembered between launches.</summary>
    public int PreviewMode { get; set; } = PreviewModePhrase;
    public int PreviewNotes { get; set; } = 20;
    public int PreviewDelay { get; set; } = 50;
    public int PreviewVelocity { get; set; } = 100;
    public bool PreviewOnSelect { get; set; }
    public int PreviewOctave { get; set; }
    public bool DrumKitsUseDrumLoop { get; set; } = true;
    public string PreviewUserFile { get; set; } = "";

    /// <summary>The first of the eight user Studio Set numbers, 17–57.</summary>
    public int UserStudioSetFirst { get; set; } = 17;

    /// <summary>The eight user Studio Sets.</summary>
    public UserStudioSet[] UserStudioSets { get; set; } = NewUserSets();

    /// <summary>The folder a changed user page is kept in.</summary>
    public string BackupFolder { get; set; } = "";

    /// <summary>The Expansion code loaded in each Slot, 0–19 (0: none).</summary>
    public int[] Slots { get; set; } = new int[NumSlots];

    /// <summary>
    /// The name the user has given each Studio Set. Empty: the stock name.
    /// </summary>
    public string[] StudioSetNames { get; set; } = new string[64];

    public List<string> Favourites { get; set; } = new();
    public List<SavedPatch> SavedPatches { get; set; } = new();

    /// <summary>Whether the version history is shown at startup.</summary>
    public bool ShowVersionHistoryOnStartup { get; set; } = true;

    /// <summary>A Macro's name and its four targets.</summary>
    public MacroSettings[] Macros { get; set; } = NewMacros();

    public static UserStudioSet[] NewUserSets() =>
        Enumerable.Range(0, 8).Select(_ => new UserStudioSet()).ToArray();

    /// <summary>
    /// Whether the 1.5.18 user Studio Set values were brought in - one
    /// pass, like the v1.5 Patch import, so a user's later deletions
    /// are left where he left them.
    /// </summary>
    public bool V15UserSetsDone { get; set; }

    /// <summary>Whether the Part Controls tab is shown.</summary>
    public bool ShowPartControlsTab { get; set; }

    public static MacroSettings[] NewMacros() =>
        Enumerable.Range(0, PartControls.NumMacros).Select(m => new MacroSettings { Name = "Macro " + (m + 1) }).ToArray();

    /// <summary>
    /// Whether the one-time copy from v1.5's config file has been done
    /// — once, so a musician's later deletions from his
    /// catalogue are not put back at the next launch.
    /// </summary>
    public bool V15ImportDone { get; set; }

    /// <summary>
    /// Whether v1.5.20/v1.5.21 stock Set names have been copied once,
    /// never touching a local non-blank edit.
    /// </summary>
    public bool V15StudioSetNamesDone { get; set; }

    /// <summary>
    /// Code 0, the base instrument, always counts as loaded.
    /// </summary>
    public bool IsExpansionLoaded(int code) => code == 0 || Slots.Contains(code);

    // The favourites, one on/off per key, kept in one list.
    public bool IsFavourite(string key) => Favourites.Contains(key);

    public void ToggleFavourite(string key)
    {
        // Remove returns false when the key is absent, so one call switches it either way.
        if (!Favourites.Remove(key)) Favourites.Add(key);
    }

    public static string Folder => Path.Combine(
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Tallowmere Labs", "Integra7Control Workbench");

    public static string FilePath => Path.Combine(Folder, "Workbench.settings.json");

    public static WorkbenchSettings Load(out bool isNew)
    {
        // isNew is true only when no file exists. An unreadable or invalid file yields defaults
        // with isNew false, and the next Save replaces it.
        isNew = !File.Exists(FilePath);
        if (isNew) return new WorkbenchSettings();
        try
        {
            // A JSON literal null also falls back to defaults.
            var s = JsonSerializer.Deserialize<WorkbenchSettings>(
                File.ReadAllText(FilePath), JsonOptions) ?? new WorkbenchSettings();
            // Only a loaded file is repaired. Fresh defaults are already within every range.
            s.Repair();
            return s;
        }
        catch (Exception) { return new WorkbenchSettings(); }
    }

    /// <summary>Saves the settings: null on success, the message on failure.</summary>
    public string? Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The file is written to a temporary copy and then moved over, so a failed write
            // leaves the previous file intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(tmp, FilePath, overwrite: true);
            return null;
        }
        catch (Exception e) { return "Could not save the settings: " + e.Message; }
    }

    private void Repair()
    {
        // Repair brings every value back into range, so a hand-edited or older file cannot carry
        // an out-of-range value into the app.
        if (DeviceId is < 17 or > 32) DeviceId = 17;
        // Only MIDI channels 1–16 are kept.
        if (PartChannel is < 1 or > 16) PartChannel = 1;
        if (StudioSetChannel is < 1 or > 16) StudioSetChannel = 16;
        if (Style is < 0 or > 3) Style = 0;
        // An array of the wrong length is replaced whole, and its contents are lost.
        if (Slots == null || Slots.Length != NumSlots) Slots = new int[NumSlots];
        for (int s = 0; s < NumSlots; s++)
            if (Slots[s] is < 0 or > 19) Slots[s] = 0;
        if (StudioSetNames == null || StudioSetNames.Length != 64)
            StudioSetNames = new string[64];
        for (int i = 0; i < StudioSetNames.Length; i++)
            StudioSetNames[i] ??= "";
        if (PreviewMode is < 0 or >= NumPreviewModes) PreviewMode = PreviewModePhrase;
        PreviewNotes = Math.Clamp(PreviewNotes, 4, 88);
        PreviewDelay = Math.Clamp(PreviewDelay, 20, 1000);
        PreviewVelocity = Math.Clamp(PreviewVelocity, 1, 127);
        PreviewOctave = Math.Clamp(PreviewOctave, -3, 3);
        PreviewUserFile ??= "";
        // The upper limit of 57 leaves room for all eight pages within Studio Sets 1–64.
        UserStudioSetFirst = Math.Clamp(UserStudioSetFirst,
            WorkbenchSettings.FirstAllowedStudioSet, 57);
        if (UserStudioSets == null || UserStudioSets.Length != 8)
            UserStudioSets = NewUserSets();
        for (int u = 0; u < 8; u++)
        {
            UserStudioSets[u] ??= new UserStudioSet();
            UserStudioSets[u].Name ??= "";
        }
        BackupFolder ??= "";
        if (Macros == null || Macros.Length != PartControls.NumMacros) Macros = NewMacros();
        for (int m = 0; m < PartControls.NumMacros; m++)
        {
            Macros[m] ??= new MacroSettings();
            if (string.IsNullOrWhiteSpace(Macros[m].Name)) Macros[m].Name = "Macro " + (m + 1);
            if (Macros[m].Targets == null || Macros[m].Targets.Length != PartControls.NumMacroTargets)
                Macros[m].Targets = Enumerable.Range(0, PartControls.NumMacroTargets)
                    .Select(_ => new MacroTarget()).ToArray();
            foreach (var tg in Macros[m].Targets)
            {
                // A Control outside -1 to 14 is reset to none.
                if (tg.Control < -1 || tg.Control >= 15)
                    tg.Control = -1;
                tg.From = Math.Clamp(tg.From, 0, 127);
                tg.To = Math.Clamp(tg.To, 0, 127);
            }
        }
        Favourites ??= new();
        SavedPatches ??= new();
        // Only the first 256 entries are kept.
        if (SavedPatches.Count > SavedPatchesMax)
            SavedPatches.RemoveRange(SavedPatchesMax, SavedPatches.Count - SavedPatchesMax);
        MidiOut ??= "";
        MidiIn ??= "";
        // A window too small is reset. The width goes to 1600, but the height only to 840.
        if (WindowWidth < 900) WindowWidth = 1600;
        if (WindowHeight < 600) WindowHeight = 840;
        // The steps run in order, so a version 1 file passes through both. Once the file reaches
        // version 3, a smaller window of at least 900 × 600 stays as set.
        if (FileVersion < 2)
        {
            // A version 1 file gets a window at least 840 tall.
            if (WindowHeight < 840) WindowHeight = 840;
            FileVersion = 2;
        }
        if (FileVersion < 3)
        {
            // Honour the new default once, without enlarging a
            // user-resized window again on every launch.
            if (WindowWidth < 1600) WindowWidth = 1600;
            if (WindowHeight < 1000) WindowHeight = 1000;
            FileVersion = 3;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
