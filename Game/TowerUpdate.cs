namespace Zenmelio.Game;

/// <summary>
/// A change to tower state: entering or leaving, the floor we're on, or the end
/// of an attempt.
/// </summary>
/// <remarks>
/// Only non-null fields are "changes".
/// </remarks>
public sealed record TowerUpdate(
    DateTime Time,
    int? Floor,
    TowerState? State,
    bool Finished = false,
    bool? InTower = null
) : GameEvent(Time);
