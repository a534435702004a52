namespace Zenmelio.Game;

/// <summary>
/// Per-boss view of the fights: every fight against a known boss, folded
/// into a row per player. A boss's fights are split into rounds at its reset
/// markers; without one they stay one round, however long they lasted.
/// </summary>
public static class BossBreakdown
{
    /// <summary>
    /// A standing boss: every fifth floor through 95, then 102 to 105.
    /// </summary>
    public static bool IsBossFloor(int floor) =>
        (floor > 0 && floor <= 95 && floor % 5 == 0) || floor >= 102 && floor <= 105;

    /// <summary>
    /// Every fight with a known boss that overlaps <paramref name="from"/> to
    /// <paramref name="to"/>, grouped by boss and split into rounds at the boss's
    /// reset markers. Each round gets one row per player - the party, or everyone
    /// seen when no party is known - ordered by damage, then damage taken, along
    /// with the boss's skills and the deaths it caused. Ordered by first seen.
    /// </summary>
    public static List<BossFight> Build(IEnumerable<FightRecord> fightsIn, DateTime from, DateTime to, IReadOnlySet<string> bosses)
    {
        var fights = fightsIn.Where(fight => fight.End >= from && fight.Start <= to).OrderBy(fight => fight.Start).ToList();
        var infos = new Dictionary<string, ActorInfo>();
        foreach (var fight in fights)
        {
            foreach (var (_, actor) in fight.Actors.Where(each => !each.Value.IsMonster))
            {
                if (!infos.TryGetValue(actor.Name, out var info))
                {
                    infos[actor.Name] = info = new ActorInfo { Name = actor.Name };
                }

                info.Archetype ??= actor.Archetype;
                info.IsSelf |= actor.IsSelf;
                info.InParty |= actor.InParty;
            }
        }
        var party = infos.Values.Where(info => info.InParty || info.IsSelf).Select(info => info.Name).ToHashSet();
        if (party.Count == 0)
        {
            party = infos.Keys.ToHashSet();
        }
        var fought = fights.SelectMany(fight => fight.Bosses.Concat(fight.Groups.Select(group => group.Enemy))).Where(bosses.Contains).Distinct().ToList();
        // Only bosses killed within the range; a boss without any logged kill
        // is kept when it cast within the range or never cast at all.
        bool foughtHere(string boss)
        {
            var kills = fights.SelectMany(fight => fight.Kills.Where(kill => kill.MonsterId == boss)).Select(kill => kill.Time).ToList();
            if (kills.Count > 0)
            {
                return kills.Any(time => time >= from && time <= to);
            }
            var casts = fights.SelectMany(fight => fight.Casts.Where(each => each.MonsterId == boss)).Select(each => each.Time).ToList();
            return casts.Count == 0 || casts.Any(time => time >= from && time <= to);
        }

        fought = fought.Where(foughtHere).ToList();
        var bossFights = new List<BossFight>();
        foreach (var boss in fought)
        {
            var groups = new List<List<FightRecord>>();
            foreach (var fight in fights.Where(fight => involves(fight, boss)).OrderBy(fight => fight.Start))
            {
                if (groups.Count == 0 || fight.BossResets.Contains(boss))
                {
                    groups.Add(new());
                }

                groups[^1].Add(fight);
            }
            for (var round = 0; round < groups.Count; round++)
            {
                var roundFights = groups[round];
                var dealt = new Dictionary<string, (long Total, int Hits, int Crits, long MaxHit, Dictionary<string, long> Skills)>();
                var taken = new Dictionary<string, long>();
                var skills = new Dictionary<string, (int Casts, int Hits, long Total, long MaxHit, HashSet<string> Targets)>();
                foreach (var fight in roundFights)
                {
                    foreach (var group in fight.Groups.Where(group => group.Enemy == boss && player(fight, group.ActorId)))
                    {
                        var name = label(fight, group.ActorId);
                        if (group.Kind == MeterKind.Damage)
                        {
                            if (party.Contains(name))
                            {
                                var current = dealt.GetValueOrDefault(name, (Total: 0L, Hits: 0, Crits: 0, MaxHit: 0L, Skills: new Dictionary<string, long>()));
                                current.Skills[group.SkillId] = current.Skills.GetValueOrDefault(group.SkillId) + group.Total;
                                dealt[name] = (current.Total + group.Total, current.Hits + group.Hits, current.Crits + group.Crits, Math.Max(current.MaxHit, group.MaxHit), current.Skills);
                            }
                        }
                        else if (group.Kind == MeterKind.Taken)
                        {
                            if (party.Contains(name))
                            {
                                taken[name] = taken.GetValueOrDefault(name) + group.Total;
                            }

                            var current = skills.GetValueOrDefault(group.SkillId, (Casts: 0, Hits: 0, Total: 0L, MaxHit: 0L, Targets: new HashSet<string>()));
                            if (group.Hits > 0)
                            {
                                current.Targets.Add(name);
                            }

                            skills[group.SkillId] = (current.Casts, current.Hits + group.Hits, current.Total + group.Total, Math.Max(current.MaxHit, group.MaxHit), current.Targets);
                        }
                    }
                    foreach (var cast in fight.Casts.Where(cast => cast.MonsterId == boss && cast.Time >= from && cast.Time <= to))
                    {
                        var current = skills.GetValueOrDefault(cast.SkillId, (Casts: 0, Hits: 0, Total: 0L, MaxHit: 0L, Targets: new HashSet<string>()));
                        skills[cast.SkillId] = (current.Casts + 1, current.Hits, current.Total, current.MaxHit, current.Targets);
                    }
                }
                var deaths = roundFights.SelectMany(fight => fight.Deaths).Where(death => death.KillerMonsterId == boss && death.Time >= from && death.Time <= to).OrderBy(death => death.Time).ToList();
                // The round's last kill of the boss within the range, with the
                // killer's name when a player landed it; without a kill the boss
                // stood, and its lowest recorded HP is kept instead.
                var lastKill = roundFights.SelectMany(fight => fight.Kills.Where(kill => kill.MonsterId == boss && kill.Time >= from && kill.Time <= to).Select(each => (each.Time, player(fight, each.ActorId) ? label(fight, each.ActorId) : null))).OrderBy(each => each.Time).Select(each => ((DateTime Time, string? Killer)?)each).LastOrDefault();
                var total = dealt.Values.Sum(each => each.Total);
                var lines = party.Select(name => (name, Dealt: dealt.GetValueOrDefault(name), Taken: taken.GetValueOrDefault(name), Deaths: deaths.Count(death => death.Victim == name))).Where(each => each.Dealt.Total > 0 || each.Taken > 0 || each.Deaths > 0).Select(each => new BossPlayerLine(each.name, infos[each.name], each.Dealt.Total, each.Dealt.Hits, each.Dealt.Crits, each.Dealt.MaxHit, each.Dealt.Skills is null ? "" : each.Dealt.Skills.OrderByDescending(skill => skill.Value).Select(skill => skill.Key).FirstOrDefault() ?? "", each.Taken, each.Deaths, total == 0 ? 0 : (double)each.Dealt.Total / total)).OrderByDescending(line => line.Damage).ThenByDescending(line => line.Taken).ToList();
                var first = roundFights[0].Start < from ? from : roundFights[0].Start;
                bossFights.Add(new(boss, first, lastKill?.Time, lastKill?.Killer, TimeSpan.FromSeconds(roundFights.Sum(fight => fight.Duration.TotalSeconds)), total, taken.Values.Sum(), lines, skills.Select(entry => new BossSkillLine(entry.Key, entry.Value.Casts, entry.Value.Hits, entry.Value.Total, entry.Value.MaxHit, entry.Value.Targets.Count)).OrderByDescending(line => line.Total).ThenByDescending(line => line.Casts).ToList(), deaths)
                {
                    Round = round + 1,
                    Rounds = groups.Count,
                    From = roundFights[0].Start,
                    To = roundFights.Max(fight => fight.End),
                    Lowest = lastKill is null ? roundFights.Where(fight => fight.BossLowest.ContainsKey(boss)).Min(fight => (double?)fight.BossLowest[boss]) : 0,
                });
            }
        }
        return bossFights.OrderBy(fight => fight.FirstSeen).ToList();
    }

