namespace Zenmelio.Game;

/// <summary>
/// A timed-boss gravestone object spawned in a map, with the boss it
/// belongs to, who killed it and when.
/// </summary>
public sealed record GravestoneSeen(
    DateTime Time,
    int ObjectId,
    string BossId,
    string BossName,
    string Killer,
    DateTime KilledUtc,
    double? RawKillTime = null) : GameEvent(Time);
