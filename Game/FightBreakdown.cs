using System.Collections.Generic;

namespace Zenmelio.Game;

/// <summary>
/// The breakdowns promised in <c>Events.cs</c>: who did what to whom, at which moment, and what
/// was happening alongside. Everything here is derived from the records Zenmelio already keeps, so
/// a breakdown always agrees with the fight's own totals.
///
/// Bucketing follows the same rule as the per-name meters: a source collapses to the name before
/// the colon. The server's clones share it by design — indistinguishable, so summed (see
/// PARAMETERS.md) — and a breakdown has no better rule to offer than the tables it sits beside.
/// Per-skill rows, on the other hand, group on (source, skill), mirroring the per-(name, skill)
/// meters: one kind of act, one row, even when unrelated enemies happen to share a name.
///
/// Reactions, displacement and death carry no amount, so they appear on timelines but never in a
/// hit breakdown.
///
/// Hits are attributed, not observed: genuinely ambiguous arrows are resolved to the enemy that
/// did the most damage (Events.cs, "attributing"). The same applies here — a source that weak
/// barely appears in the first place, so the ambiguity has almost no room to matter.
/// </summary>
/// <param name="Enemy">Collapsed enemy name — what the rows bucket by.</param>
/// <param name="SkillId">Highest confidence, then total — the same rule the meters use.</param>
/// <param name="Boss">True if any of the merged sources was flagged a boss.</param>
/// <param name="Hits">Landed hits.</param>
/// <param name="Crits">Critical hits among them.</param>
/// <param name="Max">The biggest single hit, defined as in <see cref="MeterTable"/>.</param>
/// <param name="Share">Fraction of all damage this enemy dealt, over every source and not just the
/// rows shown — so it always refers to the whole fight — 0.0–1.0.</param>
public sealed record TakenLine(string Enemy, string SkillId, bool Boss,
    long Total, int Hits, int Crits, long Max,
    int Dodges, int Blocks, int Misses, double Share);

/// <summary>One skill the enemy used, and what it hit: the drill-down under each taken line.</summary>
/// <param name="Enemy">Collapsed enemy name — the row this detail belongs to.</param>
/// <param name="SkillId">Same reading as <see cref="TakenLine.SkillId"/>.</param>
/// <param name="Boss">True if any of the merged sources was flagged a boss.</param>
/// <param name="Casts">Distinct (source, gameId) pairs under this name and skill. gameId is the
/// only thing separating two actual casts of the same skill, and the server reuses it — so this
/// is a reading, not a measurement, and one merged clone means several casts counted as one.</param>
/// <param name="Victims">Who was hit, heaviest first.</param>
/// <param name="Max">The biggest single hit.</param>
public sealed record EnemySkillLine(string Enemy, string SkillId, bool Boss,
    int Casts, long Total, int Hits, long Max,
    int Dodges, int Blocks, int Misses,
    IReadOnlyList<VictimLine> Victims);

/// <summary>One victim under an enemy skill.</summary>
/// <param name="Name">Collapsed to the name before the colon, like every bucket here.</param>
/// <param name="Hits">Landed hits.</param>
/// <param name="Total">Their sum.</param>
public sealed record VictimLine(string Name, int Hits, long Total);

/// <summary>
/// Damage dealt, taken and healed against the fight's own timeline.
///
/// Each series says zero rather than leaving the point out — a silent second reads as that
/// number rather than as its absence — so summing the buckets reproduces the totals exactly
/// (see <see cref="FightAnalysis.Timeline"/>).
/// </summary>
public sealed record TimelinePoint(
    double Seconds, long Damage, long Taken, long Healing);

/// <summary>One status over the fight: an add seen, a refresh, a removal, a ground marker.</summary>
/// <param name="Name">The entity the status belonged to — null for ground markers, which have none.</param>
/// <param name="StatusId">The id the server sent.</param>
/// <param name="Count">How often it happened.</param>
public sealed record StatusLine(string? Name, string StatusId, int Count);
