using System.Collections.Generic;

namespace Zenmelio.Game;

/// <summary>One player's combat totals over an encounter.</summary>
public sealed record ReportPlayer(
    string Name, ActorInfo Actor, long Damage, double Dps, long Healing,
    long Taken, int HitsTaken, long MaxHit, string MaxHitSkill, string MaxHitEnemy,
    int Dodges, int Blocks, int Misses, int Deaths, int Kills, int Statuses, int Casts)
{
    /// <summary>Seconds this player was active in the fight.</summary>
    public double ActiveSeconds { get; init; }

    /// <summary>Outgoing hits that landed.</summary>
    public int Hits { get; init; }

    /// <summary>How many of those landed hits were critical.</summary>
    public int Crits { get; init; }

    /// <summary>The player's single biggest landed outgoing hit.</summary>
    public long BiggestHit { get; init; }

    /// <summary>Name of the skill credited for most of the damage dealt; "" when unknown.</summary>
    public string TopSkill { get; init; } = "";
}

/// <summary>One enemy the party hit, and the share of damage that hit took.</summary>
public sealed record TargetLine(string Enemy, long Total, int Hits, double Share);

/// <summary>Casts a player initiated, in total, a rate, and the skills cast.</summary>
public sealed record PlayerCasting(
    string Name, ActorInfo Actor, int Total, double PerMinute, IReadOnlyList<SkillCount> Skills);

/// <summary>One skill and how many times it was cast.</summary>
public sealed record SkillCount(string SkillId, int Count);
