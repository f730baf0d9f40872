// Stand-in replacement for the members of Melanchall.DryWetMidi that this project calls
// (the package is not served here): playing a MIDI file (read through NAudio.Midi) to an
// output port at the file's real times, on a clock thread of its own.
using System.Diagnostics;
using Melanchall.DryWetMidi.Common;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class NotePlaybackData(SevenBitNumber noteNumber, SevenBitNumber velocity, SevenBitNumber offVelocity, FourBitNumber channel)
{
    public SevenBitNumber NoteNumber { get; } = noteNumber;
    public SevenBitNumber Velocity { get; } = velocity;
    public SevenBitNumber OffVelocity { get; } = offVelocity;
    public FourBitNumber Channel { get; } = channel;
}

/// <summary>Return the event to send (changed or not), or null to skip it.</summary>
public delegate MidiEvent? EventCallback(MidiEvent rawEvent, long rawTime, TimeSpan playbackTime);
/// <summary>Return the note to play (its note on and note off both), or null to skip it.</summary>
public delegate NotePlaybackData? NoteCallback(NotePlaybackData rawNoteData, long rawTime, long rawLength, TimeSpan playbackTime);

public static class PlaybackUtilities
{
    public static Playback GetPlayback(this MidiFile file, OutputDevice outputDevice) => new(file, outputDevice);
}

public sealed class Playback : IDisposable
{
    private sealed class Note(NotePlaybackData raw, long tick)
    {
        public NotePlaybackData Raw { get; set; } = raw;
        public long Tick { get; } = tick;
        public long Length { get; set; } = -1;
        public NotePlaybackData? Playing { get; set; }
    }

    // One thing to do at a time: a non-note event, or a note's on or off.
    private sealed record Item(long Tick, int Rank, int Order, MidiEvent? Event, Note? Note, bool On)
    {
        public TimeSpan At { get; set; }
    }

    private readonly OutputDevice output;
    private readonly List<Item> items = [];
    private readonly TimeSpan duration;
    private readonly object gate = new();
    private readonly ManualResetEventSlim stopSignal = new(false);
    private readonly Stopwatch clock = new();
    private Thread? thread;
    private TimeSpan startedAt;
    private int next;

    internal Playback(MidiFile file, OutputDevice output)
    {
        this.output = output;
        duration = file.Duration;
        var order = 0;
        foreach (var track in file.Tracks)
        {
            var open = new Dictionary<(int, int), Queue<Note>>();
            foreach (var e in track.Events.OrderBy(e => e.Time))
            {
                if (e is NoteOnEvent on)
                {
                    var note = new Note(new((SevenBitNumber)on.Data1, (SevenBitNumber)on.Data2, (SevenBitNumber)0, on.Channel), on.Time);
                    var key = (on.Channel, on.Data1);
                    if (!open.TryGetValue(key, out var queue)) open[key] = queue = new();
                    queue.Enqueue(note);
                    items.Add(new(on.Time, 2, order++, null, note, true));
                }
                else if (e is NoteOffEvent off)
                {
                    if (!open.TryGetValue((off.Channel, off.Data1), out var queue) || queue.Count == 0) continue;
                    var note = queue.Dequeue();
                    note.Length = off.Time - note.Tick;
                    note.Raw = new(note.Raw.NoteNumber, note.Raw.Velocity, (SevenBitNumber)off.Data2, note.Raw.Channel);
                    // Offs go first at a tick, so a repeated note is not cut; a zero-length note's off follows its on.
                    items.Add(new(off.Time, note.Length == 0 ? 3 : 0, order++, null, note, false));
                }
                else items.Add(new(e.Time, 1, order++, e, null, false));
            }
            // A note with no off ends with the file.
            var lastTick = track.Events.Select(e => e.Time).DefaultIfEmpty(0).Max();
            foreach (var note in open.Values.SelectMany(q => q))
            {
                note.Length = lastTick - note.Tick;
                items.Add(new(lastTick, note.Length == 0 ? 3 : 0, order++, null, note, false));
            }
        }
        items.Sort((a, b) => (a.Tick, a.Rank, a.Order).CompareTo((b.Tick, b.Rank, b.Order)));
        foreach (var item in items) item.At = file.TimeOf(item.Tick);
    }

    public EventCallback? EventCallback { get; set; }
    public NoteCallback? NoteCallback { get; set; }
    /// <summary>Raised on the clock thread after the last event has been sent; not raised by Stop.</summary>
    public event EventHandler? Finished;

    public bool IsRunning { get { lock (gate) return thread != null; } }

    public T GetCurrentTime<T>() where T : class => MetricTimeSpan.As<T>(Now());

    private TimeSpan Now()
    {
        lock (gate)
        {
            var now = thread != null ? startedAt + clock.Elapsed : startedAt;
            return now < duration ? now : duration;
        }
    }

    /// <summary>Plays on from where it stopped, or from the start once it has finished.</summary>
    public void Start()
    {
        lock (gate)
        {
            if (thread != null) return;
            if (next >= items.Count) { next = 0; startedAt = TimeSpan.Zero; }
            stopSignal.Reset();
            clock.Restart();
            thread = new Thread(Run) { IsBackground = true, Name = "Playback clock" };
            thread.Start();
        }
    }

    /// <summary>Stops where it is and silences the notes it started.</summary>
    public void Stop()
    {
        Thread? running;
        lock (gate) running = thread;
        if (running == null) return;
        stopSignal.Set();
        if (running != Thread.CurrentThread) running.Join();
        lock (gate)
        {
            if (thread != running) return;
            startedAt += clock.Elapsed;
            thread = null;
        }
        foreach (var item in items)
            if (item.Note is { Playing: { } playing } note && item.On)
            {
                note.Playing = null;
                Send(new NoteOffEvent(playing.NoteNumber, playing.OffVelocity) { Channel = playing.Channel });
            }
    }

    private void Run()
    {
        while (true)
        {
            Item item;
            lock (gate)
            {
                if (next >= items.Count) break;
                item = items[next];
            }
            var wait = item.At - Now();
            if (wait > TimeSpan.Zero)
            {
                if (stopSignal.Wait(wait)) return;
                continue;
            }
            if (stopSignal.IsSet) return;
            Play(item);
            lock (gate) next++;
        }
        lock (gate)
        {
            if (stopSignal.IsSet) return;
            startedAt = duration;
            thread = null;
        }
        Finished?.Invoke(this, EventArgs.Empty);
    }

    private void Play(Item item)
    {
        try
        {
            if (item.Note is not { } note)
            {
                var e = item.Event!.Copy();
                if ((EventCallback == null ? e : EventCallback(e, item.Tick, item.At)) is { } send) Send(send);
            }
            else if (item.On)
            {
                var data = NoteCallback == null ? note.Raw : NoteCallback(note.Raw, note.Tick, note.Length, item.At);
                if (data == null) return;
                Send(new NoteOnEvent(data.NoteNumber, data.Velocity) { Channel = data.Channel });
                note.Playing = data;
            }
            else if (note.Playing is { } playing)
            {
                note.Playing = null;
                Send(new NoteOffEvent(playing.NoteNumber, playing.OffVelocity) { Channel = playing.Channel });
            }
        }
        catch (Exception) { } // a callback or a closed port skips this event; playback goes on to Finished
    }

    private void Send(MidiEvent e)
    {
        try { output.SendEvent(e); } catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        Stop();
        stopSignal.Dispose();
    }
}
