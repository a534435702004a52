using System;
using System.Collections.Generic;

namespace Zenmelio.Game;

/// <summary>
/// One participant's line on a boss scoreboard, fight or round.
/// </summary>
public sealed record BossPlayerLine(
    string Name,
    ActorInfo? Actor,
    long Damage,
    int Hits,
    int Crits,
    long MaxHit,
    string TopSkill,
    long Taken,
    int Deaths,
    double Share);

/// <summary>One skill's line on a boss scoreboard, fight or round.</summary>
public sealed record BossSkillLine(
    string SkillId,
    int Casts,
    int Hits,
    long Total,
    long Max,
    int Victims);

/// <summary>One boss encounter, or one round of it.</summary>
public sealed record BossFight(
    string MonsterId,
    DateTime FirstSeen,
    DateTime? Killed,
    string? Killer,
    TimeSpan Fighting,
    long Damage,
    long Taken,
    IReadOnlyList<BossPlayerLine> Players,
    IReadOnlyList<BossSkillLine> Skills,
    IReadOnlyList<DeathRecord> Deaths)
{
    /// <summary>Time spent in this fight: <c>DIED</c> minus first sight.</summary>
    public TimeSpan? TimeToKill => Killed is { } died ? died - FirstSeen : null;

    /// <summary>
    /// Which round this is: 1 for the opener, 2 for the next, and so on up to
    /// <see cref="Rounds"/>.
    /// </summary>
    public int Round { get; init; } = 1;

    /// <summary>Rounds of this boss, the opener included.</summary>
    public int Rounds { get; init; } = 1;

    /// <summary>Start of the span this fight was read from.</summary>
    public DateTime From { get; init; }

    /// <summary>End of the span this fight was read from.</summary>
    public DateTime To { get; init; }

    /// <summary>
    /// Lowest HP fraction reached, or <c>null</c> when unknown.
    /// </summary>
    public double? Lowest { get; init; }
}
