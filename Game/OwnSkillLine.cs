/*
 * Holds one skill's immutable aggregates: total, hit and crit counts, maximum, share.
 */
namespace Zenmelio.Game;

public sealed record OwnSkillLine(
    string SkillId,
    long Total,
    int Hits,
    int Crits,
    long Max,
    double Share);
