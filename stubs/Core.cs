// Stand-in replacement for the members of Melanchall.DryWetMidi that this project calls
// (the package is not served here): MIDI events, and MIDI files whose reading is handed on to
// NAudio.Midi. Events keep their absolute time in ticks so that Playback can schedule them.
using Melanchall.DryWetMidi.Common;
using N = NAudio.Midi;

namespace Melanchall.DryWetMidi.Core;

public abstract class MidiEvent
{
    /// <summary>Absolute time in ticks, for events read from a file.</summary>
    internal long Time { get; set; }
    internal virtual MidiEvent Copy() => (MidiEvent)MemberwiseClone();
    /// <summary>The message as sent on the wire.</summary>
    internal abstract byte[] ToBytes();
}

/// <summary>A channel message: a status (high nibble), a channel and one or two data bytes.</summary>
public abstract class ChannelEvent : MidiEvent
{
    private protected ChannelEvent(byte status, byte data1, byte data2) => (Status, Data1, Data2) = (status, data1, data2);
    internal byte Status { get; }
    internal byte Data1 { get; }
    internal byte Data2 { get; }
    public FourBitNumber Channel { get; set; }
    internal override byte[] ToBytes() => Status is 0xC0 or 0xD0
        ? [(byte)(Status | Channel), Data1]
        : [(byte)(Status | Channel), Data1, Data2];
}

public sealed class NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent(0x90, noteNumber, velocity);
public sealed class NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent(0x80, noteNumber, velocity);
public sealed class ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : ChannelEvent(0xB0, controlNumber, controlValue);
public sealed class ProgramChangeEvent(SevenBitNumber programNumber) : ChannelEvent(0xC0, programNumber, 0);
/// <summary>Key pressure, channel pressure and pitch bend from a file: played as they are.</summary>
internal sealed class OtherChannelEvent(byte status, byte data1, byte data2) : ChannelEvent(status, data1, data2);

public abstract class SysExEvent : MidiEvent
{
    /// <summary>The bytes after F0, the closing F7 included.</summary>
    public byte[] Data { get; set; } = [];
    internal override MidiEvent Copy() { var e = (SysExEvent)MemberwiseClone(); e.Data = (byte[])Data.Clone(); return e; }
    internal override byte[] ToBytes() => [0xF0, .. Data];
}

public sealed class NormalSysExEvent : SysExEvent
{
    public NormalSysExEvent(byte[] data) => Data = data;
}

public sealed class TrackChunk
{
    public List<MidiEvent> Events { get; } = [];
}

public sealed class MidiFile
{
    private MidiFile(int ticksPerQuarter, List<(long Tick, int Micros)> tempo)
        => (TicksPerQuarter, Tempo) = (ticksPerQuarter, tempo);

    internal int TicksPerQuarter { get; }
    /// <summary>Tempo changes (microseconds per quarter note) by tick; 500000 before the first.</summary>
    internal List<(long Tick, int Micros)> Tempo { get; }
    internal List<TrackChunk> Tracks { get; } = [];

    public static MidiFile Read(string path) => From(new N.MidiFile(path, strictChecking: false));

    public static MidiFile Read(Stream stream)
    {
        if (!stream.CanSeek)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            stream = copy;
        }
        return From(new N.MidiFile(stream, strictChecking: false));
    }

    /// <summary>Channel messages and tempo are kept; meta events and the file's SysEx are dropped
    /// (NAudio keeps a length byte in front of SysEx data, and playback sends no file SysEx).</summary>
    private static MidiFile From(N.MidiFile source)
    {
        var file = new MidiFile(source.DeltaTicksPerQuarterNote, []);
        for (var t = 0; t < source.Tracks; t++)
        {
            var track = new TrackChunk();
            foreach (var e in source.Events[t])
            {
                if (e is N.TempoEvent tempo) file.Tempo.Add((e.AbsoluteTime, tempo.MicrosecondsPerQuarterNote));
                if ((int)e.CommandCode is < 0x80 or >= 0xF0) continue;
                var m = e.GetAsShortMessage();
                byte status = (byte)(m & 0xF0), d1 = (byte)((m >> 8) & 0x7F), d2 = (byte)((m >> 16) & 0x7F);
                var n1 = (SevenBitNumber)d1; var n2 = (SevenBitNumber)d2;
                ChannelEvent ev = status switch
                {
                    0x90 when d2 > 0 => new NoteOnEvent(n1, n2),
                    0x90 or 0x80 => new NoteOffEvent(n1, n2),
                    0xB0 => new ControlChangeEvent(n1, n2),
                    0xC0 => new ProgramChangeEvent(n1),
                    _ => new OtherChannelEvent(status, d1, d2),
                };
                ev.Channel = (FourBitNumber)(byte)(m & 0x0F);
                ev.Time = e.AbsoluteTime;
                track.Events.Add(ev);
            }
            file.Tracks.Add(track);
        }
        file.Tempo.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        return file;
    }

    /// <summary>A deep copy.</summary>
    public MidiFile Clone()
    {
        var copy = new MidiFile(TicksPerQuarter, [.. Tempo]);
        foreach (var track in Tracks)
        {
            var t = new TrackChunk();
            t.Events.AddRange(track.Events.Select(e => e.Copy()));
            copy.Tracks.Add(t);
        }
        return copy;
    }

    /// <summary>Time of a tick: the sum over tempo segments of ticks x µs per quarter / ticks per quarter.</summary>
    internal TimeSpan TimeOf(long tick)
    {
        double micros = 0;
        long from = 0;
        var perQuarter = 500000;
        foreach (var (at, us) in Tempo)
        {
            if (at >= tick) break;
            micros += (at - from) * (double)perQuarter / TicksPerQuarter;
            (from, perQuarter) = (at, us);
        }
        micros += (tick - from) * (double)perQuarter / TicksPerQuarter;
        return TimeSpan.FromTicks((long)(micros * 10));
    }

    /// <summary>The time of the last event.</summary>
    internal TimeSpan Duration => TimeOf(Tracks.SelectMany(t => t.Events).Select(e => e.Time).DefaultIfEmpty(0).Max());
}

public static class TrackChunkUtilities
{
    public static IEnumerable<TrackChunk> GetTrackChunks(this MidiFile file) => file.Tracks;
}
