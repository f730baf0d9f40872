using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Integra7Control.Core.Settings;

/// <summary>
/// Pulls the user's v1.5 data (MIDI ports, Slots, saved Patches and the
/// Studio Sets) into the Workbench from
/// <c>Integra7ControlSettings.config</c>. Best effort;
/// from then on the Workbench's own file holds it.
/// </summary>
public static class V15Import
{
    /// <summary>The v1.5 installer's config file, next to the Editor.</summary>
    public const string ConfigFileName = "Integra7ControlSettings.config";

    /// <summary>Where that file may be, in the order to look.</summary>
    public static IEnumerable<string> CandidatePaths()
    {
        if (!OperatingSystem.IsWindows()) yield break;
        // The x86 folder is checked first. FindV15Config takes the first path that exists.
        foreach (var folder in new[]
            {
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.ProgramFiles,
            })
        {
            var root = Environment.GetFolderPath(folder);
            if (root.Length > 0) yield return System.IO.Path.Combine(root, "Integra7Control", ConfigFileName);
        }
    }

    public static string? FindV15Config() =>
        CandidatePaths().FirstOrDefault(System.IO.File.Exists);

    /// <summary>What an import brought in.</summary>
    /// <param name="Path">The config file it came from.</param>
    /// <param name="SavedPatches">How many Patches were copied over.</param>
    /// <param name="Slots">How many Slots were mapped.</param>
    /// <param name="UserSets">How many user Studio Sets were defined.</param>
    public sealed record Result(string Path, int SavedPatches, int Slots, int UserSets);

    /// <summary>
    /// The row ids written up to 1.5.15, as ranges, by the Slot code
    /// they stand for.
    /// </summary>
    private static readonly (int code, int firstRow, int lastRow)[] OldRows =
    {
        (1, 36, 37),
        (2, 38, 38),
        (3, 39, 40),
        (4, 41, 41),
        (5, 42, 45),
        (6, 46, 50),
        (7, 51, 55),
        (8, 56, 60),
        (9, 61, 65),
        (10, 66, 66),
        (11, 67, 67),
        (12, 68, 68),
        (13, 69, 69),
        (14, 70, 70),
        (15, 71, 71),
        (16, 72, 72),
        (17, 73, 73),
        (18, 74, 74),
        (19, 75, 79),
    };

    private static Dictionary<string, string>? ReadValues(string path)
    {
        try
        {
            // The add elements are read from anywhere in the file. For a repeated key the last one
            // wins, and a missing value reads as "". Any load or parse error gives null.
            return XDocument.Load(path).Descendants("add")
                .Where(e => e.Attribute("key") != null)
                .GroupBy(e => (string)e.Attribute("key")!)
                .ToDictionary(g => g.Key,
                              g => (string)g.Last().Attribute("value")! ?? "");
        }
        catch (Exception) { return null; }
    }

    private static int CodeForOldRow(int row)
    {
        foreach (var (code, lo, hi) in OldRows)
            if (row >= lo && row <= hi) return code;
        // A row outside every range maps to 0, an empty Slot.
        return 0;
    }

