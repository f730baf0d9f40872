// Stand-in replacement for the members of Melanchall.DryWetMidi that this project calls
// (the package is not served here): MIDI ports. The only ports are the stand-in INTEGRA-7's
// (Integra7StandIn.cs); nothing here opens a real MIDI device.
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

public sealed class ErrorOccurredEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

public sealed class MidiEventReceivedEventArgs(MidiEvent midiEvent) : EventArgs
{
    public MidiEvent Event { get; } = midiEvent;
}

public sealed class OutputDevice : IDisposable
{
    private bool disposed;
    private OutputDevice(string name) => Name = name;

    public string Name { get; }
    /// <summary>The stand-in port has no errors of its own to report; a failed send throws.</summary>
    public event EventHandler<ErrorOccurredEventArgs>? ErrorOccurred { add { } remove { } }

    public static IReadOnlyList<OutputDevice> GetAll() => [new(Integra7StandIn.PortName)];

    public static OutputDevice GetByName(string name) => name == Integra7StandIn.PortName
        ? new(name)
        : throw new ArgumentException($"There is no MIDI output device named \"{name}\".", nameof(name));

    public void SendEvent(MidiEvent midiEvent)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Integra7StandIn.Instance.Receive(midiEvent);
    }

    public void Dispose() => disposed = true;
}

public sealed class InputDevice : IDisposable
{
    private bool disposed;
    private InputDevice(string name) => Name = name;

    public string Name { get; }
    public bool IsListeningForEvents { get; private set; }
    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;
    /// <summary>The stand-in port has no errors of its own to report.</summary>
    public event EventHandler<ErrorOccurredEventArgs>? ErrorOccurred { add { } remove { } }

    public static IReadOnlyList<InputDevice> GetAll() => [new(Integra7StandIn.PortName)];

    public static InputDevice GetByName(string name) => name == Integra7StandIn.PortName
        ? new(name)
        : throw new ArgumentException($"There is no MIDI input device named \"{name}\".", nameof(name));

    public void StartEventsListening()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (IsListeningForEvents) return;
        IsListeningForEvents = true;
        Integra7StandIn.Instance.Listen(this, true);
    }

    public void StopEventsListening()
    {
        IsListeningForEvents = false;
        Integra7StandIn.Instance.Listen(this, false);
    }

    internal void Deliver(MidiEvent midiEvent) => EventReceived?.Invoke(this, new(midiEvent));

    public void Dispose()
    {
        StopEventsListening();
        disposed = true;
    }
}
