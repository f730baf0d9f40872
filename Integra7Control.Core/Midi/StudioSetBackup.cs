using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Integra7Control.Core.Midi;

/// <summary>Whole Studio Set backups: export the current set as a Roland .syx file
/// (the device's own format - DT1 blocks) and load such a file back whole.</summary>
public static class StudioSetBackup
{
    /// <summary>Reads the current set in full: one DT1 message per block, plus its name.</summary>
    public static async Task<(List<byte[]>? Messages, string? Name)> ReadCurrentAsync(Integra7Midi midi)
    {
        var messages = new List<byte[]>();
        string? name = null;
        foreach (var (_, address, size) in Integra7Addresses.StudioSetBlocks())
        {
            var reply = await midi.RequestAsync(address, size, 800);
            // One failed request ends the read with no messages, so a partial backup is never
            // returned. The name may already be set by then.
            if (reply.Data == null) return (null, name);
            // Only the Studio Set Common block carries the name, in its first 16 bytes.
            if (address.SequenceEqual(Integra7Addresses.StudioSetCommon) && reply.Data.Length >= 16)
                name = Integra7Addresses.Ascii(reply.Data, 0, 16);
            messages.Add(BuildDT1(midi.DeviceId, address, reply.Data));
        }
        return (messages, name);
    }

    /// <summary>One DT1 SysEx message carrying a full set block.</summary>
    public static byte[] BuildDT1(byte deviceId, byte[] address, byte[] data)
    {
        // These are the same fixed header bytes that ParseSyx checks when it reads a file back.
        var message = new List<byte> { 0xF0, Integra7Midi.RolandId, deviceId, 0x00, 0x00, 0x64, Integra7Midi.CmdDT1 };
        message.AddRange(address);
        message.AddRange(data);
        // This is the Roland checksum: the check byte brings the sum of address and data to a
        // multiple of 128. Example: a sum of 300 gives 300 % 128 = 44, so the byte is 84, and 300
        // + 84 = 384 = 3 × 128. A sum of 256 gives 0.
        var sum = address.Sum(b => b) + data.Sum(b => b);
        message.Add((byte)((128 - sum % 128) % 128));
        message.Add(0xF7);
        return message.ToArray();
    }

    /// <summary>Writes DT1 messages back to back as a classic .syx file.</summary>
    public static void WriteSyx(string path, IEnumerable<byte[]> messages)
    {
        using var stream = File.Create(path);
        // There is no separator between messages. Each one is found again by its own F0…F7 bounds.
        foreach (var message in messages) stream.Write(message, 0, message.Length);
    }

    /// <summary>One set block from a backup: its start address and its data bytes.</summary>
    public sealed record Block(byte[] Address, byte[] Data);

    /// <summary>Reads the Studio Set blocks out of a backup file: DT1 messages whose
    /// address starts with 0x18. Other messages in the file are skipped.</summary>
    public static List<Block> ParseSyx(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var blocks = new List<Block>();
        var i = 0;
        while (i < bytes.Length)
        {
            // Bytes outside a message are stepped over one at a time.
            if (bytes[i] != 0xF0) { i++; continue; }
            // An F0 with no later F7 ends the parse, and the remaining bytes are ignored.
            var end = Array.IndexOf(bytes, (byte)0xF7, i + 1);
            if (end < 0) break;
            // F0 41 dev 00 00 64 12 <addr...> <data...> <sum> F7  (address + data + checksum)
            if (end - i + 1 >= 14 && bytes[i + 1] == Integra7Midi.RolandId && bytes[i + 3] == 0 && bytes[i + 4] == 0
                && bytes[i + 5] == 0x64 && bytes[i + 6] == Integra7Midi.CmdDT1 && bytes[i + 7] == 0x18)
            {
                // The address is always the 4 bytes after the command byte. The data runs up to,
                // but not including, the checksum and F7. The length test above guarantees at
                // least one data byte.
                blocks.Add(new Block(bytes[(i + 7)..(i + 11)], bytes[(i + 11)..(end - 1)]));
            }
            // The scan resumes after F7, so every message, kept or not, is passed over whole.
            i = end + 1;
        }
        return blocks;
    }

    /// <summary>The data bytes of the block at an address.</summary>
    public static byte[]? FindBlock(List<Block> blocks, byte[] address) =>
        blocks.FirstOrDefault(b => b.Address.SequenceEqual(address))?.Data;

    /// <summary>The set's own file name: its name with characters the file
    /// system will not take swapped away.</summary>
    public static string SafeFileName(string? s)
    {
        s ??= "";
        // The set of invalid characters depends on the platform.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // '/' and ':' are replaced even where the platform allows them. A name that is empty or
        // only whitespace becomes "Studio Set".
        s = s.Replace('/', '_').Replace(':', '_').Trim();
        return s.Length == 0 ? "Studio Set" : s;
    }

    /// <summary>Where backups are offered by default.</summary>
    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
            "Integra7Control Backups");
}