    /// <summary>
    /// Copies the v1.5 MIDI ports, Device ID, Slots, Patch catalogue,
    /// Studio Set names and user Studio Sets into the Workbench. Returns
    /// what was brought, or null if no readable config was found.
    /// </summary>
    public static Result? TryImport(WorkbenchSettings settings, string? path = null)
    {
        path ??= FindV15Config();
        if (path == null) return null;
        var values = ReadValues(path);
        if (values == null) return null;

        // A missing key reads as "", so the parsing below never sees null.
        string Get(string key) => values.TryGetValue(key, out var v) ? v : "";

        if (Get("lastMidiDevice").Length > 0) settings.MidiOut = Get("lastMidiDevice");
        if (Get("lastMidiInDevice").Length > 0) settings.MidiIn = Get("lastMidiInDevice");
        // The Device ID is kept only within 17–32, the same range Repair enforces.
        if (int.TryParse(Get("integra7DeviceId"), out var dev) && dev is >= 17 and <= 32)
            settings.DeviceId = dev;

        // 1.5.16's own Slot codes. Up to 1.5.15 it wrote row ids,
        // so those are mapped back through the old rows.
        int slots = 0;
        for (int i = 0; i < WorkbenchSettings.NumSlots; i++)
        {
            int code = 0;
            // A valid new code, 0 included, wins. Only otherwise is the old "row|…" value used.
            // Example: row 43 falls in 42–45 and so maps to code 5.
            if (int.TryParse(Get("integra7Slot" + (i + 1)), out var v)
                && v is >= 0 && v <= 19)
                code = v;
            else
            {
                var parts = Get("integra7Expansion" + (i + 1)).Split('|');
                if (parts.Length == 2 && int.TryParse(parts[0], out var row) && row > 0)
                    code = CodeForOldRow(row);//1.5.15 and before
            }
            settings.Slots[i] = code;
            if (code != 0) slots++;
        }

        // The saved Patch catalogue, in the same MSB|LSB|Patch#|name format.
        int saved = 0;
        // Keys 1–256 are scanned. Missing or malformed entries are skipped, and the rest are
        // appended to the existing catalogue.
        for (int i = 1; i <= 256; i++)
        {
            var p = Get("savedPatch" + i).Split('|');
            if (p.Length >= 4 && int.TryParse(p[0], out var msb)
                && int.TryParse(p[1], out var lsb) && int.TryParse(p[2], out var prog))
            {
                // The import stops once the catalogue holds SavedPatchesMax entries.
                if (settings.SavedPatches.Count >= WorkbenchSettings.SavedPatchesMax) break;
                settings.SavedPatches.Add(new SavedPatch
                {
                    Msb = msb,
                    Lsb = lsb,
                    Patch = prog,
                    Name = string.Join('|', p, 3, p.Length - 3),
                });
                saved++;
            }
        }
        // Both helpers re-read the same file by path.
        ImportStudioSetNames(settings, path);
        int userSets = ImportUserSetsAndBackupFolder(settings, path);
        return new Result(path, saved, slots, userSets);
    }

    /// <summary>
    /// Copies the eight user Studio Set pages, the first page number and
    /// the backup folder from v1.5.18. Returns how many pages are defined.
    /// </summary>
    public static int ImportUserSetsAndBackupFolder(WorkbenchSettings settings, string? path = null)
    {
        path ??= FindV15Config();
        var values = path == null ? null : ReadValues(path);
        if (values == null) return 0;
        if (values.TryGetValue("userStudioSetFirst", out var s)
            && int.TryParse(s, out var first) && first is >= WorkbenchSettings.FirstAllowedStudioSet and <= 57)
            settings.UserStudioSetFirst = first;
        int defined = 0;
        for (int i = 0; i < 8; i++)
        {
            // A missing key leaves that page as it was.
            if (!values.TryGetValue("userStudioSet" + (i + 1), out var v)) continue;
            int bar = v.IndexOf('|');
            // Only "1|Name" counts as defined. Anything else before the bar, or no bar at all,
            // gives an undefined page with an empty name.
            bool d = bar > 0 && v[..bar] == "1";
            settings.UserStudioSets[i] = new UserStudioSet
            {
                Defined = d,
                Name = d && bar >= 0 ? v[(bar + 1)..] : "",
            };
            if (d) defined++;
        }
        if (values.TryGetValue("backupFolder", out var folder) && folder.Trim().Length > 0)
            settings.BackupFolder = folder.Trim();
        return defined;
    }

    /// <summary>
    /// Copies the stock Set names that 1.5.20 and 1.5.21 persisted,
    /// where no name is set yet.
    /// </summary>
    public static int ImportStudioSetNames(WorkbenchSettings settings, string? path = null)
    {
        path ??= FindV15Config();
        if (path == null
            || ReadValues(path) is not { } values)
            return 0;

        int imported = 0;
        // Index i reads key studioSetName(i+1). A name already set locally is never overwritten,
        // and blank imported names are skipped.
        for (int index = 0; index < 64; index++)
        {
            if (!values.TryGetValue("studioSetName" + (index + 1),
                    out var name) || name.Trim().Length == 0
                || !string.IsNullOrEmpty(settings.StudioSetNames[index]))
                continue;
            settings.StudioSetNames[index] = name.Trim();
            imported++;
        }
        return imported;
    }
}
