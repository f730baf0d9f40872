/*
 * Exercises the core MIDI classes directly against Ui.Module, with no window open. Tests that open
 * ports call Ui.Module.Reset first; OpenMidi combines that reset with opening both ports by
 * Integra7StandIn.PortName. The tests cover port listing and opening, checksums, RQ1 framing and
 * 7-bit address arithmetic, request timeouts and refused replies, reading part and Studio Set
 * Common blocks, a .syx backup round trip, and the three preview players. Replies are awaited
 * through RequestAsync, whose Reply carries the data together with flags for timeout, checksum and
 * length failures.
 */
using Integra7Control.Core.Midi;
using Melanchall.DryWetMidi.Multimedia;

namespace Integra7Control.Tests;

/// <summary>The core's MIDI classes straight against the stand-in INTEGRA-7, no windows.</summary>
public class CoreMidiTests
{
    /// <summary>
    /// Open returns null on success and an error message otherwise, so the assert fails showing
    /// that message if either port cannot be opened.
    /// </summary>
    private static Integra7Midi OpenMidi()
    {
        Ui.Module.Reset();
        var midi = new Integra7Midi();
        Assert.Null(midi.Open(Integra7StandIn.PortName, Integra7StandIn.PortName));
        return midi;
    }

    [Fact]
    public async Task Lists_and_opens_the_INTEGRA_7_ports_by_name_and_reads_back_what_it_wrote()
    {
        Ui.Module.Reset();
        Assert.Contains("INTEGRA-7", Integra7Midi.GetOutputNames());
        Assert.Contains("INTEGRA-7", Integra7Midi.GetInputNames());
        using var midi = new Integra7Midi();
        // An unknown out port makes Open return an error that names the port, and the object stays
        // closed.
        Assert.StartsWith("Could not open MIDI Out \"Nope\"", midi.Open("Nope", "INTEGRA-7"));
        Assert.False(midi.IsOpen);

        Assert.Null(midi.Open("INTEGRA-7", "INTEGRA-7"));
        Assert.True(midi.IsOpen && midi.IsInputOpen);
        // Writes the bytes to the address, then reads the same number of bytes back with a
        // request; the reply data must equal what was written.
        byte[] at = [0x18, 0x00, 0x00, 0x00], name = "Live Set"u8.ToArray();
        Assert.Null(midi.WriteData(at, name));
        var reply = await midi.RequestAsync(at, name.Length);
        Assert.True(reply.Ok, reply.Error);
        Assert.Equal(name, reply.Data);
    }

    [Fact]
    public void Checksum_RQ1_size_bytes_and_address_offsets_carry_across_7_bit_bytes()
    {
        // As these asserts pin down, the checksum brings the byte sum up to a multiple of 128:
        // 0x18 + 0x54 = 108, and 128 - 108 = 20 = 0x14.
        Assert.Equal(0x14, Integra7Midi.Checksum([0x18, 0, 0, 0, 0, 0, 0, 0x54], 0, 8));
        Assert.Equal(0, Integra7Midi.Checksum([0x40, 0x40], 0, 2));   // a sum of 128 gives 0, not 128
        using var midi = new Integra7Midi();
        // An RQ1 message is F0, the header bytes, 0x11, the four address bytes, the size as four
        // 7-bit bytes, the checksum over address and size, then F7.
        Assert.Equal([0xF0, 0x41, 0x10, 0, 0, 0x64, 0x11, 0x18, 0, 0, 0, 0, 0, 0, 0x54, 0x14, 0xF7],
            midi.BuildRQ1([0x18, 0, 0, 0], 0x54));
        // Size 300 becomes 0, 0, 2, 44, and the checksum is 128 - (0x19 + 2 + 44) = 128 - 71 = 57.
        Assert.Equal([0, 0, 2, 44, 57], midi.BuildRQ1([0x19, 0, 0, 0], 300)[11..16]);   // 300 = 2 x 128 + 44

        // Offset adds with a carry at 128 per byte: 0x7F + 1 wraps to 0 and carries one into the
        // byte before it.
        Assert.Equal([0x18, 0, 1, 0], Integra7Midi.Offset([0x18, 0, 0, 0x7F], 1));
        // 0x70 + 0x18 = 136 leaves 8 and carries; 0x7F + 1 then wraps and carries again, so the
        // second byte becomes 1.
        Assert.Equal([0x18, 1, 0, 0x08], Integra7Midi.Offset([0x18, 0, 0x7F, 0x70], 0x18));
        // The carry runs through all three low bytes into the first.
        Assert.Equal([0x19, 0, 0, 0], Integra7Midi.Offset([0x18, 0x7F, 0x7F, 0x7F], 1));
    }

