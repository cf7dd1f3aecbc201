namespace Stormbreak.Core.Sim;

/// <summary>Generational handle: detectable even after a slot is recycled, so exactly-once effects stay exact.</summary>
public readonly record struct EntityId(int Index, int Generation)
{
    /// <summary>
    /// Index -1 marks no entity; IsValid checks only the index, never the generation.
    /// </summary>
    public static readonly EntityId None = new(-1, 0);
    public bool IsValid => Index >= 0;
}
