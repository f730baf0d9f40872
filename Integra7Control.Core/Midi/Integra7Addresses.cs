using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Integra7Control.Core.Midi;

/// <summary>
/// The Integra-7's System Exclusive layout, from its Data List:
/// block addresses, sizes and Part offsets. Addresses are byte arrays.
/// </summary>
public static class Integra7Addresses
{
    /// <summary>The Setup block and its StudioSet region, 4+.</summary>
    public static readonly byte[] SetupStudioSet = { 0x01, 0x00, 0x00, 0x04 };

    /// <summary>System Common, the size System Settings reads.</summary>
    public const int SystemCommonSize = 0x2F;

    /// <summary>System Common offsets, per the Data List.</summary>
    public const int SystemMasterKeyShift = 4;
    public const int SystemMasterLevel = 5;

    /// <summary>
    /// Offsets within a StudioSet Part block.
    /// </summary>
    public const int PartReceiveChannel = 0x00;
    public const int PartReceiveSwitch = 0x01;
    public const int PartBankMsb = 0x06;
    public const int PartLevel = 0x09;
    public const int PartPan = 0x0A;
    public const int PartCoarseTune = 0x0B;
    public const int PartFineTune = 0x0C;
    public const int PartMonoPoly = 0x0D;
    public const int PartLegato = 0x0E;
    public const int PartBendRange = 0x0F;
    public const int PartPortaSwitch = 0x10;
    public const int PartPortaTime = 0x11;
    public const int PartOctaveShift = 0x1B;
    public const int PartKeyLower = 0x1D;
    public const int PartKeyUpper = 0x1E;
    public const int PartKeyFadeLower = 0x1F;
    public const int PartKeyFadeUpper = 0x20;
    public const int PartVelLower = 0x21;
    public const int PartVelUpper = 0x22;
    public const int PartVelFadeLower = 0x23;
    public const int PartVelFadeUpper = 0x24;
    public const int PartMute = 0x25;
    public const int PartChorusSend = 0x27;
    public const int PartReverbSend = 0x28;
    public const int PartOutputAssign = 0x29;

    /// <summary>
    /// StudioSet Common offsets: Solo Part and the three effect switches.
    /// </summary>
    public const int CommonSoloPart = 0x3F;
    public const int CommonReverbSwitch = 0x40;
    public const int CommonChorusSwitch = 0x41;
    public const int CommonMasterEqSwitch = 0x42;

    /// <summary>One StudioSet (Common..MasterEQ) and Channel block.</summary>
    public const int StudioSetCommonSize = 0x54;
    public const int StudioSetChorusSize = 0x54;
    public const int StudioSetReverbSize = 0x63;
    public const int StudioSetSurroundSize = 0x10;
    public const int StudioSetMasterEqSize = 0x07;
    public const int StudioSetMidiSize = 0x01;

    /// <summary>A StudioSet Part block is 77 bytes.</summary>
    public const int StudioSetPartSize = 0x4D;
    public const int StudioSetPartEqSize = 0x08;

    /// <summary>StudioSet block bases.</summary>
    public static readonly byte[] StudioSetCommon = { 0x18, 0x00, 0x00, 0x00 };
    public static readonly byte[] StudioSetChorus = { 0x18, 0x00, 0x04, 0x00 };
    public static readonly byte[] StudioSetReverb = { 0x18, 0x00, 0x06, 0x00 };
    public static readonly byte[] StudioSetSurround = { 0x18, 0x00, 0x08, 0x00 };
    public static readonly byte[] StudioSetMasterEq = { 0x18, 0x00, 0x09, 0x00 };
    /// <summary>
    /// channel is 0-15 and becomes the third byte 0x10-0x1F. Channel 3 gives 18 00 13 00. There is
    /// no range check, so values above 15 run into the next region.
    /// </summary>
    public static byte[] StudioSetMidi(int channel) => new byte[] { 0x18, 0x00, (byte)(0x10 + channel), 0x00 };

    /// <summary>
    /// part is 0-15 and becomes the third byte 0x20-0x2F. Part 15 gives 18 00 2F 00.
    /// </summary>
    public static byte[] StudioSetPart(int part) => new byte[]
    {
        0x18, 0x00, (byte)(0x20 + part), 0x00,
    };

    /// <summary>
    /// part is 0-15 and becomes the third byte 0x50-0x5F. Part 0 gives 18 00 50 00.
    /// </summary>
    public static byte[] StudioSetPartEq(int part) => new byte[]
    {
        0x18, 0x00, (byte)(0x50 + part), 0x00,
    };

    /// <summary>A MIDI note number in scientific octaves (60 = C4 = middle C).</summary>
    public static string NoteName(int note)
    {
        string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        // Clamping keeps the index non-negative, since % on a negative int gives a negative
        // remainder.
        note = Math.Clamp(note, 0, 127);
        // 60 gives "C" + 4 = "C4". 0 gives "C-1" and 127 gives "G9".
        return names[note % 12] + (note / 12 - 1);
    }

