/*
 * Describes one expansion by its code, id and name plus the bank ranges it occupies. ContainsBank
 * matches when the MSB equals a range's MSB and the LSB lies within its inclusive bounds.
 */
namespace Integra7Control.Core.Sounds;

/// <summary>Bank → Expansion-code mapping.</summary>
public sealed class Expansion
{
    public int Code { get; }
    public string Id { get; }
    public string Name { get; }
    public readonly record struct Bank(int Msb, int LsbFrom, int LsbTo);
    public IReadOnlyList<Bank> Banks { get; }

    public Expansion(int code, string id, string name, params Bank[] banks)
    { Code = code; Id = id; Name = name; Banks = banks; }

    public string DisplayName => $"{Id}  {Name}";

    public bool ContainsBank(int msb, int lsb)
    {
        foreach (var b in Banks)
            if (b.Msb == msb && lsb >= b.LsbFrom && lsb <= b.LsbTo) return true;
        return false;
    }

    public override string ToString() => DisplayName;
}
