namespace Zenmelio.Game;

/// <summary>
/// Which boss is casting what, and how it behaves — the live half of the boss page.
///
/// An entity that casts and is a boss is tracked as that boss. Its casts run from the
/// packet's own cast time, or the catalog's where the packet gives none, and each skill's
/// quickest gap between two uses is learned as it goes.
/// </summary>
public sealed class BossSkillTracker
{
    private const double SoonerThanData = 0.9;
    private const int MaxBosses = 4;

    private static readonly TimeSpan EndTolerance = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan DepartedKeep = TimeSpan.FromMinutes(5);

    public BossSkillCatalog Catalog { get; set; }

    public BossSkillTracker(BossSkillCatalog catalog) => Catalog = catalog;

    private readonly Dictionary<int, Boss> _bosses = [];

    /// <summary>
    /// Bosses that left the area — departed, out of range, or not yet on the patch we know —
    /// kept with when they went, for a few minutes. Straight after a move the field is loaded
    /// a step at a time, so the lair's other boss can simply not be in it yet: dropping the
    /// entry then and creating it again a second later read as one boss leaving and another
    /// appearing, with the learned entry intervals gone.
    /// </summary>
    private readonly Dictionary<int, (Boss boss, DateTime left)> _departed = [];

    public void Consume(GameEvent gameEvent, World world)
    {
        switch (gameEvent)
        {
            case MapEntered:
                // Ids are reused across maps, so a boss list is only true of the arena it watched.
                _bosses.Clear();
                _departed.Clear();
                break;

            case EntityLeft { Entity: var entity } left:
                // Out of range is not the boss vanishing: it is put aside, without its casts,
                // for when it comes back into view.
                if (_bosses.Remove(entity.Id, out var gone))
                {
                    gone.Casts.Clear();
                    _departed[entity.Id] = (gone, left.Time);
                }
                break;

            case Died died:
                // A dead boss casts nothing more, and does not come back.
                _bosses.Remove(died.TargetId);
                _departed.Remove(died.TargetId);
                break;

            case CastStarted cast:
                if (world.Find(cast.CasterId) is { IsBoss: true, MonsterId: { } id })
                    OnCast(cast, id);
                break;

            // A cast that ends about when it was due to is over.
            case CastEnded { CasterId: var caster } end
                when _bosses.TryGetValue(caster, out var boss):
            {
                var current = boss.Casts.MinBy(entry => entry.Started);
                if (current is not null && end.Time >= current.Ends - EndTolerance)
                    boss.Casts.Remove(current);
                break;
            }
        }
    }

    private void OnCast(CastStarted cast, string monsterId)
    {
        // A boss this client has never seen — dropped into view already casting — is taken on
        // trust, unless it is exactly the one that just left: moving between maps empties the
        // view, so the lair's other boss reappears a moment later, and on the page that read as
        // one leaving and a new one appearing, with everything learned gone.
        if (!_bosses.TryGetValue(cast.CasterId, out var boss))
        {
            boss = _departed.Remove(cast.CasterId, out var gone)
                   && gone.boss.MonsterId == monsterId && cast.Time - gone.left < DepartedKeep
                ? gone.boss
                : new Boss(cast.CasterId, monsterId);
            _bosses[cast.CasterId] = boss;
        }

        boss.LastActive = cast.Time;
        if (cast.TargetId > 0 && cast.TargetId != cast.CasterId)
            boss.TargetId = cast.TargetId;

        // The packet's own cast time where it gives one, else the catalog's.
        var seconds = cast.CastSeconds > 0 ? cast.CastSeconds
                      : Catalog.Skill(monsterId, cast.SkillId)?.CastTime ?? 0;

        boss.Casts.RemoveAll(entry => entry.SkillId == cast.SkillId || entry.Ends <= cast.Time);
        if (seconds > 0)
            boss.Casts.Add(new BossCast(cast.SkillId, cast.Time, cast.Time.AddSeconds(seconds)));

        // Gap since this skill was last used. The quickest learned so far is what a cooldown
        // is checked against; gaps of half a second or less are not counted.
        double? shortest = null;
        if (boss.Uses.TryGetValue(cast.SkillId, out var last))
        {
            var gap = (cast.Time - last.at).TotalSeconds;
            shortest = gap > 0.5 ? Math.Min(gap, last.shortest ?? double.MaxValue) : last.shortest;
        }
        boss.Uses[cast.SkillId] = (cast.Time, shortest);
    }

    /// <summary>
    /// What the boss page will draw: the few most recently active bosses, each with its casts
    /// not yet over and the state of every skill it has used.
    /// </summary>
    public IReadOnlyList<BossView> View(DateTime now) =>
        [.. _bosses.Values.OrderByDescending(boss => boss.LastActive).Take(MaxBosses)
            .Select(boss => new BossView(
                boss.Id,
                boss.MonsterId,
                boss.TargetId,
                [.. boss.Casts.Where(cast => cast.Ends > now)],
                [.. boss.Uses.Select(use => State(boss.MonsterId, use.Key, use.Value.at, use.Value.shortest))]))];

    /// <summary>
    /// A skill's cooldown comes from the catalog. Where the quickest gap seen between two uses
    /// came in under 90% of it, or the catalog knows no cooldown, that gap is given instead and
    /// the reading is flagged as sooner than the data.
    /// </summary>
    private BossSkillState State(string monsterId, string skillId, DateTime last, double? shortestGap)
    {
        var cooldown = Catalog.Skill(monsterId, skillId)?.Cooldown is > 0 and var c ? c : (double?)null;
        var sooner = shortestGap is double g && (cooldown is not double gc || g < gc * SoonerThanData);
        return new BossSkillState(skillId, last,
                                  sooner ? shortestGap : cooldown,
                                  sooner);
    }

    private sealed class Boss(int id, string monsterId)
    {
        public int Id { get; } = id;
        public string MonsterId { get; } = monsterId;

        /// <summary>The runtime id of whatever it is fighting — 0 while it is not.</summary>
        public int TargetId { get; set; }

        /// <summary>When it last cast; the page shows the most recently active bosses.</summary>
        public DateTime LastActive { get; set; }

        /// <summary>Casting that has begun and not finished, oldest start first.</summary>
        public List<BossCast> Casts { get; } = [];

        /// <summary>When each of the boss's own skills was last used, and the quickest gap
        /// seen between two uses so far (null until one has been).</summary>
        public Dictionary<string, (DateTime at, double? shortest)> Uses { get; } = [];
    }
}
