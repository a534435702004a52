namespace Zenmelio.Game;

/// <summary>
/// A list's Gold was pocketed rather than picked up.
/// </summary>
public sealed record ItemsPicked(
    DateTime Time,
    long Gold
) : GameEvent(Time);
