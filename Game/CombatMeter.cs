namespace Zenmelio.Game;

/// <summary>The game's heal skills by id, so that a heal can be credited to the one who cast it.</summary>
public static class CombatMeter
{
    /// <summary>Heals cast on one target.</summary>
    public static readonly IReadOnlySet<string> TargetedHeals = new HashSet<string> { "Heal" };

    /// <summary>Heals that land on everyone around.</summary>
    public static readonly IReadOnlySet<string> AreaHeals = new HashSet<string> { "Sanctuary" };
}