    /// <summary>
    /// A run of fights against one boss, each starting within the gap of the
    /// one before.
    /// </summary>
    public sealed record Encounter(string Boss, DateTime From, DateTime To, IReadOnlyList<FightRecord> Fights);

    /// <summary>
    /// Fights grouped per known boss into encounters: a fight joins the
    /// encounter before when it starts within <paramref name="gap"/> of the
    /// end of that encounter's last fight. Ordered by start.
    /// </summary>
    public static List<Encounter> Encounters(IEnumerable<FightRecord> fights, IReadOnlySet<string> bosses, TimeSpan gap)
    {
        var encounters = new List<Encounter>();
        foreach (var boss in fights.SelectMany(fight => fight.Bosses.Concat(fight.Groups.Select(group => group.Enemy)).Where(bosses.Contains)).Distinct())
        {
            List<FightRecord>? current = null;
            foreach (var fight in fights.Where(fight => involves(fight, boss)).OrderBy(fight => fight.Start))
            {
                if (current is not null && fight.Start - current[^1].End <= gap)
                {
                    current.Add(fight);
                }
                else
                {
                    if (current is not null)
                    {
                        encounters.Add(new(boss, current[0].Start, current.Max(each => each.End), current));
                    }

                    current = [fight];
                }
            }

            if (current is not null)
            {
                encounters.Add(new(boss, current[0].Start, current.Max(each => each.End), current));
            }
        }

        return encounters.OrderBy(encounter => encounter.From).ToList();
    }

    static string label(FightRecord fight, int id) => fight.Actors.TryGetValue(id, out var actor) ? actor.Name : $"#{id}";

    static bool player(FightRecord fight, int id) => fight.Actors.TryGetValue(id, out var actor) && !actor.IsMonster;

    static bool involves(FightRecord fight, string boss) => fight.Bosses.Contains(boss) || fight.Groups.Any(group => group.Enemy == boss);
}
