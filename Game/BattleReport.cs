/*
 * Builds a summary report from recorded fights that overlap a time window. Build first merges the
 * non-monster actors across those fights and chooses a party. It then folds each fight's meter
 * groups into per-player totals for damage taken, own skills and damage per target. From those
 * totals it derives player rows, cast counts, enemy skill lines and a timeline in fixed
 * five-second buckets. The lookup methods read private dictionaries that only Build fills, and
 * Build itself calls SkillsOf and TakenBy once those dictionaries are ready, so that order must be
 * kept.
 */
namespace Zenmelio.Game;

/// <summary>
/// What a set of finished fights amounts to: the overview rows (each player's
/// total, healing, and the raw taken split three ways), plus each of their skills
/// and targets, the enemies' skills and the damage timeline.
/// </summary>
public sealed class BattleReport
{
    /// <summary>Width of one damage-timeline bucket, seconds.</summary>
    public const double BucketSeconds = 5;

    public DateTime From { get; private set; }
    public DateTime To { get; private set; }
    /// <summary>
    /// Sum of the full durations of every fight that overlaps the window, including any part that
    /// lies outside From..To.
    /// </summary>
    public TimeSpan Fighting { get; private set; }

    /// <summary>How often a player used a skill across the window.</summary>
    public int CastsOf(string name, string skill) =>
        Casting.FirstOrDefault(player => player.Name == name)
               ?.Skills.FirstOrDefault(each => each.SkillId == skill)?.Count ?? 0;

    /// <summary>
    /// True when no party member kept a player row, because every row was dropped by the nonzero
    /// filter at the end of Build.
    /// </summary>
    public bool Empty => Players.Count == 0;

    /// <summary>Where this one's damage came from (what hit this player).</summary>
    public IReadOnlyList<TakenLine> TakenBy(string name) =>
        _taken.GetValueOrDefault(name) ?? new List<TakenLine>();

    /// <summary>Everything this one used, by fight type.</summary>
    public IReadOnlyList<OwnSkillLine> SkillsOf(string name, MeterKind kind) =>
        _own.GetValueOrDefault((name, kind)) ?? new List<OwnSkillLine>();

    /// <summary>What this one dealt damage to, per target.</summary>
    public IReadOnlyList<TargetLine> TargetsOf(string name) =>
        _targets.GetValueOrDefault(name) ?? new List<TargetLine>();

    /// <summary>
    /// Keyed by player name; each list is sorted by Total, largest first, and carries each line's
    /// share of that player's total taken.
    /// </summary>
    private readonly Dictionary<string, List<TakenLine>> _taken = new();
    /// <summary>
    /// Keyed by player and meter kind, which covers Damage, Healing and every other kind except
    /// Taken.
    /// </summary>
    private readonly Dictionary<(string, MeterKind), List<OwnSkillLine>> _own = new();
    /// <summary>
    /// Per-player damage split by enemy, sorted by Total, largest first.
    /// </summary>
    private readonly Dictionary<string, List<TargetLine>> _targets = new();

