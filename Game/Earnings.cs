namespace Zenmelio.Game;

/// <summary>
/// Exp and gold tracking: the totals, the rates, and what they came from. Measuring again
/// normally starts a new count against the live client total.
/// </summary>
public sealed partial class Earnings
{
    // One kill usually pays in two or three messages within milliseconds of each other.
    private static readonly TimeSpan KillWindow = TimeSpan.FromSeconds(2.5);

    // A gap longer than this ends a stretch of active time. Finishing a job or logging in
    // is followed by a long quiet stretch, and the gap must not count as active time.
    private static readonly TimeSpan BreakAfter = TimeSpan.FromMinutes(1);

    // How long kill times are kept for the pace, and the part of each gap between kills that is not counted.
    private static readonly TimeSpan PaceWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan IdleAfter = TimeSpan.FromSeconds(5);

    /// <summary>The row for exp that came with no kill in sight.</summary>
    public const string OutOfSight = "（隊友在畫面外的擊殺）";

    // How many kill rewards the recent list keeps.
    private const int RecentKills = 200;
    private (long Exp, int Level, long JobExp, int JobLevel, long Coins)? _last;
    private string? _character;
    private DateTime? _lastCoinPickup;
    private readonly List<(DateTime Time, string MonsterId, int? Level)> _pendingKills = [];
    private readonly Dictionary<string, MonsterEarnings> _byMonster = [];
    private readonly LinkedList<KillReward> _recent = [];
    private readonly List<EarningPoint> _curve = [];
    /// <summary>Exp needed to go from this level to the next — the official client table. Empty until it arrives.</summary>
    public IReadOnlyList<long> ExpTable { get; set; } = [];

    /// <summary>Exp still needed for this level, or null when the table has not been sent or the level is out of range.</summary>
    public long? ExpToNext(int level) => level >= 1 && level <= ExpTable.Count ? ExpTable[level - 1] : null;

    /// <summary>Experience earned since measuring began.</summary>
    public long Exp { get; private set; }

    /// <summary>Class experience earned since measuring began.</summary>
    public long JobExp { get; private set; }

    /// <summary>Gold earned since measuring began. `Coins` is the total you are carrying.</summary>
    public long Gold { get; private set; }

    /// <summary>Exp that came with no kill to name, and gold that came with neither a kill nor a pickup nearby.</summary>
    public long UnmatchedExp { get; private set; }
    public long UnmatchedGold { get; private set; }

    /// <summary>Kills you credited with a share of party exp or gold — your own, and partners who killed in your sight.</summary>
    public int Kills => _byMonster.Values.Sum(monster => monster.Kills);

    /// <summary>Whether you are on a Tower Challenge floor. Gains there are reported but not added to the totals.</summary>
    public bool InTower { get; set; }

    /// <summary>Kills you landed yourself.</summary>
    public int MyKills { get; private set; }

    /// <summary>Kills taken by someone else — a summon of yours counts as you.</summary>
    public int TakenByOthers { get; private set; }

    /// <summary>Damage you dealt.</summary>
    public long SelfDamage { get; private set; }

    /// <summary>HP you recovered.</summary>
    public long SelfHealing { get; private set; }

    /// <summary>Levels gained since measuring began.</summary>
    public int LevelUps { get; private set; }

    /// <summary>When each of those level-ups happened.</summary>
    public IReadOnlyList<DateTime> LevelUpTimes => _levelUpTimes;
    private readonly List<DateTime> _levelUpTimes = [];

    /// <summary>Kills in the last minute, and the share of the recent span spent in gaps past the idle allowance. Empty below two kills in the window.</summary>
    public (int Kills, double Activity)? Pace(DateTime now)
    {
        // Prune while asked, so an afternoon's idle tail does not sit in the deque.
        while (_killTimes.Count > 0 && now - _killTimes.Peek() > PaceWindow)
            _killTimes.Dequeue();
        if (_killTimes.Count < 2)
            return null;

        var kills = _killTimes.Count(time => now - time <= TimeSpan.FromMinutes(1));
        var points = _killTimes.Append(now).ToList();
        var span = (now - points[0]).TotalSeconds;
        var idle = 0.0;
        for (var i = 1; i < points.Count; i++)
            idle += Math.Max(0, (points[i] - points[i - 1] - IdleAfter).TotalSeconds);
        return (kills, span > 0 ? Math.Min(1, idle / span) : 0);
    }
    private readonly Queue<DateTime> _killTimes = new();

    /// <summary>The HP you recovered counts.</summary>
    public void OnSelfHeal(long amount)
    {
        if (!Paused && !InTower)
            SelfHealing += amount;
    }

