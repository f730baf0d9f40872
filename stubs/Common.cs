// Stand-in replacement for the members of Melanchall.DryWetMidi that this project calls
// (the package is not served here): the Common numbers.
namespace Melanchall.DryWetMidi.Common;

/// <summary>A number 0-127 (a note, a velocity, a controller value).</summary>
public readonly struct SevenBitNumber
{
    private readonly byte value;
    private SevenBitNumber(byte value) => this.value = value;

    public static explicit operator SevenBitNumber(byte value) =>
        value <= 127 ? new(value) : throw new ArgumentOutOfRangeException(nameof(value), value, "Must be 0-127.");
    public static implicit operator byte(SevenBitNumber number) => number.value;
    public override string ToString() => value.ToString();
}

/// <summary>A number 0-15 (a MIDI channel, 0 = channel 1).</summary>
public readonly struct FourBitNumber
{
    private readonly byte value;
    private FourBitNumber(byte value) => this.value = value;

    public static explicit operator FourBitNumber(byte value) =>
        value <= 15 ? new(value) : throw new ArgumentOutOfRangeException(nameof(value), value, "Must be 0-15.");
    public static implicit operator byte(FourBitNumber number) => number.value;
    public override string ToString() => value.ToString();
}
