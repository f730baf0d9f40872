/*
 * Builds the device's sound inventory from a pipe-and-tilde text sheet, normally the embedded
 * resource read by LoadBuiltIn. The constructor seeds the group names and parses each line into a
 * Tone, whose expansion, group and family come from the static lookup helpers. It then fills in
 * any of the 64 Studio Set slots the sheet lacks, stably re-sorts by group and rebuilds the key
 * index. That index, keyed by msb:lsb:patch, rejects duplicates while parsing and afterwards maps
 * keys to positions in the sorted list.
 */
using System.Reflection;

namespace Integra7Control.Core.Sounds;

/// <summary>
/// The current device's sound inventory, parsed from the merged SoundList text sheet
/// (USERSMANUAL.pdf p.71). Expansion and Group assignment is computed by this app — never
/// transmitted to the device. Mirrors MidiControl/SoundList.cs.
/// </summary>
public sealed class SoundList
{
    /// <summary>
    /// Used as the manifest resource name in LoadBuiltIn, so the embedded file must be registered
    /// under exactly this name.
    /// </summary>
    public const string FileName = "INTEGRA-7_SoundList_Parsed.txt";

    // Collection-list grouping. 0–8 carry the base instrument's sounds; 9+ add one section per
    // expansion (Tone.Group). Expansion sections are appended and sorted at load.
    public const int GroupStudioSets   = 0;
    public const int GroupSNAcoustic   = 1;
    public const int GroupSNSynth      = 2;
    public const int GroupSNDrumKits   = 3;
    public const int GroupPCMSynth     = 4;
    public const int GroupPCMDrumKits  = 5;
    public const int GroupGM2Tones     = 6;
    public const int GroupGM2DrumKits  = 7;
    public const int GroupOther        = 8;
    /// <summary>
    /// Expansion code c maps to group 9 + c − 1, which lines up with groupNames only because
    /// Expansions lists codes 1 to 19 in order.
    /// </summary>
    public const int FirstExpansionGroup = 9;

    public IReadOnlyList<Tone> Tones => tones;
    public IReadOnlyList<string> GroupNames => groupNames;
    public IReadOnlyList<string> Categories => categories;
    public bool LoadedOk => tones.Count > 0;

    // Families: UI-only grouping the app's author assigned; never transmitted to the device.
    public static readonly IReadOnlyList<Family> Families =
    [
        new("Pianos",                new[]{ "Ac Piano" }),
        new("Electric Pianos",       new[]{ "E Piano" }),
        new("Organs & Accordions",   new[]{ "Organ", "Accordion/Harmonica" }),
        new("Keys & Mallets",        new[]{ "Other Keyboards", "Bell/Mallet" }),
        new("Guitars",               new[]{ "Ac Guitar", "E Guitar", "Dist Guitar" }),
        new("Basses",                new[]{ "Ac Bass", "E Bass" }),
        new("Strings",               new[]{ "Strings", "Ensemble Strings" }),
        new("Plucked & World",       new[]{ "Plucked/Stroke" }),
        new("Brass",                 new[]{ "Brass" }),
        new("Sax & Woodwinds",       new[]{ "Sax", "Flute", "Recorder", "Wind" }),
        new("Voices & Choirs",       new[]{ "Vox/Choir" }),
        new("Synth Leads",           new[]{ "Synth Lead" }),
        new("Synth Pads",            new[]{ "Synth Pad/Strings", "Synth Bellpad" }),
        new("Synth Keys & Brass",    new[]{ "Synth PolyKey", "Synth Brass", "Synth Seq/Pop", "Pulsating" }),
        new("Synth Bass",            new[]{ "Synth Bass" }),
        new("Drums & Percussion",    new[]{ "Drum", "Percussion", "Beat&Groove", "Phrase" }),
        new("FX & Hits",             new[]{ "FX", "Sound FX", "Hit" })
    ];

