namespace Integra7Control.Core.Midi;

///<summary>Reads the blocks Integra7Midi.ReadPartAsync and ReadStudioSetCommonAsync return.</summary>
public static class PartBlock
{
///<summary>The Studio Set name, the 16 bytes at the start of StudioSet Common.</summary>
public static string StudioSetName(byte[]b)=>Integra7Addresses.Ascii(b,0,16);
///<summary>The Studio Set number 1-64 from the Setup bytes after Common (55 00 pc), or 0 when they did not come.</summary>
public static int StudioSetNumber(byte[]b)=>b.Length>0x56&&b[0x54]==0x55&&b[0x55]==0x00?b[0x56]+1:0;
///<summary>The Temporary Tone name after the part block, or "" when none came.</summary>
public static string UserToneName(byte[]b)=>b.Length>Integra7Addresses.StudioSetPartSize?Integra7Addresses.Ascii(b,Integra7Addresses.StudioSetPartSize,b.Length-Integra7Addresses.StudioSetPartSize):"";
}
