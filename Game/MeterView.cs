using System;
using System.Collections.Generic;

namespace Zenmelio.Game;

/// <summary>One skill's take within a single damage row.</summary>
public sealed record SkillRow(
    string SkillId,
    long Total,
    double PerSecond,
    int Hits,
    int Crits,
    double Share)
{
    public double CritRate => Hits == 0 ? 0.0 : (double)Crits / Hits;
}

/// <summary>One actor's take.</summary>
public sealed record MeterRow(
    int ActorId,
    string Name,
    bool IsSelf,
    int? Archetype,
    long Total,
    double PerSecond,
    int Hits,
    int Crits,
    double Share,
    int Kills,
    int Targets)
{
    public double CritRate => Hits == 0 ? 0.0 : (double)Crits / Hits;
}

/// <summary>The rollup's published value.</summary>
public sealed record MeterView(
    bool Live,
    TimeSpan Duration,
    long Total,
    IReadOnlyList<MeterRow> Rows)
{
    public static readonly MeterView Empty = new(false, TimeSpan.Zero, 0, Array.Empty<MeterRow>());
}

/// <summary>
/// The boss panel's value — the damage table scoped to one monster, plus what the encounter knows about the monster itself.
/// </summary>
public sealed record BossDamageView(
    int BossId,
    string MonsterId,
    string Name,
    double? Health,
    bool Dead,
    bool Live,
    TimeSpan Duration,
    long Total,
    IReadOnlyList<MeterRow> Rows);