    // Expansion boards: bank → expansion code.
    public static readonly IReadOnlyList<Expansion> Expansions =
    [
        new(1,  "SRX-01", "Dynamic Drum Kits",    new Expansion.Bank(93, 0, 0),   new Expansion.Bank(92, 0, 0)),
        new(2,  "SRX-02", "Concert Piano",        new Expansion.Bank(93, 1, 1)),
        new(3,  "SRX-03", "Studio SRX",           new Expansion.Bank(93, 2, 2),   new Expansion.Bank(92, 2, 2)),
        new(4,  "SRX-04", "Symphonique Strings",  new Expansion.Bank(93, 3, 3)),
        new(5,  "SRX-05", "Supreme Dance",        new Expansion.Bank(93, 4, 6),   new Expansion.Bank(92, 4, 4)),
        new(6,  "SRX-06", "Complete Orchestra",   new Expansion.Bank(93, 7, 10),  new Expansion.Bank(92, 7, 7)),
        new(7,  "SRX-07", "Ultimate Keys",        new Expansion.Bank(93, 11, 14), new Expansion.Bank(92, 11, 11)),
        new(8,  "SRX-08", "Platinum Trax",        new Expansion.Bank(93, 15, 18), new Expansion.Bank(92, 15, 15)),
        new(9,  "SRX-09", "World Collection",     new Expansion.Bank(93, 19, 22), new Expansion.Bank(92, 19, 19)),
        new(10, "SRX-10", "Big Brass Ensemble",   new Expansion.Bank(93, 23, 23)),
        new(11, "SRX-11", "Complete Piano",       new Expansion.Bank(93, 24, 24)),
        new(12, "SRX-12", "Classic EPs",          new Expansion.Bank(93, 26, 26)),
        new(13, "ExSN1",  "Ethnic",               new Expansion.Bank(89, 96, 96)),
        new(14, "ExSN2",  "Wood Winds",           new Expansion.Bank(89, 97, 97)),
        new(15, "ExSN3",  "Session",              new Expansion.Bank(89, 98, 98)),
        new(16, "ExSN4",  "Acoustic Guitar",      new Expansion.Bank(89, 99, 99)),
        new(17, "ExSN5",  "Brass",                new Expansion.Bank(89, 100, 100)),
        new(18, "ExSN6",  "SFX",                  new Expansion.Bank(88, 101, 101)),
        new(19, "ExPCM",  "HQ GM2 + HQ PCM",      new Expansion.Bank(97, 0, 3), new Expansion.Bank(96, 0, 0))
    ];

    /// <summary>Family index for a category, or −1 (undefined/anonymous or not in any family).</summary>
    public static int FamilyForCategory(string category)
    {
        // Exact, case-sensitive match, and the first family wins; for example "Flute" returns 9
        // (Sax & Woodwinds), while "Drums" matches nothing, which is why Parse rewrites it to
        // "Drum".
        for (int i = 0; i < Families.Count; i++)
            if (Array.IndexOf(Families[i].Categories, category) >= 0) return i;
        return -1;
    }

    public static Expansion? FindExpansion(int code)
    {
        foreach (var e in Expansions) if (e.Code == code) return e;
        return null;
    }

    /// <summary>Expansion code for a bank, or 0 (base instrument).</summary>
    public static int ExpansionForBank(int msb, int lsb)
    {
        // The first matching expansion wins; for example 93:5 falls inside SRX-05's 93:4–6 range
        // and returns 5.
        foreach (var e in Expansions)
            if (e.ContainsBank(msb, lsb)) return e.Code;
        return 0;
    }

    /// <summary>Collection-list grouping for a bank; expansions add one section each.</summary>
    public static int GroupForBank(int msb, int lsb, int expansion)
    {
        // Expansion is tested before the MSB, so 89:96 (ExSN1, code 13) lands in group 21 rather
        // than SuperNATURAL Acoustic.
        if (expansion > 0) return FirstExpansionGroup + (expansion - 1);
        if (msb == 85 && lsb == 0)                 return GroupStudioSets;
        if (msb == 89)                             return GroupSNAcoustic;
        if (msb == 95)                             return GroupSNSynth;
        if (msb == 88)                             return GroupSNDrumKits;
        if (msb == 87)                             return GroupPCMSynth;
        if (msb == 86)                             return GroupPCMDrumKits;
        if (msb == 121)                            return GroupGM2Tones;
        if (msb == 120)                            return GroupGM2DrumKits;
        return GroupOther;
    }

    /// <summary>Loads the inventory embedded in the assembly.</summary>
    public static SoundList LoadBuiltIn()
    {
        // A missing resource yields an empty sheet, so the list then holds only the 64 placeholder
        // Studio Sets.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(FileName);
        if (stream == null) return new SoundList("");
        using var reader = new StreamReader(stream);
        return new SoundList(reader.ReadToEnd());
    }