    /// <summary>Fold the given fights' tables into one report. <paramref name="tallies"/>
    /// are the skill activation totals per player and skill; left out where there are none.</summary>
    public static BattleReport Build(
        IEnumerable<FightRecord> fightsIn,
        DateTime from,
        DateTime to,
        IEnumerable<CastTally>? tallies = null,
        Func<string, bool>? enemies = null)
    {
        // Keeps a fight if any part of it touches the window, with both bounds inclusive, and
        // orders the fights by start time so that the later merging sees the earliest fight first.
        var fights = fightsIn
            .Where(fight => fight.End >= from && fight.Start <= to)
            .OrderBy(fight => fight.Start)
            .ToList();

        // One merged ActorInfo per player name across all kept fights; the later lookups
        // infos[name] depend on every party name being present here.
        var infos = new Dictionary<string, ActorInfo>();
        foreach (var fight in fights)
        {
            // Monsters are never merged, so enemies can't become party members.
            foreach (var (_, info) in fight.Actors.Where(each => !each.Value.IsMonster))
            {
                if (!infos.TryGetValue(info.Name, out var existing))
                    infos[info.Name] = existing = new ActorInfo { Name = info.Name };
                // The first non-null archetype seen wins, which is the one from the earliest
                // fight.
                existing.Archetype ??= info.Archetype;
                // These flags are OR'ed, so being self or in the party in any one fight marks the
                // player for the whole window.
                existing.IsSelf |= info.IsSelf;
                existing.InParty |= info.InParty;
            }
        }

        // The party members and oneself, else everyone seen.
        var party = infos.Values.Where(info => info.InParty || info.IsSelf).Select(info => info.Name).ToHashSet();
        // With no party or self flag anywhere, every non-monster name that was seen is treated as
        // the party.
        if (party.Count == 0) party = infos.Keys.ToHashSet();

        // Union of boss ids over all kept fights; used later to flag lines as Boss.
        var bosses = fights.SelectMany(fight => fight.Bosses).ToHashSet();
        var report = new BattleReport
        {
            From = from,
            To = to,
            Fighting = TimeSpan.FromSeconds(fights.Sum(fight => fight.Duration.TotalSeconds))
        };

        // Everything received, summed by source and skill; and everything dealt
        // out, by fight type and skill.
        var taken = new Dictionary<(string Name, string Enemy, string Skill),
            (long Total, int Hits, int Crits, long Max, int Dodges, int Blocks, int Misses)>();
        // Own totals per player, meter kind and skill; Max holds the largest single hit rather
        // than a sum.
        var own = new Dictionary<(string Name, MeterKind Kind, string Skill), (long Total, int Hits, int Crits, long Max)>();
        // Damage dealt per (player, enemy).
        var dealt = new Dictionary<(string Name, string Enemy), (long Total, int Hits)>();

        foreach (var fight in fights)
            foreach (var group in fight.Groups)
            {
                // Groups from monsters, or from ids missing from the actor table, are skipped.
                if (!BattleReport.IsPlayer(fight, group.ActorId)) continue;
                var name = BattleReport.NameOf(fight, group.ActorId);
                if (!party.Contains(name)) continue;
                // The enemy filter applies to every kind except Healing, so healing is counted
                // whatever the enemy filter says.
                if (enemies is not null && group.Kind != MeterKind.Healing
                    && !enemies(group.Enemy)) continue;

                // Damage groups land both here (per target) and in the own table below, since only
                // Taken goes to the other branch.
                if (group.Kind == MeterKind.Damage)
                {
                    var existing = dealt.GetValueOrDefault((name, group.Enemy));
                    dealt[(name, group.Enemy)] = (existing.Total + group.Total, existing.Hits + group.Hits);
                }

                if (group.Kind == MeterKind.Taken)
                {
                    var key = (name, group.Enemy, group.SkillId);
                    var existing = taken.GetValueOrDefault(key);
                    // Counts are summed and the max hit is kept as the larger of the two; missing
                    // keys start from the default all-zero tuple.
                    taken[key] = (existing.Total + group.Total, existing.Hits + group.Hits,
                                  existing.Crits + group.Crits, Math.Max(existing.Max, group.MaxHit),
                                  existing.Dodges + group.Dodges, existing.Blocks + group.Blocks,
                                  existing.Misses + group.Misses);
                }
                else
                {
                    var key = (name, group.Kind, group.SkillId);
                    var existing = own.GetValueOrDefault(key);
                    own[key] = (existing.Total + group.Total, existing.Hits + group.Hits,
                                existing.Crits + group.Crits, Math.Max(existing.Max, group.MaxHit));
                }
            }

        // Share is one line's total over the player's taken sum, with 0 when that sum is 0; for
        // example, totals 300 and 100 give 0.75 and 0.25. Ties on Total are ordered by the number
        // of dodges, blocks and misses combined.
        foreach (var grouping in taken.GroupBy(entry => entry.Key.Name))
        {
            var sum = grouping.Sum(entry => entry.Value.Total);
            report._taken[grouping.Key] = grouping
                .Select(entry => new TakenLine(
                    entry.Key.Enemy, entry.Key.Skill, bosses.Contains(entry.Key.Enemy),
                    entry.Value.Total, entry.Value.Hits, entry.Value.Crits, entry.Value.Max,
                    entry.Value.Dodges, entry.Value.Blocks, entry.Value.Misses,
                    sum == 0 ? 0 : (double)entry.Value.Total / sum))
                .OrderByDescending(line => line.Total).ThenByDescending(line => line.Dodges + line.Blocks + line.Misses)
                .ToList();
        }

        // Grouped per player and kind, so the shares of damage lines add up to 1 within Damage,
        // separately from Healing.
        foreach (var grouping in own.GroupBy(entry => (entry.Key.Name, entry.Key.Kind)))
        {
            var sum = grouping.Sum(entry => entry.Value.Total);
            report._own[grouping.Key] = grouping
                .Select(entry => new OwnSkillLine(
                    entry.Key.Skill, entry.Value.Total, entry.Value.Hits, entry.Value.Crits, entry.Value.Max,
                    sum == 0 ? 0 : (double)entry.Value.Total / sum))
                .OrderByDescending(line => line.Total)
                .ToList();
        }

        // Target shares are computed the same way, using the player's dealt total across all
        // enemies.
        foreach (var grouping in dealt.GroupBy(entry => entry.Key.Name))
        {
            var sum = grouping.Sum(entry => entry.Value.Total);
            report._targets[grouping.Key] = grouping
                .Select(entry => new TargetLine(entry.Key.Enemy, entry.Value.Total, entry.Value.Hits,
                    sum == 0 ? 0 : (double)entry.Value.Total / sum))
                .OrderByDescending(line => line.Total)
                .ToList();
        }

        // Deaths in the window; with an enemy filter, only those by a matching killer.
        var deaths = fights
            .SelectMany(fight => fight.Deaths)
            .Where(death => death.Time >= from && death.Time <= to
                            && (enemies is null || (death.KillerMonsterId is { } killer && enemies(killer))))
            .OrderBy(death => death.Time)
            .ToList();

        // Monsters felled in the window, counted per player.
        var kills = fights
            .SelectMany(fight => fight.Kills
                .Where(each => BattleReport.IsPlayer(fight, each.ActorId)
                               && (enemies is null || (each.MonsterId is { } monsterId && enemies(monsterId))))
                .Select(each => BattleReport.NameOf(fight, each.ActorId)))
            .GroupBy(name => name)
            .ToDictionary(group => group.Key, group => group.Count());

        // Statuses applied per player, summed over the window's fights.
        var statuses = fights
            .SelectMany(fight => fight.Statuses.Select(status =>
                (Name: BattleReport.NameOf(fight, status.ActorId), status.StatusId, status.Count)))
            .Where(status => party.Contains(status.Name))
            .GroupBy(status => (Name: status.Name, status.StatusId))
            .Select(group => new StatusLine(group.Key.Name, group.Key.StatusId, group.Sum(status => status.Count)))
            .OrderByDescending(status => status.Count)
            .ToList();

        // Floored at 1 second so that the per-second and per-minute rates never divide by zero,
        // even when there are no fights.
        var seconds = Math.Max(1, report.Fighting.TotalSeconds);

        // Activations per player and skill across the window, from the tallies.
        var used = (tallies ?? Array.Empty<CastTally>())
            .Where(tally => tally.Last >= from && tally.First <= to && party.Contains(tally.Name))
            .GroupBy(tally => (tally.Name, tally.SkillId))
            .Select(group => (group.Key.Name, group.Key.SkillId, Count: group.Sum(tally => tally.Count)))
            .ToList();
        // Every party member gets an entry, even with zero casts, ordered by casts and then by
        // damage total; the damage order needs _own to be filled already.
        report.Casting = party
            .Select(name =>
            {
                var skills = used.Where(each => each.Name == name)
                    .OrderByDescending(each => each.Count)
                    .Select(each => new SkillCount(each.SkillId, each.Count))
                    .ToList();
                var total = skills.Sum(each => each.Count);
                // The rate is per minute, for example 30 casts over 120 seconds gives 30 / 2 = 15.
                return new PlayerCasting(name, infos[name], total, total / Math.Max(1.0 / 60, seconds / 60), skills);
            })
            .OrderByDescending(player => player.Total).ThenByDescending(player =>
                report.SkillsOf(player.Name, MeterKind.Damage).Sum(line => line.Total))
            .ToList();
        // Distinct skill ids used by the party, ordered by their combined cast count.
        report.CastSkills = used.GroupBy(each => each.SkillId)
            .OrderByDescending(group => group.Sum(each => each.Count))
            .Select(group => group.Key)
            .ToList();

        // The buckets, counted from the window's start, in which each player
        // dealt any damage.
        var active = new Dictionary<string, HashSet<int>>();
        foreach (var fight in fights)
            if (fight.Timeline.TryGetValue(MeterKind.Damage, out var lines))
                foreach (var (actorId, buckets) in lines)
                {
                    if (!BattleReport.IsPlayer(fight, actorId)) continue;
                    var name = BattleReport.NameOf(fight, actorId);
                    // Buckets are keyed by name, so a player active in several fights merges them,
                    // and a bucket seen twice counts once.
                    if (!active.TryGetValue(name, out var seen)) active[name] = seen = new();
                    // The fight's start is converted to a bucket index from From; for example, a
                    // fight starting 12 s after From gives floor(12 / 5) = 2, so its bucket i maps
                    // to bucket 2 + i. Fights starting before From give negative indexes, which
                    // are kept in this set.
                    var offset = (int)Math.Floor((fight.Start - from).TotalSeconds / BattleReport.BucketSeconds);
                    for (var i = 0; i < buckets.Count; i++)
                        if (buckets[i] > 0) seen.Add(offset + i);
                }

        // One row per party member; Damage, Healing and Taken come from the tables built above,
        // read through SkillsOf and TakenBy.
        report.Players = party
            .Select(name =>
            {
                var taken = report.TakenBy(name);
                // The taken line with the largest single hit supplies the biggest-hit value, skill
                // and enemy; when there is none, these fall back to 0 and empty strings.
                var worst = taken.OrderByDescending(line => line.Max).FirstOrDefault();
                var own = report.SkillsOf(name, MeterKind.Damage);
                var damage = own.Sum(line => line.Total);
                return new ReportPlayer(name,
                    infos[name],
                    damage,
                    damage / seconds,
                    report.SkillsOf(name, MeterKind.Healing).Sum(line => line.Total),
                    taken.Sum(line => line.Total),
                    taken.Sum(line => line.Hits),
                    worst?.Max ?? 0,
                    worst?.SkillId ?? "",
                    worst?.Enemy ?? "",
                    taken.Sum(line => line.Dodges),
                    taken.Sum(line => line.Blocks),
                    taken.Sum(line => line.Misses),
                    deaths.Count(death => death.Victim == name),
                    kills.GetValueOrDefault(name),
                    statuses.Where(status => status.Name == name).Sum(status => status.Count),
                    used.Where(each => each.Name == name).Sum(each => each.Count))
                {
                    ActiveSeconds = Math.Min(seconds, (active.GetValueOrDefault(name)?.Count ?? 0) * BattleReport.BucketSeconds),
                    Hits = own.Sum(line => line.Hits),
                    Crits = own.Sum(line => line.Crits),
                    BiggestHit = own.Count == 0 ? 0 : own.Max(line => line.Max),
                    TopSkill = own.FirstOrDefault()?.SkillId ?? ""
                };
            })
            .Where(player =>
                player.Damage + player.Healing + player.Taken + player.Deaths + player.Dodges + player.Blocks + player.Misses + player.Casts > 0)
            .OrderByDescending(player => player.Damage)
            .ToList();

        // Each enemy skill seen in the window, from the damage it did to the party
        // and from the recorded casts, with who it hit.
        var casts = fights
            .SelectMany(fight => fight.Casts)
            .Where(cast => cast.Time >= from && cast.Time <= to && (enemies is null || enemies(cast.MonsterId)))
            .ToList();
        // Number of cast records per monster and skill, within the window and after the enemy
        // filter.
        var castCounts = casts.GroupBy(cast => (cast.MonsterId, cast.SkillId))
            .ToDictionary(group => group.Key, group => group.Count());
        // Pairs come from the damage taken, excluding entries with an empty enemy, and from the
        // recorded casts; a pair may have casts and no damage, or damage and no casts.
        var fought = taken.Keys
            .Where(key => key.Enemy.Length > 0)
            .Select(key => (key.Enemy, key.Skill))
            .Concat<(string Enemy, string Skill)>(castCounts.Keys)
            .Distinct()
            .Select(key =>
            {
                // The taken table is already limited to party members and to the enemy filter, so
                // victims here are party members only.
                var lines = taken
                    .Where(entry => entry.Key.Enemy == key.Enemy && entry.Key.Skill == key.Skill)
                    .ToList();
                // The Max fallback handles cast-only pairs that have no taken lines; victims with
                // zero hits are left out.
                return new EnemySkillLine(key.Enemy, key.Skill, bosses.Contains(key.Enemy),
                    castCounts.GetValueOrDefault(key),
                    lines.Sum(entry => entry.Value.Total),
                    lines.Sum(entry => entry.Value.Hits),
                    lines.Count == 0 ? 0 : lines.Max(entry => entry.Value.Max),
                    lines.Sum(entry => entry.Value.Dodges),
                    lines.Sum(entry => entry.Value.Blocks),
                    lines.Sum(entry => entry.Value.Misses),
                    lines.Where(entry => entry.Value.Hits > 0)
                        .Select(entry => new VictimLine(entry.Key.Name, entry.Value.Hits, entry.Value.Total))
                        .OrderByDescending(victim => victim.Total)
                        .ToList());
            })
            .OrderByDescending(line => line.Boss).ThenByDescending(line => line.Total).ThenByDescending(line => line.Casts)
            .ToList();
        // Bosses sort first, then the lines are ordered by damage and then by casts.
        report.EnemySkills = fought;

        // The number of buckets covering the whole window, at least 1; for example, a 62 s window
        // gives ceil(62 / 5) = 13 buckets.
        var bucketCount = Math.Max(1, (int)Math.Ceiling((to - from).TotalSeconds / BattleReport.BucketSeconds));
        var damageLine = new long[bucketCount];
        var takenLine = new long[bucketCount];
        var healingLine = new long[bucketCount];
        foreach (var fight in fights)
            foreach (var (kind, lines) in fight.Timeline)
            {
                // Any kind other than Damage or Taken is added to the healing line.
                var buckets = kind switch { MeterKind.Damage => damageLine, MeterKind.Taken => takenLine, _ => healingLine };
                foreach (var (actorId, values) in lines)
                    if (BattleReport.IsPlayer(fight, actorId) && party.Contains(BattleReport.NameOf(fight, actorId)))
                    {
                        // Same bucket offset as the active-time pass above.
                        var offset = (int)Math.Floor((fight.Start - from).TotalSeconds / BattleReport.BucketSeconds);
                        for (var i = 0; i < values.Count; i++)
                        {
                            var at = offset + i;
                            // Values falling before From or past the last bucket are dropped here,
                            // unlike in the active-time sets.
                            if (at >= 0 && at < bucketCount)
                                buckets[at] += values[i];
                        }
                    }
            }

        // Each point's position is given in seconds from From, at 0, 5, 10 and so on.
        report.Timeline = Enumerable.Range(0, bucketCount)
            .Select(i => new TimelinePoint(i * BattleReport.BucketSeconds, damageLine[i], takenLine[i], healingLine[i]))
            .ToList();
        // Deaths are limited by time and by killer only, so they can include victims outside the
        // party.
        report.Deaths = deaths;
        report.Statuses = statuses;
        // Enemy cast records in the window, after the enemy filter.
        report.Casts = casts;
        return report;
    }