    /// <summary>
    /// This returns 53 blocks in a fixed order: the five single blocks, then 16 MIDI, 16 Part and
    /// 16 Part EQ. Indexes are 0-based and labels are 1-based.
    /// </summary>
    public static List<(string Label, byte[] Block, int Size)> StudioSetBlocks()
    {
        var result = new List<(string, byte[], int)>
        {
            ("Common", StudioSetCommon, StudioSetCommonSize),
            ("Chorus", StudioSetChorus, StudioSetChorusSize),
            ("Reverb", StudioSetReverb, StudioSetReverbSize),
            ("Motional Surround", StudioSetSurround, StudioSetSurroundSize),
            ("Master EQ", StudioSetMasterEq, StudioSetMasterEqSize),
        };
        // This loop runs for MIDI channel indexes 0-15, labelled "MIDI 1" through "MIDI 16".
        for (int i = 0; i < 16; i++) result.Add(($"MIDI {i + 1}", StudioSetMidi(i), StudioSetMidiSize));
        for (int i = 0; i < 16; i++) result.Add(($"Part {i + 1}", StudioSetPart(i), StudioSetPartSize));
        for (int i = 0; i < 16; i++) result.Add(($"Part EQ {i + 1}", StudioSetPartEq(i), StudioSetPartEqSize));
        return result;
    }

    /// <summary>
    /// The address of a Part's Temporary Tone, where its name sits, by
    /// the Part's Bank MSB.
    /// </summary>
    /// <returns>The block and name length, or <c>null</c> (not readable).</returns>
    public static byte[]? TemporaryToneNameAddress(int part, int bankMsb, out int nameLength)
    {
        // The name is 12 bytes for every bank except 0x58, which has 16.
        nameLength = 0x0C;
        int unit;
        switch (bankMsb)
        {
            case 0x57:
            case 0x5D:
            case 0x61:
            case 0x79:
                unit = 0; break;
            case 0x5F: unit = 1; break;
            case 0x59: unit = 2; break;
            case 0x58: unit = 3; nameLength = 0x10; break;
            case 0x56:
            case 0x5C:
            case 0x60:
            case 0x78:
                unit = 16; break;
            // Any other Bank MSB has no readable name here. The caller then skips the name read.
            default:
                return null;
        }
        // part/4 picks the first byte (0x19-0x1C), and part%4 picks a 0x20-wide slot in the second
        // byte, plus the unit. Part 5 with unit 16 gives 1A 30 00 00. Part 15 with unit 3 gives 1C
        // 63 00 00.
        return new byte[] { (byte)(0x19 + part / 4), (byte)(part % 4 * 0x20 + unit), 0x00, 0x00 };
    }

    /// <summary>The ASCII of a name field, trailing spaces trimmed.</summary>
    public static string Ascii(byte[] data, int start, int length)
    {
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            // Positions past the end of data read as spaces. A short reply therefore gives a
            // shorter name instead of an exception.
            int b = start + i < data.Length ? data[start + i] : (byte)' ';
            // Control bytes and bytes from 0x7F upward also become spaces.
            chars[i] = b >= 0x20 && b < 0x7F ? (char)b : ' ';
        }
        // Trim strips both ends, including spaces that stood in for unprintable bytes.
        return new string(chars).Trim();
    }

    /// <summary>System Common's block address.</summary>
    public static readonly byte[] SystemCommon = { 0x02, 0x00, 0x00, 0x00 };

    /// <summary>The Part output names.</summary>
    public static readonly string[] OutputNames = { "A", "B", "C", "D", "1", "2", "3", "4", "5", "6", "7", "8" };

    /// <summary>The Expansion load address.</summary>
    public static readonly byte[] LoadExpansions = { 0x0F, 0x00, 0x30, 0x00 };
}

/// <summary>
/// Reads and writes Integra-7 data over the open MIDI ports.
/// </summary>
public sealed class Integra7Link
{
    private readonly Integra7Midi midi;

    /// <summary>
    /// A callback that has the Part cards read their values again.
    /// </summary>
    public Action? RefreshParts { get; set; }

    public Integra7Link(Integra7Midi midi) => this.midi = midi;

    /// <summary>Whether both MIDI Out and MIDI In are open.</summary>
    public bool CanRead => midi.IsOpen && midi.IsInputOpen;

    /// <summary>
    /// Writes data at an offset into a block, 7-bit only; the error
    /// message, or null.
    /// </summary>
    public string? Write(byte[] block, int offset, params byte[] data)
    {
        if (!midi.IsOpen) return "No MIDI Out is open.";
        // SysEx data bytes must have the top bit clear, so values wrap rather than clamp: 0x80
        // becomes 0x00 and 0xC8 becomes 0x48.
        var bytes = data.Select(b => (byte)(b & 0x7F)).ToArray();
        return midi.WriteData(Integra7Midi.Offset(block, offset), bytes);
    }

    /// <summary>
    /// Reads size bytes at the block's address; null when the ports are
    /// not open or no data came back.
    /// </summary>
    public async Task<byte[]?> ReadAsync(byte[] block, int size, int timeoutMs = 600)
    {
        // The reply arrives on MIDI In, so reading needs both ports open.
        if (!CanRead) return null;
        var r = await midi.RequestAsync(block, size, timeoutMs);
        // A reply whose length differs from the size asked for still returns its data. Only a
        // failed, empty or missing reply gives null.
        return r.Data is { Length: > 0 } data ? data : null;
    }
}
