// Stand-in replacement for the members of Melanchall.DryWetMidi that this project calls
// (the package is not served here): a file's duration as metric time.
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Interaction;

/// <summary>A time in hours, minutes, seconds: the only time span kind this stand-in has.</summary>
public sealed class MetricTimeSpan
{
    private readonly TimeSpan time;
    internal MetricTimeSpan(TimeSpan time) => this.time = time;
    public static implicit operator TimeSpan(MetricTimeSpan span) => span.time;
    public override string ToString() => time.ToString();

    internal static T As<T>(TimeSpan time) where T : class =>
        new MetricTimeSpan(time) as T ?? throw new NotSupportedException($"Only MetricTimeSpan is supported, not {typeof(T).Name}.");
}

public static class TimedObjectUtilities
{
    /// <summary>The time of the file's last event.</summary>
    public static T GetDuration<T>(this MidiFile file) where T : class => MetricTimeSpan.As<T>(file.Duration);
}
