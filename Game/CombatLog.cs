/*
 * Turns a stream of decoded game events into a session record made of fights, per-skill hit
 * groups, deaths, kills, boss casts and cast tallies, then saves sessions as JSON files and reads
 * them back. Consume is the entry point: a zone change or the first event starts a session through
 * Reset. Player damage, enemy damage on players, boss casts and player deaths open or extend the
 * current fight through Fight. A gap of more than FightGap closes the fight through CloseFight,
 * which adds fights of at least MinimumFight to the session and saves it. Hits on players are kept
 * per victim so a death can list what led to it, and heal casts are kept per caster so a later
 * heal can be credited. Rows, Skills and WorstEnemySkills are static and only read fight records,
 * so they work the same on the live session and on sessions returned by History.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmelio.Game;

/// <summary>Builds session and fight records from the decoded events.</summary>
public sealed class CombatLog
{
    /// <summary>
    /// Width of one timeline bucket in Add: a hit 12.4 seconds into a fight lands in bucket 2,
    /// since 12.4 / 5 = 2.48 truncates to 2.
    /// </summary>
    private const double BucketSeconds = 5;

    /// <summary>A pull ends after this long without combat.</summary>
    public static readonly TimeSpan FightGap = TimeSpan.FromSeconds(30);
    /// <summary>
    /// CloseFight drops fights whose Duration is below this instead of adding them to the session.
    /// </summary>
    private static readonly TimeSpan MinimumFight = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Remember keeps a victim's hits only while they are within this span of the newest one, and
    /// OnDeath lists only hits this close to the death.
    /// </summary>
    private static readonly TimeSpan DeathWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Null turns off Save and makes History report only the open session.
    /// </summary>
    private readonly string? _folder;
    private SessionRecord? _session;
    private FightRecord? _fight;
    /// <summary>
    /// Time of the latest event that went through Fight; Consume and FightLive measure the FightGap
    /// from it.
    /// </summary>
    private DateTime _lastHit;

    /// <summary>
    /// Hit groups of the current fight keyed by kind, actor, skill and enemy; Fight clears it when
    /// a new fight opens, so a key never resolves to a group of an earlier fight.
    /// </summary>
    private readonly Dictionary<(MeterKind, int, string, string), HitGroup> _groups = [];
    /// <summary>
    /// Recent hits taken per player id, oldest first, trimmed by Remember and emptied by OnDeath
    /// when that player dies.
    /// </summary>
    private readonly Dictionary<int, Queue<(DateTime time, string by, string skill, long amount, bool crit)>> _recentHits = [];

    // Who is casting a heal right now, together with when it lands.
    private readonly Dictionary<int, (string skill, int target, DateTime end)> _healCasts = [];

    /// <summary>How many sessions to keep on disk.</summary>
    public int KeepSessions { get; set; } = 100;

    /// <summary>
    /// Enums are written by name rather than number in saved sessions; Load uses the same options
    /// so it can read them back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public CombatLog(string? folder)
    {
        _folder = folder;
    }

    /// <summary>The session in progress, if any.</summary>
    public SessionRecord? Session => _session;

    /// <summary>The fight in progress, if any.</summary>
    public FightRecord? CurrentFight => _fight;

    /// <summary>The fight that is running, or failing that the last one fought.</summary>
    public FightRecord? LatestFight => _fight ?? _session?.Fights.LastOrDefault();

    /// <summary>True while a fight is running.</summary>
    public bool FightLive(DateTime now) => _fight is not null && now - _lastHit <= FightGap;

    /// <summary>Starts a fresh session, keeping nothing of the last one.</summary>
    public void Reset(DateTime now, string? zone)
    {
        // The running fight is closed first so it joins the old session before that session is
        // saved; CloseFight may already have saved it once.
        CloseFight();
        if (_session is not null)
        {
            Save(_session);
        }

        // The id doubles as the file name, and its year-first pattern makes names sort by start
        // time, which Save and History rely on.
        _session = new SessionRecord
        {
            Id = now.ToString("yyyyMMdd-HHmmss"),
            Start = now,
            End = now,
            InProgress = true,
        };

        if (zone is not null)
        {
            _session.Zones.Add(zone);
        }

        // Per-session state is cleared here; _groups is left to Fight, which clears it when the
        // next fight opens.
        _recentHits.Clear();
        _healCasts.Clear();
        _casts.Clear();
        _resets.Clear();
    }

    /// <summary>
    /// One tally per player name and skill for the whole session; each tally is the same object
    /// that sits in the session's Casts, so Tally updates both at once.
    /// </summary>
    private readonly Dictionary<(string, string), CastTally> _casts = [];

    /// <summary>Bosses reset since the last fight, carried into the next one.</summary>
    private readonly List<string> _resets = [];

    /// <summary>Ends the fight so the next one starts fresh, without waiting to be asked.</summary>
    public void SplitFight() => CloseFight();

    /// <summary>A boss's health, lowest wins.</summary>
    public void BossHealth(string boss, double share)
    {
        // Boss health reported outside a fight is dropped.
        if (_fight is null)
        {
            return;
        }

        // The first report for a boss is always stored; after that only a lower share replaces it,
        // so 0.8 then 0.5 then 0.6 leaves 0.5.
        if (!_fight.BossLowest.TryGetValue(boss, out double low) || share < low)
        {
            _fight.BossLowest[boss] = share;
        }
    }

    /// <summary>Ends the fight and notes the bosses that reset, for the next fight to carry.</summary>
    public void BossesReset(IEnumerable<string> bosses)
    {
        // Except also drops duplicates within bosses, so each name appears once in the list that
        // Fight copies into the next fight's BossResets.
        CloseFight();
        _resets.AddRange(bosses.Except(_resets));
    }

    /// <summary>Records one zone visited in the running session.</summary>
    public void AddZone(string zone)
    {
        // Names already listed are skipped, so each zone appears once per session.
        if (_session is not null && !_session.Zones.Contains(zone))
        {
            _session.Zones.Add(zone);
        }
    }

    /// <summary>Feeds one decoded event into the logs.</summary>
    public void Consume(GameEvent gameEvent, World world)
    {
        // Changing zone is a line under the rules rather than a judgement
        // call: nothing after it belongs to anything before it.
        if (gameEvent is MapEntered or MapSwitched)
        {
            // The session restarts with no zone, so the old one is saved and all per-session state
            // is cleared before anything after the change is counted.
            Reset(gameEvent.Time, null);
            return;
        }

        if (_session is null)
        {
            // Events arriving before any session start one at their own time.
            Reset(gameEvent.Time, null);
        }

        // The gap runs from the last event that went through Fight: with that at 10:00:00, an
        // event at 10:00:31 closes the fight before it is counted, so it opens a new one.
        if (_fight is not null && gameEvent.Time - _lastHit > FightGap)
        {
            CloseFight();
        }

        // Case order matters: player-side damage is taken first, then enemy damage on players, so
        // the third damage case only sees hits on players from other attacker sides; likewise a
        // boss-like caster is matched before the player cast case.
        switch (gameEvent)
        {
            case DamageDealt hit when hit.AttackerSide == CombatSide.Player && hit.Amount > 0:
            {
                FightRecord fight = Fight(hit.Time);
                // Damage by a summon is credited to its summoner; an attacker not found in the
                // world keeps its own id.
                int actor = world.Find(hit.AttackerId)?.SummonerId ?? hit.AttackerId;
                Know(fight, actor, world);
                Entity? target = world.Find(hit.TargetId);
                // The enemy key is the target's monster id, or empty for targets that are not
                // monsters or are not found.
                Add(fight, MeterKind.Damage, actor, hit.SkillId, target?.MonsterId ?? "",
                    hit.Amount, hit.Hit == HitResult.Critical, hit.TargetId, hit.Time);
                break;
            }
            case DamageDealt hit when hit.AttackerSide == CombatSide.Enemy
                && world.Find(hit.TargetId)?.Kind == EntityKind.Player
                && (hit.Amount > 0 || hit.Hit is HitResult.Dodged or HitResult.Blocked or HitResult.Miss):
            {
                FightRecord fight = Fight(hit.Time);
                Know(fight, hit.TargetId, world);
                Entity? enemy = world.Find(hit.AttackerId);
                string by = enemy?.MonsterId ?? "";
                // Any boss-like attacker is listed once among the fight's bosses.
                if (enemy is { IsBossLike: true } && enemy.MonsterId is { } boss
                    && !fight.Bosses.Contains(boss))
                {
                    fight.Bosses.Add(boss);
                }

                // A zero-amount dodge, block or miss only fetches the group, so the outcome is
                // counted without adding a hit or a timeline entry; taken groups use the victim as
                // actor.
                HitGroup taken = hit.Amount > 0
                    ? Add(fight, MeterKind.Taken, hit.TargetId, hit.SkillId, by,
                        hit.Amount, hit.Hit == HitResult.Critical, hit.TargetId, hit.Time)
                    : Group(fight, MeterKind.Taken, hit.TargetId, hit.SkillId, by);

                if (hit.Hit == HitResult.Dodged)
                {
                    taken.Dodges++;
                }
                else if (hit.Hit == HitResult.Blocked)
                {
                    taken.Blocks++;
                }
                else if (hit.Hit == HitResult.Miss)
                {
                    taken.Misses++;
                }

                // Only hits that did damage go into the death recap.
                if (hit.Amount > 0)
                {
                    Remember(hit.TargetId, hit.Time, Name(enemy, hit.AttackerId),
                        hit.SkillId, hit.Amount, hit.Hit == HitResult.Critical);
                }

                break;
            }
            case DamageDealt hit when hit.Amount > 0
                && world.Find(hit.TargetId) is { Kind: EntityKind.Player }:
            {
                // Hits on players from anything else still count toward their death recap.
                Remember(hit.TargetId, hit.Time, Name(world.Find(hit.AttackerId), hit.AttackerId),
                    hit.SkillId, hit.Amount, hit.Hit == HitResult.Critical);
                break;
            }
            // A boss cast opens or extends the fight, so boss casts keep a fight alive even with
            // no damage.
            case CastStarted cast
                when world.Find(cast.CasterId) is { IsBossLike: true, MonsterId: { } boss }:
            {
                FightRecord fight = Fight(cast.Time);
                if (!fight.Bosses.Contains(boss))
                {
                    fight.Bosses.Add(boss);
                }

                fight.Casts.Add(new CastEntry(boss, cast.SkillId, cast.Time, cast.CastSeconds));
                break;
            }
            // Statuses are counted only during a running fight and only on players that are not
            // summons; they never open or extend a fight.
            case StatusesShown shown when _fight is not null && shown.Applied.Count > 0
                && world.Find(shown.TargetId) is { Kind: EntityKind.Player, SummonerId: null }:
            {
                FightRecord fight = _fight;
                Know(fight, shown.TargetId, world);
                // Each status shown counts once per listing.
                foreach (StatusDisplay status in shown.Applied)
                {
                    // Linear search for the actor and status pair; a new pair starts at zero
                    // before the increment.
                    StatusCount? count = fight.Statuses
                        .FirstOrDefault(each => each.ActorId == shown.TargetId && each.StatusId == status.StatusId);
                    if (count is null)
                    {
                        count = new StatusCount { ActorId = shown.TargetId, StatusId = status.StatusId };
                        fight.Statuses.Add(count);
                    }

                    count.Count++;
                }

                break;
            }
            // Reached only when the caster did not match the boss case above; these casts neither
            // open nor extend a fight.
            case CastStarted cast when world.Find(cast.CasterId) is { Kind: EntityKind.Player, SummonerId: null } caster:
            {
                if (caster.Name is not null)
                {
                    Tally(caster.Name, cast.SkillId, cast.Time);
                }

                // A heal cast is remembered, with when it lands, so its
                // healing can be credited to the caster.
                if (CombatMeter.TargetedHeals.Contains(cast.SkillId)
                    || CombatMeter.AreaHeals.Contains(cast.SkillId))
                {
                    // One pending heal per caster: a newer heal cast replaces the older one, and
                    // entries stay until Reset, with Healer using only the landing time to judge
                    // them. A 2-second cast started at 12:00:08 lands at 12:00:10.
                    _healCasts[cast.CasterId] = (cast.SkillId, cast.TargetId, cast.Time.AddSeconds(cast.CastSeconds));
                }
                break;
            }
            // Toggled skill triggers count as casts in the tally.
            case SkillTriggered triggered when triggered.Toggle
                && world.Find(triggered.CasterId) is { Kind: EntityKind.Player, SummonerId: null } caster
                && caster.Name is not null:
            {
                Tally(caster.Name, triggered.SkillId, triggered.Time);
                break;
            }
            // Heals count only during a running fight and only on players.
            case Healed heal when heal.Amount > 0 && _fight is not null
                && world.Find(heal.TargetId) is { Kind: EntityKind.Player }:
            {
                (int healer, string skill) = Healer(heal);
                // An unattributed heal is dropped, so it never shows in the healing meter under
                // the target.
                if (skill != "(unattributed heal)")
                {
                    Know(_fight, healer, world);
                    Add(_fight, MeterKind.Healing, healer, skill, "", heal.Amount, false, heal.TargetId, heal.Time);
                }

                break;
            }
            case Died died:
            {
                OnDeath(died, world);
                break;
            }
        }
    }

    /// <summary>
    /// Casts outside a session or with an empty skill id are not tallied; First is set once and
    /// Last moves with each cast.
    /// </summary>
    private void Tally(string name, string skill, DateTime time)
    {
        if (_session is null || skill.Length == 0)
        {
            return;
        }

        if (!_casts.TryGetValue((name, skill), out CastTally? tally))
        {
            _casts[(name, skill)] = tally = new CastTally { Name = name, SkillId = skill, First = time };
            _session.Casts.Add(tally);
        }

        tally.Count++;
        tally.Last = time;
    }

    /// <summary>
    /// Returns the running fight or opens one at this time, then sets its End, the gap clock and
    /// the session End to this time. A new fight takes over the pending boss resets and starts with
    /// no hit groups.
    /// </summary>
    private FightRecord Fight(DateTime time)
    {
        if (_fight is null)
        {
            _fight = new FightRecord
            {
                Start = time,
                End = time,
                BossResets = [.. _resets],
            };
            _resets.Clear();
            _groups.Clear();
        }

        _fight.End = time;
        _lastHit = time;
        if (_session is not null)
        {
            _session.End = time;
        }

        return _fight;
    }

    /// <summary>
    /// Clearing _fight first means a later event always opens a new fight, even when this one is
    /// dropped.
    /// </summary>
    private void CloseFight()
    {
        FightRecord? fight = _fight;
        if (fight is null)
        {
            return;
        }

        _fight = null;

        // The victim count comes from the whole set collected during the fight.
        foreach (HitGroup group in fight.Groups)
        {
            // VictimIds is filled only on taken groups, so other kinds get zero.
            group.Victims = group.VictimIds?.Count ?? 0;
        }

        // A skirmish of training-dummy swings and a split into another log
        // are not a fight anyone comes back for.
        if (fight.Duration < MinimumFight || _session is null)
        {
            return;
        }

        // The session file is rewritten after every fight that is kept.
        _session.Fights.Add(fight);
        Save(_session);
    }

    /// <summary>
    /// Makes sure the fight has an entry for the actor, named #id until the world knows a name,
    /// then copies what the world knows. Flags are only ever set, never cleared, so an actor once
    /// seen as self or in the party stays so for the fight.
    /// </summary>
    private static void Know(FightRecord fight, int actor, World world)
    {
        Entity? entity = world.Find(actor);
        if (!fight.Actors.TryGetValue(actor, out ActorInfo? info))
        {
            fight.Actors[actor] = info = new ActorInfo { Name = $"#{actor}" };
        }

        if (entity is null)
        {
            return;
        }

        if (entity.Name is { } name)
        {
            info.Name = name;
        }

        if (entity.Archetype is { } archetype)
        {
            info.Archetype = archetype;
        }

        if (entity.IsSelf)
        {
            info.IsSelf = true;
        }

        if (entity.MonsterId is { } monster)
        {
            info.IsMonster = true;
            info.MonsterId = monster;
        }

        // Party membership is decided by matching the entity's name against the party members'
        // names.
        if (world.Party?.Members.Any(member => member.Name == entity.Name) == true)
        {
            info.InParty = true;
        }
    }

    /// <summary>
    /// Prefers the name, then the monster id, then #id; for id 42 with nothing known this gives
    /// #42.
    /// </summary>
    private static string Name(Entity? entity, int id) =>
        entity?.Name ?? entity?.MonsterId ?? $"#{id}";

    /// <summary>
    /// Finds or creates the group for this key; a new group joins the fight's Groups at once, so a
    /// group made for a dodge alone still shows with zero hits.
    /// </summary>
    private HitGroup Group(FightRecord fight, MeterKind kind, int actor, string skill, string enemy)
    {
        (MeterKind, int, string, string) key = (kind, actor, skill, enemy);
        if (!_groups.TryGetValue(key, out HitGroup? group))
        {
            _groups[key] = group = new HitGroup { Kind = kind, ActorId = actor, SkillId = skill, Enemy = enemy };
            fight.Groups.Add(group);
        }

        return group;
    }

    private HitGroup Add(FightRecord fight, MeterKind kind, int actor, string skill, string enemy,
        long amount, bool crit, int target, DateTime time)
    {
        HitGroup group = Group(fight, kind, actor, skill, enemy);

        group.Total += amount;
        group.Hits++;
        if (crit)
        {
            group.Crits++;
        }

        group.MaxHit = Math.Max(group.MaxHit, amount);
        // Only taken groups record which players were hit; CloseFight turns that set into the
        // victim count.
        if (kind == MeterKind.Taken)
        {
            (group.VictimIds ??= []).Add(target);
        }

        if (!fight.Timeline.TryGetValue(kind, out Dictionary<int, List<long>>? perActor))
        {
            fight.Timeline[kind] = perActor = [];
        }

        if (!perActor.TryGetValue(actor, out List<long>? series))
        {
            perActor[actor] = series = [];
        }

        // Bucket index from seconds since fight start; the series is padded with zeros, so a first
        // hit in bucket 2 leaves buckets 0 and 1 at zero.
        int bucket = (int)((time - fight.Start).TotalSeconds / BucketSeconds);
        while (series.Count <= bucket)
        {
            series.Add(0);
        }

        series[bucket] += amount;
        return group;
    }

    private void Remember(int victim, DateTime time, string attacker, string skill, long amount, bool crit)
    {
        if (!_recentHits.TryGetValue(victim, out Queue<(DateTime time, string by, string skill, long amount, bool crit)>? queue))
        {
            _recentHits[victim] = queue = [];
        }

        queue.Enqueue((time, attacker, skill, amount, crit));
        // Trimming is measured against this hit's time: with hits at 0, 4 and 11 seconds, adding
        // the last drops the one at 0 (11 seconds old) and keeps the one at 4 (7 seconds old).
        while (queue.Count > 0 && time - queue.Peek().time > DeathWindow)
        {
            queue.Dequeue();
        }
    }

    /// <summary>
    /// Who gets the credit for a heal: the player whose heal cast lands about
    /// now, as an area heal or on this target. Anything else is unattributed.
    /// </summary>
    private (int healer, string skill) Healer(Healed healed)
    {
        // When several casters fit, the first one met in the dictionary's enumeration wins.
        foreach ((int caster, (string skill, int target, DateTime end)) in _healCasts)
        {
            // The heal must land between 0.3 seconds before and 1.5 seconds after the cast ends:
            // for a cast ending at 12:00:10.0, heals at 12:00:09.8 and 12:00:11.5 match, one at
            // 12:00:11.6 does not.
            if (healed.Time >= end.AddSeconds(-0.3) && (healed.Time - end).TotalSeconds <= 1.5)
            {
                // Area heals match any target; a targeted heal matches its own target, or any
                // target when the cast's target id is zero or below.
                if (CombatMeter.AreaHeals.Contains(skill) || target == healed.TargetId || target <= 0)
                {
                    return (caster, skill);
                }
            }
        }

        // The target id only fills the pair; the caller drops anything carrying this skill text.
        return (healed.TargetId, "(unattributed heal)");
    }

    private void OnDeath(Died died, World world)
    {
        Entity? victim = world.Find(died.TargetId);
        // A summon's kill is credited to its summoner.
        int killer = world.Find(died.KillerId)?.SummonerId ?? died.KillerId;

        // A monster's death counts as a kill for whoever dealt it, a summon's
        // kill going to its summoner.
        if (victim is { Kind: EntityKind.Monster, MonsterId: { } monster }
            && _fight is { } combat && killer > 0)
        {
            // Kills need a running fight and a killer id above zero; otherwise a monster's death
            // falls through and is dropped by the player check below.
            Know(combat, killer, world);
            combat.Kills.Add(new KillEntry(killer, monster, died.Time));
            return;
        }

        // Anything that is not a player, or a player-kind entity with a summoner, gets no death
        // record.
        if (victim is not { Kind: EntityKind.Player } or { SummonerId: { } })
        {
            return;
        }

        Entity? killerEntity = world.Find(died.KillerId);
        var record = new DeathRecord
        {
            Time = died.Time,
            VictimId = died.TargetId,
            Victim = victim.Name ?? $"#{died.TargetId}",
            VictimIsSelf = victim.IsSelf,
            Killer = Name(killerEntity, died.KillerId),
            KillerMonsterId = killerEntity?.MonsterId,
            SkillId = died.SkillId,
            Amount = died.Amount,
        };

        if (_recentHits.TryGetValue(died.TargetId, out Queue<(DateTime time, string by, string skill, long amount, bool crit)>? queue))
        {
            // Hits are listed newest first, with seconds before death rounded to one place: a hit
            // 3.46 seconds earlier shows as 3.5.
            record.Hits = queue
                .Where(hit => died.Time - hit.time <= DeathWindow)
                .Reverse()
                .Select(hit => new DeathHit(Math.Round((died.Time - hit.time).TotalSeconds, 1),
                    hit.by, hit.skill, hit.amount, hit.crit, false))
                .ToList();
            // The queue is emptied so hits before this death are not reused for a later one.
            queue.Clear();
        }

        // The killing blow goes first, with zero seconds and its flag set, ahead of the earlier
        // hits.
        record.Hits.Insert(0, new DeathHit(0, record.Killer, died.SkillId ?? "", died.Amount, false, true));

        // Recording the death opens or extends the fight at the death time.
        Fight(died.Time).Deaths.Add(record);
    }

    /// <summary>The actors of one side, their totals and their rate per second.</summary>
    public static List<LogRow> Rows(IEnumerable<FightRecord> fights, MeterKind kind, bool partyOnly,
        IReadOnlySet<string>? enemies = null)
    {
        // The fights are materialised once so they can be walked several times.
        var list = fights.ToList();
        // Rates divide by the summed durations of all fights given, at least one second: fights of
        // 30 and 50 seconds give 80, so 4,000 damage shows as 50 per second.
        double seconds = Math.Max(1, list.Sum(fight => fight.Duration.TotalSeconds));

        var actors = new Dictionary<int, ActorInfo>();
        foreach (FightRecord fight in list)
        {
            foreach ((int actor, ActorInfo info) in fight.Actors)
            {
                // When an actor appears in several fights, the info from the last one listed wins.
                actors[actor] = info;
            }
        }

        var totals = new Dictionary<int, (long, int, int, HashSet<string>)>();
        foreach (HitGroup group in list.SelectMany(fight => fight.Groups).Where(group => group.Kind == kind))
        {
            // The enemy filter is ignored for healing, whose groups have an empty enemy.
            if (enemies is not null && kind != MeterKind.Healing && !enemies.Contains(group.Enemy))
            {
                continue;
            }

            (long total, int hits, int crits, HashSet<string> victims) =
                totals.GetValueOrDefault(group.ActorId, (0, 0, 0, []));
            // Victims counts distinct enemy names per actor, ignoring empty ones.
            if (group.Enemy.Length > 0)
            {
                victims.Add(group.Enemy);
            }

            totals[group.ActorId] = (total + group.Total, hits + group.Hits, crits + group.Crits, victims);
        }

        // Kills per actor, limited to the chosen enemies.
        Dictionary<int, int> kills = list.SelectMany(fight => fight.Kills)
            .Where(kill => enemies is null || enemies.Contains(kill.MonsterId))
            .GroupBy(kill => kill.ActorId).ToDictionary(group => group.Key, group => group.Count());

        // Actors with no info entry and monsters are left out, and partyOnly keeps only party
        // members and self.
        var rows = totals
            .Where(entry => actors.TryGetValue(entry.Key, out ActorInfo? info) && !info.IsMonster
                && (!partyOnly || info.InParty || info.IsSelf))
            .Select(entry => new LogRow(entry.Key, actors[entry.Key], entry.Value.Item1,
                entry.Value.Item1 / seconds, 0, entry.Value.Item2, entry.Value.Item3,
                kills.GetValueOrDefault(entry.Key), entry.Value.Item4.Count))
            .ToList();

        // Shares are of the rows kept, so they add up to one unless every total is zero, in which
        // case every share is zero.
        long sum = rows.Sum(row => row.Total);
        return rows.Select(row => row with { Share = sum == 0 ? 0 : (double)row.Total / sum })
            .OrderByDescending(row => row.Total).ToList();
    }

    /// <summary>One actor's skills in a set of fights.</summary>
    public static List<SkillRow> Skills(IEnumerable<FightRecord> fights, MeterKind kind, int actorId,
        IReadOnlySet<string>? enemies = null)
    {
        var list = fights.ToList();
        // Same rate rule as Rows; groups of this actor and kind are merged per skill across all
        // fights, and each share is of this actor's own total.
        double seconds = Math.Max(1, list.Sum(fight => fight.Duration.TotalSeconds));

        var skills = list.SelectMany(fight => fight.Groups).Where(group => group.Kind == kind && group.ActorId == actorId
            && (enemies is null || kind == MeterKind.Healing || enemies.Contains(group.Enemy)))
            .GroupBy(group => group.SkillId)
            .Select(group => (skill: group.Key, total: group.Sum(g => g.Total),
                hits: group.Sum(g => g.Hits), crits: group.Sum(g => g.Crits)))
            .ToList();

        long sum = skills.Sum(skill => skill.total);
        return skills.OrderByDescending(skill => skill.total)
            .Select(skill => new SkillRow(skill.skill, skill.total, skill.total / seconds,
                skill.hits, skill.crits, sum == 0 ? 0 : (double)skill.total / sum)).ToList();
    }

    /// <summary>Which enemy skills hurt most in a set of fights.</summary>
    public static List<HitGroup> WorstEnemySkills(IEnumerable<FightRecord> fights, int limit)
    {
        // Merges taken groups across fights by skill and enemy; since taken groups use the victim
        // as actor, Victims counts distinct players with a damaging hit, read from the closed
        // count or the live set so running fights count too.
        return fights.SelectMany(fight => fight.Groups)
            .Where(group => group.Kind == MeterKind.Taken && group.Enemy.Length > 0)
            .GroupBy(group => (group.SkillId, group.Enemy))
            .Select(group => new HitGroup
            {
                Kind = MeterKind.Taken,
                SkillId = group.Key.SkillId,
                Enemy = group.Key.Enemy,
                Total = group.Sum(g => g.Total),
                Hits = group.Sum(g => g.Hits),
                MaxHit = group.Max(g => g.MaxHit),
                Victims = group.Where(g => Math.Max(g.Victims, g.VictimIds?.Count ?? 0) > 0).Select(g => g.ActorId).Distinct().Count(),
            })
            .OrderByDescending(group => group.Total).Take(limit).ToList();
    }

    private void Save(SessionRecord session)
    {
        // Nothing is written without a folder or for a session with no fights.
        if (_folder is null || session.Fights.Count == 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, session.Id + ".json");
            // Writing to a side file and moving it over the target means a failed write leaves the
            // previous file in place.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(session, Json));
            File.Move(path + ".tmp", path, overwrite: true);

            // Names sort by date, so anything past the number kept goes.
            foreach (string stale in Directory.GetFiles(_folder, "*.json")
                .OrderByDescending(file => file).Skip(Math.Max(1, KeepSessions)))
            {
                // At least one file is kept even when KeepSessions is zero or negative.
                File.Delete(stale);
            }
        }
        catch (Exception)
        {
            // A lost log is regretful; a lost game is not.
        }
    }

    /// <summary>Writes the open session out before quitting.</summary>
    public void Flush()
    {
        // The running fight is closed first so it is part of what gets saved; a fight under
        // MinimumFight is dropped instead.
        CloseFight();
        if (_session is not null)
        {
            Save(_session);
        }
    }

    /// <summary>Every saved session, newest first, including the open one.</summary>
    public IReadOnlyList<SessionRecord> History()
    {
        // Saved files are read newest first by name.
        var sessions = new List<SessionRecord>();
        if (_folder is not null && Directory.Exists(_folder))
        {
            foreach (string file in Directory.GetFiles(_folder, "*.json").OrderByDescending(file => file))
            {
                SessionRecord? loaded = Load(file);
                // The file of the open session is skipped because the copy built below stands in
                // for it.
                if (loaded is not null && loaded.Id != _session?.Id)
                {
                    sessions.Add(loaded);
                }
            }
        }

        if (_session is not null)
        {
            // A copy, so viewing it does not hit the file being written to.
            var open = new SessionRecord
            {
                Id = _session.Id,
                Start = _session.Start,
                End = _session.End,
                Zones = [.. _session.Zones],
                InProgress = true,
            };
            // The fight objects are shared with the live session, not copied; only the lists and
            // the cast tallies are new.
            open.Fights.AddRange(_session.Fights);
            open.Casts.AddRange(_session.Casts.Select(tally => new CastTally
            {
                Name = tally.Name,
                SkillId = tally.SkillId,
                Count = tally.Count,
                First = tally.First,
                Last = tally.Last,
            }));
            if (_fight is not null)
            {
                // The running fight is shown as the newest entry of the open session.
                open.Fights.Add(_fight);
            }

            sessions.Insert(0, open);
        }

        return sessions;
    }

    public static SessionRecord? Load(string file)
    {
        try
        {
            // Any read or parse failure gives null, which History skips.
            return JsonSerializer.Deserialize<SessionRecord>(File.ReadAllText(file), Json);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
