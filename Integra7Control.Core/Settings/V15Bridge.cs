using System.Xml.Linq;

namespace Integra7Control.Core.Settings;

/// <summary>
/// Writes the config MidiControl consumes for its Favourites-menu Saved Patches.
/// Windows-only by nature: reaching MidiControl's patches is inherently a
/// Windows operation. Non-Windows and every failure return null/skip: never breaks the save.
/// </summary>
public static class V15Bridge
{
    /// <summary>The file MidiControl reads — only when one of the two known install locations.</summary>
    public static string? TargetPath()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Where MidiControl keeps its config: the installed file, or — when NEITHER build was
        // custom-installed — where it generated one itself (its WriteConfig() fallback).
        // Custom installer command-lines may put the file anywhere.
        string? v15Found = V15Import.FindV15Config();
        // A found v1.5 install config takes precedence over the folder this app runs from.
        if (v15Found != null) return v15Found;
        string me = AppContext.BaseDirectory;
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // This app's own folder is used only under Program Files\Integra7Control, compared
        // case-insensitively. An empty Program Files path is skipped.
        if (pf.Length > 0 && me.StartsWith(Path.Combine(pf, "Integra7Control"), StringComparison.OrdinalIgnoreCase))
            return Path.Combine(me, V15Import.ConfigFileName);
        return null;
    }

    /// <summary>
    /// This holds the list from the last successful save in this process. It is shared by every
    /// caller.
    /// </summary>
    private static string lastWritten = "";

    public static string? WriteSavedPatches(WorkbenchSettings settings)
    {
        string? path = TargetPath();
        if (path == null) return null;  // not applicable on this OS
        string joined = string.Join("\n", settings.SavedPatches.Select(
            p => $"{p.Msb}|{p.Lsb}|{p.Patch}|{p.Name}"));
        // If the list is unchanged and the file still exists, nothing is written. This returns
        // null, as success does.
        if (joined == lastWritten && File.Exists(path)) return null;
        try
        {
            XDocument doc = File.Exists(path)
                ? XDocument.Load(path)
                : new XDocument(new XDeclaration("1.0", "utf-8", null),
                                new XElement("configuration", new XElement("appSettings")));
            var root = doc.Root ?? throw new InvalidDataException("No <configuration> element.");
            var appSettings = root.Element("appSettings");
            if (appSettings == null) { appSettings = new XElement("appSettings"); root.Add(appSettings); }
            // The matches are copied to a list before removal, so removing does not disturb the
            // enumeration. Every savedPatch key goes, including ones beyond the current count.
            foreach (var e in appSettings.Elements("add").Where(
                         e => ((string?)e.Attribute("key") ?? "").StartsWith("savedPatch", StringComparison.Ordinal)).ToList())
                e.Remove();
            // At most 256 entries are written, matching the savedPatch1–256 keys that the import
            // reads.
            for (int i = 0; i < settings.SavedPatches.Count && i < 256; i++)
            {
                var p = settings.SavedPatches[i];
                appSettings.Add(new XElement("add",
                    new XAttribute("key", "savedPatch" + (i + 1)),
                    new XAttribute("value", $"{p.Msb}|{p.Lsb}|{p.Patch}|{p.Name}")));
            }
            doc.Save(path);
            // This is set only after the save succeeds, so a failed write is tried again next
            // time.
            lastWritten = joined;
            return null;
        }
        catch (Exception ex) { return $"Could not update the Saved Patches for MidiControl ({path}): {ex.Message}"; }
    }
}
