namespace Integra7Control.Core.Sounds;

/// <summary>
/// One sound of the INTEGRA-7 inventory: a patch number within a bank, with list number, short
/// name (the name the INTEGRA itself shows), full name and category — USERSMANUAL.pdf p.70/71
/// format. For the 64 Studio Sets <see cref="ShortName"/>/<see cref="Name"/> are the set number and
/// the set name. The <see cref="Expansion"/> and <see cref="Group"/> assignment is computed by this
/// app — never transmitted to the device.
/// </summary>
public sealed class Tone
{
    public int ListNo { get; init; }
    public int Msb { get; init; }
    public int Lsb { get; init; }
    public int Patch { get; init; } = 1;
    public string ShortName { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary><see cref="Family"/> index, or −1 (Studio Sets and anonymous categories).</summary>
    public int Family { get; set; } = -1;
    /// <summary>0 = base instrument, otherwise the expansion code.</summary>
    public int Expansion { get; set; }
    /// <summary>Collection-list grouping index (see SoundList.Group* constants).</summary>
    public int Group { get; set; }

    /// <summary>
    /// Bank 85:0 holds the 64 Studio Sets, so a Studio Set is sent as CC0 85, CC32 0 and a program
    /// change.
    /// </summary>
    public bool IsStudioSet => Msb == 85 && Lsb == 0;
    /// <summary>
    /// A "Drum" category or any of these bank MSBs makes a drum kit, whatever the category says.
    /// </summary>
    public bool IsDrumKit => Category == "Drum" || Msb == 86 || Msb == 88
                             || Msb == 92 || Msb == 96 || Msb == 120;
    public string BankText => $"{Msb}:{Lsb}";
    /// <summary>
    /// The key is "msb:lsb:patch" with a 1-based patch, e.g. "89:64:1", and TryParseKey reads it
    /// back.
    /// </summary>
    public string Key => MakeKey(Msb, Lsb, Patch);

    public static string MakeKey(int msb, int lsb, int patch) => $"{msb}:{lsb}:{patch}";

    /// <summary>
    /// Needs exactly three colon-separated integers. The out values mean something only when this
    /// returns true, because a failed parse leaves earlier parts set.
    /// </summary>
    public static bool TryParseKey(string key, out int msb, out int lsb, out int patch)
    {
        // All three outs are assigned first, because the && chain can stop before some TryParse
        // calls run.
        msb = lsb = patch = 0;
        var parts = key.Split(':');
        return parts.Length == 3 && int.TryParse(parts[0], out msb)
            && int.TryParse(parts[1], out lsb) && int.TryParse(parts[2], out patch);
    }
}