    /// <summary>An amount per hour of active time; zero under a minute of activity.</summary>
    public double PerActiveHour(double amount) => ActiveSeconds < 60 ? 0 : amount / (ActiveSeconds / 3600);
    void Active(DateTime time)
    {
        if (_lastActive is { } last && time > last && time - last <= BreakAfter)
            ActiveSeconds += (time - last).TotalSeconds;
        _lastActive = time;
    }

    /// <summary>How long the window was paused — a market trip while farming must not count against the character.</summary>
    public TimeSpan PausedTime { get; private set; }

    /// <summary>When exp started counting.</summary>
    public DateTime? ExpSince { get; private set; }

    /// <summary>When gold started counting.</summary>
    public DateTime? GoldSince { get; private set; }
    public int? Level => _last?.Level;
    public int? JobLevel => _last?.JobLevel;
    public long? CurrentExp => _last?.Exp;
    public long? CurrentJobExp => _last?.JobExp;
    public long? Coins => _last?.Coins;

    /// <summary>Rate of exp.</summary>
    public RateMeter ExpRate { get; } = new();

    /// <summary>Gold the same way.</summary>
    public RateMeter GoldRate { get; } = new();

    /// <summary>Kills, exp and gold by monster.</summary>
    public IReadOnlyCollection<MonsterEarnings> ByMonster => _byMonster.Values;

    /// <summary>Party figures; saved to the party file when one is given.</summary>
    public PartyEarnings Party { get; }

    /// <summary>Earnings by day.</summary>
    public DailyEarnings Daily { get; }

    /// <param name="partyFile">Where to keep party figures across runs; `null` for a session that is not saved.</param>
    public Earnings(string? partyFile = null, string? dailyFile = null)
    {
        Party = new PartyEarnings(partyFile);
        Daily = new DailyEarnings(dailyFile);
    }

    /// <summary>
    /// Stop and start counting without losing anything earned before. Paused for a market trip
    /// on the same character a session should not be split away from its exp/hour — the clock
    /// excludes the time instead.
    /// </summary>
    public void SetPaused(bool paused, DateTime now)
    {
        if (paused == Paused)
            return;

        if (paused)
        {
            _pausedAt = now;
            _lastActive = null;     // nothing until the character moves again
            return;
        }

        var away = now - _pausedAt!.Value;
        _pausedAt = null;
        PausedTime += away;
        if (ExpSince is { } since)
            ExpSince = since + away;
        if (GoldSince is { } goldSince)
            GoldSince = goldSince + away;
    }
    DateTime? _pausedAt;

    /// <summary>True while a <see cref="SetPaused"/> with true is in force.</summary>
    public bool Paused => _pausedAt is not null;

    /// <summary>
    /// Remaining exp to the coming level-up given the session rate, and how long at that rate
    /// (null when the rate is still zero). Null when the TNL table is unknown or there is no reading.
    /// </summary>
    public (long Exp, TimeSpan? Duration)? LevelUp(double expPerHour)
    {
        if (Level is not { } level || CurrentExp is not { } exp || ExpToNext(level) is not { } needed)
            return null;
        var remain = Math.Max(0, needed - exp);
        var duration = expPerHour > 0 ? TimeSpan.FromHours(Math.Min(remain / expPerHour, 9999)) : (TimeSpan?)null;
        return (remain, duration);
    }
    public IEnumerable<KillReward> Recent => _recent;
    public event Action<long, long, long>? Gained;

    /// <summary>Raised for each kill credited to you or your party.</summary>
    public event Action? Killed;
    public IReadOnlyList<EarningPoint> Curve => _curve;

    /// <summary>Folds one event into the totals.</summary>
    public void Consume(GameEvent gameEvent, World world)
    {
        switch (gameEvent)
        {
            // In the tower a kill is only announced; its gains are not counted.
            case Died death when !Paused && InTower && world.Find(death.TargetId) is { Kind: EntityKind.Monster } && Mine(death.KillerId, world):
                Killed?.Invoke();
                break;
            case Died death when !Paused && !InTower && world.Find(death.TargetId) is { Kind: EntityKind.Monster } target
                    && !target.SummonerId.HasValue && !Mine(death.KillerId, world)
                    && Owner(death.KillerId, world) is { Kind: EntityKind.Player }:
                TakenByOthers++;
                break;
            case Died death when !Paused && world.Find(death.TargetId) is { } target && target.Kind == EntityKind.Monster && target.MonsterId is { } monsterId && Mine(death.KillerId, world):
                if (Yours(death.KillerId, world)) MyKills++;
                _killTimes.Enqueue(death.Time);
                _pendingKills.Add((death.Time, monsterId, target.Level));
                Monster(monsterId, target.Level).Kills++;
                Active(death.Time);
                Party.OnKill(death.Time);
                Daily.OnKill(death.Time);
                Killed?.Invoke();
                Daily.OnMonster(death.Time, monsterId, 1, 0, 0, 0);
                break;
            case ItemsPicked { Gold: > 0 } pickup:
                _lastCoinPickup = pickup.Time;
                break;
            case DamageDealt damage when !Paused && !InTower && damage.AttackerSide == CombatSide.Player
                    && damage.Amount > 0 && Yours(damage.AttackerId, world):
                SelfDamage += damage.Amount;
                Daily.OnDamage(damage.Time, damage.Amount);
                break;
            case PartyUpdated party:
                Party.OnParty(party.Party, party.Time);
                break;
            case LootDropped loot when !Paused && IsMine(loot, world):
                Party.OnDrop(loot.Time, loot.Rarity);
                break;
            case ExpCoinsChanged totals:
                OnTotals(totals);
                break;
            case CharacterLoaded loaded:
                // Zoning is routine on the same character, so a load with the same UID
                // forgets nothing.
                if (loaded.Data["UID"] is string uid && uid.Length > 0)
                {
                    if (_character is not null && uid != _character)
                        _last = null;       // another character — the next reading rebases
                    _character = uid;
                }
                break;
        }

        _pendingKills.RemoveAll(kill => gameEvent.Time - kill.Time > KillWindow);
    }