    [Fact]
    public async Task A_Device_ID_the_module_does_not_answer_times_out_and_a_bad_checksum_or_length_is_refused()
    {
        using var midi = OpenMidi();
        midi.DeviceId = 0x11;   // Device ID 18: the stand-in (17) stays silent
        byte[] at = [0x18, 0x00, 0x20, 0x00];
        // With a 200 ms limit and no answer, the reply is flagged TimedOut and its message names
        // the limit.
        var r = await midi.RequestAsync(at, 4, 200);
        Assert.True(r.TimedOut);
        Assert.Equal("No reply within 200 ms.", r.Error);

        // Replies the module never makes, delivered while a request waits (the stand-in's test hook).
        async Task<Integra7Midi.Reply> Answer(byte[] reply)
        {
            // The request must already be pending when Deliver injects the reply, so it is started
            // first and awaited after.
            var request = midi.RequestAsync(at, 4, 2000);
            Ui.Module.Deliver(reply);
            return await request;
        }
        // BuildDT1 with device byte 0x10 gives a well-formed reply; flipping the low bit of the
        // byte before F7 spoils only its checksum.
        var badSum = StudioSetBackup.BuildDT1(0x10, at, [1, 2, 3, 4]);
        badSum[^2] ^= 1;
        r = await Answer(badSum);
        Assert.True(r.ChecksumError);
        Assert.StartsWith("Checksum error", r.Error);
        // Two data bytes for a four-byte request are flagged WrongLength, and the two bytes are
        // still handed back in Data.
        r = await Answer(StudioSetBackup.BuildDT1(0x10, at, [1, 2]));
        Assert.True(r.WrongLength);
        Assert.Equal("Asked for 4 bytes, got 2.", r.Error);
        Assert.Equal([1, 2], r.Data);
    }

    [Fact]
    public async Task ReadPartAsync_appends_the_temporary_tone_name_and_Common_the_Setup_bytes_which_PartBlock_reads()
    {
        using var midi = OpenMidi();
        // Bank 85, 0 and the program go out on channel 16, the Studio Set channel; StudioSetNumber
        // later reads this set as 5.
        Assert.Null(midi.SendBankAndProgram(16, 85, 0, 5));   // Studio Set 5 on the Studio Set channel
        midi.WriteData(Integra7Addresses.StudioSetCommon, "Evening         "u8.ToArray());
        const int part = 5;
        // The bank MSB written into the part's block decides where TemporaryToneNameAddress points
        // and how long the name it reports is.
        midi.WriteData(Integra7Midi.Offset(Integra7Addresses.StudioSetPart(part), Integra7Addresses.PartBankMsb), [89]);
        var nameAt = Integra7Addresses.TemporaryToneNameAddress(part, 89, out var length);
        midi.WriteData(nameAt!, "My Grand    "u8.ToArray());

        // ReadPartAsync returns the part block followed by the tone name bytes, so its length is
        // the part size plus the name length.
        var block = await midi.ReadPartAsync(part);
        Assert.Equal(Integra7Addresses.StudioSetPartSize + length, block!.Length);
        Assert.Equal(89, block[Integra7Addresses.PartBankMsb]);
        Assert.Equal("My Grand", PartBlock.UserToneName(block));
        Assert.Equal("", PartBlock.UserToneName((await midi.ReadPartAsync(0))!));   // bank 0: no tone name to read

        var common = await midi.ReadStudioSetCommonAsync();
        // Common comes back with three bytes beyond the block; both the name and the number 5 are
        // read from this one array.
        Assert.Equal(Integra7Addresses.StudioSetCommonSize + 3, common!.Length);
        Assert.Equal("Evening", PartBlock.StudioSetName(common));
        Assert.Equal(5, PartBlock.StudioSetNumber(common));
    }

