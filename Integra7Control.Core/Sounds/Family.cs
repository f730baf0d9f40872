namespace Integra7Control.Core.Sounds;

/// <summary>Instrument family — a UI grouping assigned by this app's author; never transmitted
/// to the device. Mirrors MidiControl.</summary>
public sealed record Family(string Name, string[] Categories);
