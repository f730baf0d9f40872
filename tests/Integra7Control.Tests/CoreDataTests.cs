/*
 * Exercises the core's data layer with no device or windows: the built-in sound list, the settings
 * file's save, load and repair of bad values, and the import of an older XML configuration. Each
 * test builds its own input. The settings test relies on starting with no saved file, so its first
 * Load reports a new one, and it deletes the file at the end.
 */
using Integra7Control.Core.Settings;
using Integra7Control.Core.Sounds;

namespace Integra7Control.Tests;

/// <summary>The core's sound list, settings file and v1.5 import, no windows.</summary>
public class CoreDataTests
{
    [Fact]
    public void The_sound_list_loads_into_groups_families_and_expansions_and_finds_tones_and_banks()
    {
        var list = SoundList.LoadBuiltIn();
        Assert.True(list.LoadedOk);
        // The Studio Sets group must hold exactly 64 entries.
        Assert.Equal(64, list.Tones.Count(t => t.Group == SoundList.GroupStudioSets));
        // OrderBy is stable, so this equality holds only if Tones is already sorted by Group.
        Assert.Equal(list.Tones.OrderBy(t => t.Group).Select(t => t.Key), list.Tones.Select(t => t.Key));   // Studio Sets first, expansions last
        // Every group below GroupOther and every family must have at least one tone.
        for (var g = 0; g < SoundList.GroupOther; g++) Assert.Contains(list.Tones, t => t.Group == g);
        for (var f = 0; f < SoundList.Families.Count; f++) Assert.Contains(list.Tones, t => t.Family == f);

        // The string overload of FindTone gives the tone or null; the numeric overload gives an
        // index into Tones, or -1 when nothing matches.
        var grand = list.FindTone("89:64:1")!;
        Assert.Equal(("Full Grand 1", "Pianos", 0), (grand.Name, SoundList.Families[grand.Family].Name, grand.Expansion));
        var kit = list.Tones[list.FindTone(88, 64, 1)];
        Assert.Equal(("Drum", "Drums & Percussion"), (kit.Category, SoundList.Families[kit.Family].Name));
        var concert = list.FindTone("93:1:1")!;
        Assert.Equal((2, "SRX-02  Concert Piano"), (concert.Expansion, list.GroupNames[concert.Group]));
        Assert.Equal(-1, list.FindTone(89, 64, 3));
        Assert.Null(list.FindTone("nonsense"));

        Assert.Equal("SuperNATURAL Acoustic Tones", list.DescribeBank(89, 64));
        Assert.Equal("User PCM Synth Tones", list.DescribeBank(87, 0));
        Assert.Equal("SRX-02  Concert Piano", list.DescribeBank(93, 1));
        // A bank pair that DescribeBank does not know still gets a text that carries both numbers.
        Assert.Equal("(unknown bank 50:5)", list.DescribeBank(50, 5));
    }

    [Fact]
    public void Settings_are_saved_loaded_and_out_of_range_values_repaired()
    {
        TestSetup.Fresh();
        var s = WorkbenchSettings.Load(out var isNew);
        Assert.True(isNew);
        s.DeviceId = 20;
        s.Slots[1] = 13;
        s.StudioSetNames[2] = "Jazz Night";
        s.SavedPatches.Add(new SavedPatch { Msb = 89, Lsb = 64, Patch = 1, Name = "Grand" });
        // A null from Save is taken as success here.
        Assert.Null(s.Save());
        Assert.StartsWith(Path.Combine(TestSetup.Home, ".config"), WorkbenchSettings.FilePath);
        var back = WorkbenchSettings.Load(out isNew);
        Assert.False(isNew);
        Assert.Equal((20, 13, "Jazz Night", "Grand"), (back.DeviceId, back.Slots[1], back.StudioSetNames[2], back.SavedPatches.Single().Name));

        // Every value in this file is out of range or malformed, and 300 empty patches are
        // appended after the raw string, so Load has to repair each one: DeviceId 5 becomes 17,
        // PartChannel 0 becomes 1, StudioSetChannel 17 becomes 16, slots 25 and -1 become 0, and
        // the patch list is cut to 256.
        File.WriteAllText(WorkbenchSettings.FilePath, """
            { "DeviceId": 5, "PartChannel": 0, "StudioSetChannel": 17, "Style": 7, "Slots": [3, 25, -1, 19],
              "StudioSetNames": null, "PreviewMode": 9, "PreviewNotes": 200, "PreviewOctave": -9, "UserStudioSetFirst": 60,
              "Macros": [ { "Name": " ", "Targets": [ { "Control": 20, "From": -5, "To": 300 }, {}, {}, {} ] }, {}, {}, {} ],
              "WindowWidth": 800, "WindowHeight": 500,
            """ + "\"SavedPatches\": [" + string.Join(",", Enumerable.Repeat("{}", 300)) + "] }");
        var r = WorkbenchSettings.Load(out _);
        Assert.Equal((17, 1, 16, 0), (r.DeviceId, r.PartChannel, r.StudioSetChannel, r.Style));
        Assert.Equal([3, 0, 0, 19], r.Slots);
        // A null StudioSetNames comes back as 64 empty names.
        Assert.Equal(64, r.StudioSetNames.Count(n => n == ""));
        Assert.Equal((4, 88, -3, 57), (r.PreviewMode, r.PreviewNotes, r.PreviewOctave, r.UserStudioSetFirst));
        var t = r.Macros[0].Targets[0];
        // A blank macro name becomes "Macro 1", control 20 becomes -1 and the range -5 to 300 is
        // clamped to 0-127.
        Assert.Equal(("Macro 1", -1, 0, 127), (r.Macros[0].Name, t.Control, t.From, t.To));
        Assert.Equal((1600.0, 840.0, 256), (r.WindowWidth, r.WindowHeight, r.SavedPatches.Count));

        File.WriteAllText(WorkbenchSettings.FilePath, "{ not json");
        Assert.Equal(17, WorkbenchSettings.Load(out _).DeviceId);   // an unreadable file gives the defaults
        File.Delete(WorkbenchSettings.FilePath);
    }

