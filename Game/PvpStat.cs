/*
 * Holds one player's PvP totals as a positional record; unlike the game events, it carries no
 * timestamp.
 */
namespace Zenmelio.Game;

public sealed record PvpStat(
    string Name,
    int Archetype,
    long Damage,
    long Healing,
    int Kills,
    int Deaths,
    int Assists,
    int Offence,
    int Defence);
