using System.Collections.Generic;

namespace Integra7Control.Core.Midi;

/// <summary>One tone/MIDI control.</summary>
/// <param name="IsSwitch">0/127 toggle rather than a 0..127 value.</param>
/// <param name="IsOffset">Centered on 64; shown as a signed offset.</param>
public sealed record PartControl(string Id, string Name, int Cc, int Default, bool IsSwitch, bool IsOffset)
{
    /// <summary>The value as the app shows it: a switch reads Off/On, a centered
    /// control reads a signed offset, anything else reads the raw 0..127.</summary>
    public string ValueText(int value) =>
        IsSwitch ? (value == 0 ? "Off" : "On") : (IsOffset ? (value - 64).ToString() : value.ToString());
}

/// <summary>The common tone/MIDI controls with their CC numbers and defaults.</summary>
public static class PartControls
{
    /// <summary>
    /// Order matters: Cutoff and Resonance below are indexes into this list. An offset control at
    /// 64 shows "0", at 0 shows "-64" and at 127 shows "63". A switch shows On for any non-zero
    /// value.
    /// </summary>
    public static readonly IReadOnlyList<PartControl> All = new PartControl[]
    {
        new("volume", "Volume", 7, 100, false, false),
        new("pan", "Pan", 10, 64, false, true),
        new("expression", "Expression", 11, 127, false, false),
        new("reverb", "Reverb Send", 91, 0, false, false),
        new("chorus", "Chorus Send", 93, 0, false, false),
        new("cutoff", "Cutoff", 74, 64, false, true),
        new("resonance", "Resonance", 71, 64, false, true),
        new("attack", "Attack", 73, 64, false, true),
        new("decay", "Decay", 75, 64, false, true),
        new("release", "Release", 72, 64, false, true),
        new("vibratoRate", "Vibrato Rate", 76, 64, false, true),
        new("vibratoDepth", "Vibrato Depth", 77, 64, false, true),
        new("vibratoDelay", "Vibrato Delay", 78, 64, false, true),
        new("portaTime", "Porta Time", 5, 0, false, false),   // continuous; 65 is the on/off switch
        new("portamento", "Portamento", 65, 0, true, false),
    };

    public const int NumMacros = 4;

    public const int NumMacroTargets = 4;

    /// <summary>Positions of the cutoff and resonance controls in <see cref="All"/>.</summary>
    public const int Cutoff = 5;
    /// <summary>
    /// This must stay equal to the index of "resonance" in All.
    /// </summary>
    public const int Resonance = 6;
}