    [Fact]
    public void V15_import_brings_in_ports_Device_ID_slots_saved_patches_Studio_Set_names_and_user_sets()
    {
        // A fresh temporary folder keeps this test's file apart from the settings file used above.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, V15Import.ConfigFileName);
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <appSettings>
                <add key="lastMidiDevice" value="INTEGRA-7" />
                <add key="lastMidiInDevice" value="INTEGRA-7 In" />
                <add key="integra7DeviceId" value="18" />
                <add key="integra7Slot1" value="13" />
                <add key="integra7Expansion2" value="39|SRX-03" />
                <add key="savedPatch1" value="89|64|1|My|Grand" />
                <add key="savedPatch2" value="not a patch" />
                <add key="studioSetName3" value=" Jazz Night " />
                <add key="studioSetName4" value="Stock Name" />
                <add key="userStudioSetFirst" value="33" />
                <add key="userStudioSet1" value="1|Gig Set" />
                <add key="userStudioSet2" value="0|Old" />
                <add key="backupFolder" value="/tmp/i7 backups" />
              </appSettings>
            </configuration>
            """);
        var s = new WorkbenchSettings();
        // The keys in the file are 1-based while StudioSetNames is 0-based, so studioSetName4
        // targets index 3, which already holds a name.
        s.StudioSetNames[3] = "Mine";

        // The counts follow the input: savedPatch2 does not parse, so only one patch counts;
        // integra7Slot1 and integra7Expansion2 give two slots; and only userStudioSet1, marked 1,
        // is counted as a user set.
        Assert.Equal(new V15Import.Result(path, SavedPatches: 1, Slots: 2, UserSets: 1), V15Import.TryImport(s, path));
        Assert.Equal(("INTEGRA-7", "INTEGRA-7 In", 18), (s.MidiOut, s.MidiIn, s.DeviceId));
        Assert.Equal([13, 3, 0, 0], s.Slots);   // slot 2 from 1.5.15's row id
        var p = Assert.Single(s.SavedPatches);
        // Every field after the third bar is joined back into the name, bar included.
        Assert.Equal((89, 64, 1, "My|Grand"), (p.Msb, p.Lsb, p.Patch, p.Name));
        Assert.Equal(("Jazz Night", "Mine"), (s.StudioSetNames[2], s.StudioSetNames[3]));   // a local name is kept
        Assert.Equal((33, "/tmp/i7 backups"), (s.UserStudioSetFirst, s.BackupFolder));
        // A user set marked 0 comes in as undefined with an empty name.
        Assert.Equal((true, "Gig Set", false, ""), (s.UserStudioSets[0].Defined, s.UserStudioSets[0].Name, s.UserStudioSets[1].Defined, s.UserStudioSets[1].Name));

        // A missing file gives null rather than an exception.
        Assert.Null(V15Import.TryImport(new WorkbenchSettings(), path + ".missing"));
    }
}