    /// <summary>
    /// The player behind an actor — a minion's is its summoner.
    /// </summary>
    static Entity? Owner(int actor, World world)
    {
        var entity = world.Find(actor);
        return entity?.SummonerId is { } summoner ? world.Find(summoner) ?? entity : entity;
    }

    /// <summary>
    /// A killer counts when it is yours or one of your party's — a summon of yours,
    /// or a partner dealing the kill.
    /// </summary>
    static bool Mine(int killer, World world)
    {
        var entity = world.Find(killer);
        var player = entity?.SummonerId is { } summoner ? world.Find(summoner) : entity;
        if (player?.IsSelf == true)
            return true;

        return player?.Name is { } name
            && (world.Party?.Members.Any(member => member.Name == name) ?? false);
    }

    /// <summary>It is specifically <i>your</i> kill — yourself, or a summon of yours.</summary>
    static bool Yours(int actor, World world)
    {
        var entity = world.Find(actor);
        if (entity?.IsSelf == true)
            return true;
        return entity?.SummonerId is { } summoner && world.Find(summoner)?.IsSelf == true;
    }

    /// <summary>
    /// Whether a dropped item is the character's. A drop bound to an owner is checked against
    /// the character, one bound to a party against yours; otherwise it counts when its chance
    /// is at most one.
    /// </summary>
    public static bool IsMine(LootDropped loot, World world)
    {
        if (loot.OwnerId is not null)
            return loot.OwnerId == world.SelfPlayerId;
        if (loot.OwnerParty is { } party && party > 0)
            return party == world.Party?.PartyId;

        return loot.Chance <= 1;
    }
    MonsterEarnings Monster(string id, int? level)
    {
        if (!_byMonster.TryGetValue(id, out var entry))
            _byMonster[id] = entry = new MonsterEarnings { MonsterId = id };
        if (level is not null)
            entry.Level = level;
        return entry;
    }