    /// <summary>
    /// tones is re-sorted at the end of the constructor; indexByKey maps Tone.Key to a position in
    /// tones and must be rebuilt whenever that order changes.
    /// </summary>
    private readonly List<Tone> tones = [];
    private readonly Dictionary<string, int> indexByKey = new();
    private readonly List<string> groupNames = [];
    private readonly List<string> categories = [];

    public SoundList(string text)
    {
        // Indices 0–8 must follow the order of the Group* constants, since a tone's Group indexes
        // straight into this list.
        groupNames.AddRange(new[]
        {
            "Studio Sets", "SuperNATURAL Acoustic Tones", "SuperNATURAL Synth Tones",
            "SuperNATURAL Drum Kits", "PCM Synth Tones", "PCM Drum Kits",
            "GM2 Tones", "GM2 Drum Kits", "Other"
        });
        // Appended in list order, so the name at index 9 + c − 1 belongs to expansion code c.
        foreach (var e in Expansions) groupNames.Add(e.DisplayName);
        Parse(text);
        AddMissingStudioSets();

        // Keep Studio Sets and the base sections first; append expansion sections after them.
        var ordered = tones.Select((t, i) => (t, i))
                           .OrderBy(x => x.t.Group)
                           .ThenBy(x => x.i)
                           .Select(x => x.t).ToList();
        // Sorting by group and then by original position keeps sheet order within each group;
        // placeholder Studio Sets follow the parsed ones, so a sheet holding only set 5 yields 5,
        // 1, 2, 3, 4, 6 and onward.
        tones.Clear();
        tones.AddRange(ordered);
        // Positions changed with the sort, so the index built during Parse is discarded and
        // rebuilt against the new order.
        indexByKey.Clear();
        for (int i = 0; i < tones.Count; i++) indexByKey[tones[i].Key] = i;

        foreach (var t in tones)
            if (t.Category.Length > 0 && !categories.Contains(t.Category)) categories.Add(t.Category);
        categories.Sort(StringComparer.OrdinalIgnoreCase);
    }