    [Fact]
    public async Task A_Studio_Set_backup_reads_the_current_set_writes_the_syx_and_parses_it_back()
    {
        using var midi = OpenMidi();
        midi.WriteData(Integra7Addresses.StudioSetCommon, "Live Set        "u8.ToArray());
        // Three known bytes at offset 6 of the block with index 3 give the backup contents to
        // check after parsing.
        midi.WriteData(Integra7Midi.Offset(Integra7Addresses.StudioSetPart(3), 6), [89, 64, 5]);

        // ReadCurrentAsync returns one message per entry of StudioSetBlocks and the set name
        // without its trailing spaces.
        var (messages, name) = await StudioSetBackup.ReadCurrentAsync(midi);
        Assert.Equal("Live Set", name);
        Assert.Equal(Integra7Addresses.StudioSetBlocks().Count, messages!.Count);
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, StudioSetBackup.SafeFileName(name) + ".syx");
        StudioSetBackup.WriteSyx(path, messages);

        // ParseSyx gives back one block per message written, and FindBlock looks a block up by its
        // start address.
        var blocks = StudioSetBackup.ParseSyx(path);
        Assert.Equal(messages.Count, blocks.Count);
        Assert.Equal("Live Set", Integra7Addresses.Ascii(StudioSetBackup.FindBlock(blocks, Integra7Addresses.StudioSetCommon)!, 0, 16));
        var part4 = StudioSetBackup.FindBlock(blocks, Integra7Addresses.StudioSetPart(3))!;
        Assert.Equal(Integra7Addresses.StudioSetPartSize, part4.Length);
        // The bytes written at offset 6 survive the round trip; the first six are whatever the
        // module held for that part.
        Assert.Equal([3, 1, 0, 0, 0, 0, 89, 64, 5], part4[..9]);
    }

    [Fact]
    public async Task The_three_preview_players_play_on_the_channel_asked_for_and_cancelling_silences_it()
    {
        using var midi = OpenMidi();
        var piano = MidiPreview.LoadBuiltIn(MidiPreview.PianoLoop);
        Assert.NotNull(piano);
        // Every player gets channel 3 and the token it is called with, so each can be checked the
        // same way in the loop.
        Func<CancellationToken, Task<string?>>[] players =
        [
            c => MidiPreview.PlayPhraseAsync(midi, 3, false, 90, 0, null, c),
            c => MidiPreview.PlayScaleAsync(midi, 3, 8, 40, 90, 0, null, c),
            c => MidiPreview.PlayFileAsync(midi, piano, 3, 0, null, c),
        ];
        foreach (var play in players)
        {
            Ui.Module.Reset();
            // The token cancels after 400 ms; a player stopped this way returns null, not an error
            // text.
            using var cancel = new CancellationTokenSource(400);
            Assert.Null(await play(cancel.Token));
            Assert.True(cancel.IsCancellationRequested);   // stopped by the cancel, not by its end
            var sent = Ui.Since(0);
            // 0x92 is note on for channel 3, as the status byte counts channels from 0; m[2] > 0
            // excludes note-ons with velocity 0.
            Assert.Contains(sent, m => m[0] == 0x92 && m[2] > 0);   // a note on, channel 3
            Assert.All(sent, m => Assert.Equal(2, m[0] & 0x0F));    // and nothing on any other
            // The last message is controller 123, value 0, on channel 3: all notes off.
            Assert.Equal([0xB2, 123, 0], sent[^1]);                 // all notes off at the end
        }
    }
}
