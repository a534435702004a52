namespace Zenmelio.Game;

/// <summary>
/// A boss report as a fact about the world: what was not wholly lived at this
/// machine. <see cref="KilledAt"/> is when the kill last happened in game,
/// <see cref="AliveAt"/> when an alive boss was last seen there.
/// </summary>
public sealed record BossReport(string BossId, string Region, int Channel,
                                long KilledAt, string Killer, int? MapId,
                                long? AliveAt = null);