    /// <summary>
    /// These lists stay empty until Build assigns them.
    /// </summary>
    public IReadOnlyList<ReportPlayer> Players { get; private set; } = Array.Empty<ReportPlayer>();
    public IReadOnlyList<EnemySkillLine> EnemySkills { get; private set; } = Array.Empty<EnemySkillLine>();
    public IReadOnlyList<TimelinePoint> Timeline { get; private set; } = Array.Empty<TimelinePoint>();
    public IReadOnlyList<DeathRecord> Deaths { get; private set; } = Array.Empty<DeathRecord>();
    public IReadOnlyList<StatusLine> Statuses { get; private set; } = Array.Empty<StatusLine>();
    public IReadOnlyList<CastEntry> Casts { get; private set; } = Array.Empty<CastEntry>();
    public IReadOnlyList<PlayerCasting> Casting { get; private set; } = Array.Empty<PlayerCasting>();
    public IReadOnlyList<string> CastSkills { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// An id missing from the fight's actor table is named "#" followed by the id.
    /// </summary>
    internal static string NameOf(FightRecord fight, int id) => fight.Actors.TryGetValue(id, out var info) ? info.Name : $"#{id}";
    /// <summary>
    /// An id missing from the actor table counts as not a player.
    /// </summary>
    internal static bool IsPlayer(FightRecord fight, int id) => fight.Actors.TryGetValue(id, out var info) && !info.IsMonster;
}