    private void Parse(string text)
    {
        // Trim removes a trailing carriage return, so both LF and CRLF sheets parse; blank lines
        // and lines starting with '=' or '*' are skipped.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '=' || line[0] == '*') continue;

            // Line: No.|MSB|LSB|PC|short name ~No. name MSB LSB PC category
            var p = new int[4];
            // Collects the positions of the first four '|' characters; a line with fewer is
            // skipped.
            int start = 0;
            bool ok = true;
            for (int i = 0; i < 4; i++)
            {
                p[i] = line.IndexOf('|', start);
                if (p[i] < 0) { ok = false; break; }
                start = p[i] + 1;
            }
            if (!ok) continue;

            string listText = line[..p[0]].Trim();
            int.TryParse(listText, out int listNo);
            if (!int.TryParse(line[(p[0] + 1)..p[1]].Trim(), out int msb)) continue;
            if (!int.TryParse(line[(p[1] + 1)..p[2]].Trim(), out int lsb)) continue;
            if (!int.TryParse(line[(p[2] + 1)..p[3]].Trim(), out int pc)) continue;
            // MSB and LSB must be 0–127 and the program number 1–128, otherwise the line is
            // dropped.
            if (msb < 0 || msb > 127 || lsb < 0 || lsb > 127 || pc < 1 || pc > 128) continue;

            string rest = line[(p[3] + 1)..];
            // Prefers a '~' followed by the list number and a space, so a stray '~' earlier in the
            // short name is passed over; any '~' is the fallback.
            int tilde = rest.IndexOf("~" + listText + " ", StringComparison.Ordinal);
            if (tilde < 0) tilde = rest.IndexOf('~');

            // shortName = the name the INTEGRA itself shows; name = the full name
            string shortName, name;
            // Without a '~' the tail stays empty, so the name falls back to the short name and the
            // category stays empty.
            string tail = "";
            if (tilde >= 0)
            {
                shortName = rest[..tilde].Trim();
                tail = rest[(tilde + 1)..].Trim();
            }
            else shortName = rest.Trim();
            name = shortName;
            string category = "";
            // The full-name section repeats the bank and patch, e.g. " 89 64 5", and its last
            // occurrence splits the full name from the category.
            string fullKey = " " + msb + " " + lsb + " " + pc;
            int keyAt = tail.LastIndexOf(fullKey, StringComparison.Ordinal);
            if (keyAt >= 0)
            {
                // For rest "ShortA ~5 Long Name 89 64 5 Ac Piano" with list number 5, tail is "5
                // Long Name 89 64 5 Ac Piano", n becomes "Long Name" and category becomes "Ac
                // Piano".
                var n = tail[..keyAt].Trim();
                // Strip a leading "[ListNo] " (some files repeat it).
                if (n.Length > 0 && char.IsDigit(n[0]))
                {
                    // Drops the first word whenever it starts with a digit; a lone numeric word
                    // leaves n empty, and the short name is used instead.
                    int sp = n.IndexOf(' ');
                    n = sp >= 0 ? n[(sp + 1)..].Trim() : "";
                }
                name = n;
                category = tail[(keyAt + fullKey.Length)..].Trim();
            }
            if (name.Length == 0) name = shortName;
            // Normalised because Families and Tone.IsDrumKit both test the singular "Drum".
            if (category == "Drums") category = "Drum";

            int exp = ExpansionForBank(msb, lsb);
            var tone = new Tone
            {
                ListNo = listNo, Msb = msb, Lsb = lsb, Patch = pc,
                ShortName = shortName, Name = name, Category = category,
                Expansion = exp, Group = GroupForBank(msb, lsb, exp)
            };
            if (tone.IsStudioSet)
            {
                tone.Name = tone.ShortName;  // Studio Sets: the short name is the set name
                tone.Category = "Studio Set";
            }
            else tone.Family = FamilyForCategory(tone.Category);
            // A duplicate bank/patch key keeps the first line and ignores later ones.
            if (indexByKey.ContainsKey(tone.Key)) continue;
            indexByKey[tone.Key] = tones.Count;
            tones.Add(tone);
        }
    }

    // The device is the authority on Studio Sets: 64 slots exist whether or not all ship.
    private void AddMissingStudioSets()
    {
        // Slots 1–64 sit in bank 85:0 with the patch equal to the slot number; only slots absent
        // from the sheet get a placeholder, appended at the end and placed by the later sort.
        for (int n = 1; n <= 64; n++)
        {
            var key = Tone.MakeKey(85, 0, n);
            if (indexByKey.ContainsKey(key)) continue;
            var t = new Tone
            {
                ListNo = n, Msb = 85, Lsb = 0, Patch = n,
                ShortName = "StudioSet" + n, Name = "Studio Set " + n,
                Category = "Studio Set", Group = GroupStudioSets
            };
            indexByKey[key] = tones.Count;
            tones.Add(t);
        }
    }

    /// <summary>True when (msb,lsb) is one of the user tone banks (p.97).</summary>
    public static bool IsUserToneBank(int msb, int lsb)
        => lsb < 64 && (msb == 86 || msb == 87 || msb == 88 || msb == 89 || msb == 95);

    /// <summary>
    /// User tone banks are checked first: any LSB below 64 in MSB 86, 87, 88, 89 or 95 names the
    /// user bank, e.g. 87:0 gives "User PCM Synth Tones", and MSB 86 takes the default arm.
    /// </summary>
    public string DescribeBank(int msb, int lsb)
    {
        if (IsUserToneBank(msb, lsb))
        {
            return msb switch
            {
                89 => "User SuperNATURAL Acoustic Tones",
                95 => "User SuperNATURAL Synth Tones",
                88 => "User SuperNATURAL Drum Kits",
                87 => "User PCM Synth Tones",
                _  => "User PCM Drum Kits"
            };
        }
        int group = GroupForBank(msb, lsb, ExpansionForBank(msb, lsb));
        // An Other bank is named only when some tone uses it; otherwise it is reported as unknown,
        // e.g. "(unknown bank 50:3)".
        if (group == GroupOther && !tones.Any(t => t.Msb == msb && t.Lsb == lsb))
            return $"(unknown bank {msb}:{lsb})";
        // For example 93:5 returns "SRX-05  Supreme Dance"; the bounds check returns an empty
        // string for a group past the end of the list.
        return group < groupNames.Count ? groupNames[group] : "";
    }

    /// <summary>
    /// Returns a position in the sorted Tones list, or −1 when the key is absent.
    /// </summary>
    public int FindTone(int msb, int lsb, int patch)
        => indexByKey.TryGetValue(Tone.MakeKey(msb, lsb, patch), out int i) ? i : -1;

    /// <summary>
    /// Accepts a key such as "89:64:5"; a malformed key or an absent tone gives null.
    /// </summary>
    public Tone? FindTone(string key)
        => Tone.TryParseKey(key, out int m, out int l, out int p) && FindTone(m, l, p) is var i and >= 0
            ? tones[i] : null;
}
