// A plain stand-in for the Roland INTEGRA-7 sound module, not a rebuild: the one MIDI output and
// one MIDI input port ("INTEGRA-7") that the stand-in Melanchall.DryWetMidi ports reach. It keeps
// a memory of 28-bit addresses (DT1 stores, RQ1 answers), the expansion slot codes, the Studio Set
// and part program changes and an Identity reply: just what lets the project's code run. It starts
// on Studio Set 1, and every Studio Set starts as an initialised one (INIT STUDIO, part p on
// channel p+1, receiving) until it is written. It makes no sound. Tests read what it received and
// its memory through the public members below.
using System.Diagnostics;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class Integra7StandIn
{
    public const string PortName = "INTEGRA-7";

    /// <summary>One message the stand-in received (F0..F7 for SysEx; status and data bytes for a
    /// channel message), with the time since the last Reset.</summary>
    public readonly record struct Message(byte[] Bytes, TimeSpan At);

    private static readonly byte[] IdentityRequest = [0xF0, 0x7E, 0x7F, 0x06, 0x01, 0xF7];
    private static readonly byte[] IdentityReply = [0xF0, 0x7E, 0x10, 0x06, 0x02, 0x41, 0x64, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xF7];
    private static readonly int LoadExpansions = Key([0x0F, 0x00, 0x30, 0x00]);
    private static readonly int StudioSetSelect = Key([0x01, 0x00, 0x00, 0x04]);
    private static readonly int TemporaryFrom = Key([0x18, 0x00, 0x00, 0x00]), TemporaryTo = Key([0x1D, 0x00, 0x00, 0x00]);
    // After the static fields above: the constructor's Reset reads them.
    public static Integra7StandIn Instance { get; } = new();

    private static int PartBlock(int part) => Key([0x18, 0x00, (byte)(0x20 + part), 0x00]);

    private readonly object gate = new();
    private readonly Dictionary<int, byte> memory = [];
    private readonly Dictionary<int, Dictionary<int, byte>> studioSets = [];
    private readonly List<Message> received = [];
    private readonly List<InputDevice> listeners = [];
    private readonly byte[] bankMsb = new byte[16], bankLsb = new byte[16];
    private readonly byte[] slots = new byte[4];
    private readonly Stopwatch clock = new();
    private int studioSet; // the number (PC) whose temporary area is in memory; the start state counts as Studio Set 1's

    private Integra7StandIn() => Reset();

    /// <summary>A copy of everything received since the last Reset, in order.</summary>
    public IReadOnlyList<Message> Received { get { lock (gate) return [.. received]; } }

    /// <summary>The four slot codes of the last expansion load (RQ1 to 0F 00 30 00).</summary>
    public byte[] ExpansionSlots { get { lock (gate) return [.. slots]; } }

    /// <summary>count bytes of memory from a four-byte address (7 bits each).</summary>
    public byte[] Read(byte[] address, int count) { lock (gate) return ReadMemory(Key(address), count); }

    /// <summary>Back to the start state: Studio Set 1 chosen in the Setup (55 00 00) and holding an
    /// initialised set, nothing else in memory, no banks, slots, stored Studio Sets or received messages.</summary>
    public void Reset()
    {
        lock (gate)
        {
            memory.Clear();
            studioSets.Clear();
            received.Clear();
            Array.Clear(bankMsb);
            Array.Clear(bankLsb);
            Array.Clear(slots);
            studioSet = 0;
            Write(StudioSetSelect, 85);
            InitialiseStudioSet();
            clock.Restart();
        }
    }

    /// <summary>Test hook: delivers a SysEx (F0..F7) the module would never make, such as a reply
    /// with a bad checksum or a wrong length, to every listening InputDevice.</summary>
    public void Deliver(byte[] sysEx)
    {
        InputDevice[] ears;
        lock (gate) ears = [.. listeners];
        foreach (var input in ears) input.Deliver(new NormalSysExEvent(sysEx[1..]));
    }

    internal void Listen(InputDevice input, bool on)
    {
        lock (gate)
        {
            listeners.Remove(input);
            if (on) listeners.Add(input);
        }
    }

    /// <summary>A message from an OutputDevice. Called from any thread; a reply reaches every
    /// listening InputDevice, on the sender's thread, after the lock is let go.</summary>
    internal void Receive(MidiEvent midiEvent)
    {
        var bytes = midiEvent.ToBytes();
        byte[]? reply = null;
        InputDevice[] ears;
        lock (gate)
        {
            received.Add(new(bytes, clock.Elapsed));
            if (midiEvent is SysExEvent) reply = SysEx(bytes);
            else ChannelMessage(bytes);
            ears = [.. listeners];
        }
        if (reply == null) return;
        foreach (var input in ears) input.Deliver(new NormalSysExEvent(reply[1..]));
    }

    private byte[]? SysEx(byte[] m)
    {
        if (m.AsSpan().SequenceEqual(IdentityRequest)) return IdentityReply;
        // F0 41 dev 00 00 64 cmd a0 a1 a2 a3 ... sum F7, for this unit's Device ID (17 = 0x10) or all (0x7F)
        if (m.Length < 13 || m[1] != 0x41 || m[3] != 0x00 || m[4] != 0x00 || m[5] != 0x64 || m[^1] != 0xF7) return null;
        if (m[2] != 0x10 && m[2] != 0x7F) return null;
        var body = m[7..^1]; // address, data or size, checksum
        if (body.Sum(b => b) % 128 != 0) return null;
        var address = Key(body);
        switch (m[6])
        {
            case 0x12: // DT1
                for (var i = 4; i < body.Length - 1; i++) Write(address + i - 4, body[i]);
                return null;
            case 0x11 when body.Length == 9 && address == LoadExpansions: // RQ1 that loads expansions: the size is slot codes
                body.AsSpan(4, 4).CopyTo(slots);
                return null;
            case 0x11 when body.Length == 9: // RQ1: one DT1 with exactly size bytes
                byte[] payload = [.. body[..4], .. ReadMemory(address, Key(body[4..8]))];
                return [0xF0, 0x41, 0x10, 0x00, 0x00, 0x64, 0x12, .. payload, Checksum(payload), 0xF7];
            default:
                return null;
        }
    }

    private void ChannelMessage(byte[] m)
    {
        var channel = m[0] & 0x0F;
        switch (m[0] & 0xF0)
        {
            case 0xB0 when m[1] == 0: bankMsb[channel] = m[2]; break;
            case 0xB0 when m[1] == 32: bankLsb[channel] = m[2]; break;
            case 0xC0: ProgramChange(channel, m[1]); break;
        }
    }

    private void ProgramChange(int channel, byte program)
    {
        byte msb = bankMsb[channel], lsb = bankLsb[channel];
        if (channel == 15 && msb == 85 && lsb == 0)
        {
            SelectStudioSet(program);
            return;
        }
        for (var p = 0; p < 16; p++)
        {
            var block = PartBlock(p);
            if (ReadByte(block) != channel || ReadByte(block + 1) == 0) continue;
            Write(block + 6, msb);
            Write(block + 7, lsb);
            Write(block + 8, program);
        }
    }

    /// <summary>Studio Set program+1: the temporary area of the set being left is kept under its
    /// number, and the chosen set's own copy (an initialised set the first time) is brought in.</summary>
    private void SelectStudioSet(byte program)
    {
        Write(StudioSetSelect, 85);
        Write(StudioSetSelect + 1, 0);
        Write(StudioSetSelect + 2, program);
        var leaving = memory.Where(kv => kv.Key >= TemporaryFrom && kv.Key < TemporaryTo).ToDictionary();
        foreach (var key in leaving.Keys) memory.Remove(key);
        studioSets[studioSet] = leaving;
        if (studioSets.TryGetValue(program, out var chosen))
            foreach (var (key, value) in chosen) memory[key] = value;
        else InitialiseStudioSet();
        studioSet = program;
    }

    /// <summary>What an initialised Studio Set holds in the temporary area: the name INIT STUDIO and
    /// part p (0-15) on channel p+1 with its receive switch on.</summary>
    private void InitialiseStudioSet()
    {
        var name = "INIT STUDIO".PadRight(16);
        for (var i = 0; i < 16; i++) Write(TemporaryFrom + i, (byte)name[i]);
        for (var p = 0; p < 16; p++)
        {
            Write(PartBlock(p), (byte)p);
            Write(PartBlock(p) + 1, 1);
        }
    }

    private static int Key(byte[] a) => (a[0] & 0x7F) << 21 | (a[1] & 0x7F) << 14 | (a[2] & 0x7F) << 7 | (a[3] & 0x7F);
    private static byte Checksum(byte[] bytes) => (byte)((128 - bytes.Sum(b => b) % 128) % 128);

    private byte ReadByte(int key) => memory.GetValueOrDefault(key & 0x0FFFFFFF);
    private byte[] ReadMemory(int key, int count) => [.. Enumerable.Range(0, count).Select(i => ReadByte(key + i))];

    private void Write(int key, byte value)
    {
        key &= 0x0FFFFFFF;
        if (value == 0) memory.Remove(key);
        else memory[key] = value;
    }
}