    /// <summary>
    /// Exp and gold from the level and state that the client pushes — the authority, with
    /// the exact exp earned by both characters and authentic gold pickup.
    /// </summary>
    void OnTotals(ExpCoinsChanged totals)
    {
        var reading = (Exp: totals.Exp, Level: totals.Level, JobExp: totals.JobExp, JobLevel: totals.JobLevel, totals.Coins);
        if (_last is not { } before)
        {
            _last = reading;
            return;
        }

        _last = reading;

        // A reading that drops a level, jumps more than two, or gains more than a whole
        // level's exp within one level is not trusted and measures nothing.
        if (totals.Level < before.Level || totals.Level > before.Level + 2
            || totals.JobLevel < before.JobLevel || totals.JobLevel > before.JobLevel + 2
            || totals.Level == before.Level && ExpToNext(totals.Level) is { } needed && totals.Exp - before.Exp > needed)
            return;

        // A level-up moves the count to the next level — the total is the sum over the levels
        // passed, since the client keeps each earned level's exp toward its next level.
        var gained = totals.Level == before.Level
            ? Math.Max(0, totals.Exp - before.Exp)
            : LevelUpGain(before.Level, before.Exp, totals.Level, totals.Exp);
        var jobGained = totals.JobLevel == before.JobLevel
            ? Math.Max(0, totals.JobExp - before.JobExp)
            : Math.Max(0, totals.JobExp);
        var goldGained = Math.Max(0, totals.Coins - before.Coins);
        if (totals.Level > before.Level && !Paused)
        {
            LevelUps += totals.Level - before.Level;
            _levelUpTimes.Add(totals.Time);
        }
        if (gained == 0 && jobGained == 0 && goldGained == 0 || Paused)
            return;

        // The monster is the kill behind this reading — a kill credited within the window,
        // or one whose share of the proceeds arrived within it.
        var cause = _pendingKills.Where(kill => totals.Time - kill.Time <= KillWindow).ToList();
        if (cause.Count == 0 && gained == 0 && jobGained == 0
            && (_lastCoinPickup is not { } picked || (totals.Time - picked).Duration() > KillWindow))
        {
            UnmatchedGold += goldGained;
            goldGained = 0;
        }
        if (gained == 0 && jobGained == 0 && goldGained == 0)
            return;

        if (InTower)
        {
            Gained?.Invoke(gained, jobGained, goldGained);
            _pendingKills.Clear();
            return;
        }

        ExpSince ??= totals.Time;
        if (goldGained > 0) GoldSince ??= totals.Time;
        Active(totals.Time);
        Exp += gained;
        JobExp += jobGained;
        Gold += goldGained;
        ExpRate.Add(totals.Time, gained);
        GoldRate.Add(totals.Time, goldGained);
        Party.OnGain(totals.Time, gained, jobGained, goldGained);
        Daily.OnGain(totals.Time, gained, jobGained, goldGained);
        Gained?.Invoke(gained, jobGained, goldGained);

        _curve.Add(new EarningPoint(totals.Time, Exp, JobExp, Gold));
        if (_curve.Count > 5000)
            _curve.RemoveRange(0, 1000);

        if (cause.Count == 0)
        {
            UnmatchedExp += gained;
            // Exp or class exp sometimes arrive without a kill to name it — the rates still
            // count them, so the breakdown must too or the sum falls short.
            if (gained > 0 || jobGained > 0)
            {
                var missing = Monster(OutOfSight, null);
                missing.Exp += gained;
                missing.JobExp += jobGained;
                missing.Gold += goldGained;
                Daily.OnMonster(totals.Time, OutOfSight, 0, gained, jobGained, goldGained);
            }
            return;
        }

        foreach (var kill in cause)
        {
            var exp = gained / cause.Count;
            var jobExp = jobGained / cause.Count;
            var gold = goldGained / cause.Count;
            var monster = Monster(kill.MonsterId, kill.Level);
            monster.Exp += exp;
            monster.JobExp += jobExp;
            monster.Gold += gold;
            Daily.OnMonster(totals.Time, kill.MonsterId, 0, exp, jobExp, gold);
            _recent.AddFirst(new KillReward(totals.Time, kill.MonsterId, exp, jobExp, gold));
            if (_recent.Count > RecentKills)
                _recent.RemoveLast();
        }
        _pendingKills.Clear();
    }

    /// <summary>
    /// What the play-through up to this reading gained — the rest of the row you began in, every level you passed in full, and the progress of the current one. Earned levels carry their progress on, so the whole is the sum, not the difference of the totals.
    /// </summary>
    long LevelUpGain(int fromLevel, long fromExp, int toLevel, long toExp)
    {
        if (toLevel < fromLevel)
            return 0;

        var gained = toExp;
        for (var level = fromLevel; level < toLevel; level++)
        {
            if (ExpToNext(level) is not { } row)
                return Math.Max(0, toExp);

            gained += level == fromLevel ? Math.Max(0, row - fromExp) : row;
        }
        return gained;
    }

    /// <summary>Measuring exp again, continuing against the present character total.</summary>
    public void ResetExp()
    {
        Exp = 0;
        JobExp = 0;
        UnmatchedExp = 0;
        ExpSince = null;
        PausedTime = TimeSpan.Zero;
        ExpRate.Reset();
        foreach (var monster in _byMonster.Values)
        {
            monster.Exp = 0;
            monster.JobExp = 0;
        }
    }

    /// <summary>Measuring gold again, continuing against the present gold total.</summary>
    public void ResetGold()
    {
        Gold = 0;
        UnmatchedGold = 0;
        GoldSince = null;
        GoldRate.Reset();
        foreach (var monster in _byMonster.Values)
            monster.Gold = 0;
    }

    /// <summary>Measuring everything again, continuing against the present character totals.</summary>
    public void ResetAll()
    {
        ResetExp();
        ResetGold();
        ActiveSeconds = 0;
        _lastActive = null;
        _byMonster.Clear();
        MyKills = 0;
        TakenByOthers = 0;
        SelfDamage = 0;
        SelfHealing = 0;
        LevelUps = 0;
        _levelUpTimes.Clear();
        _killTimes.Clear();
        _recent.Clear();
        _curve.Clear();
    }

    /// <summary>Seconds of active time since measuring began; a gap of more than a minute between events is left out.</summary>
    public double ActiveSeconds { get; private set; }
    DateTime? _lastActive;
}
