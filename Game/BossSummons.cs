using System.Text.Json;

namespace Zenmelio.Game;

/// <summary>
/// Every boss summoned with a lure, kept across sessions: whose lure it was, where, and
/// whether the boss was killed or lost.
///
/// A lure this client used is matched to the boss that appears shortly after it. A lured
/// boss that appears with a pack of monsters spawned around it is taken as someone else's
/// summon, and the nearest other player beside it as the summoner.
/// </summary>
public sealed class BossSummons
{
    /// How long after a lure its boss may appear and still be counted as it, and how close
    /// together in time monsters must have spawned to count as one pack.
    private static readonly TimeSpan AppearsWithin = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan SameMoment = TimeSpan.FromSeconds(0.3);

    /// How long a lured boss that does not yet show a pack is watched before it is let go.
    private static readonly TimeSpan JudgedAfter = TimeSpan.FromSeconds(0.5);

    /// Bosses appearing this soon after entering a map were already there, not summoned.
    private static readonly TimeSpan Arriving = TimeSpan.FromSeconds(5);

    /// How many monsters spawned with the boss must stand around it to call it summoned.
    private const int Pack = 20;

    /// How close to the boss a monster has to be, to count among them.
    private const float PackAround = 15f;

    /// Beyond this distance from the boss, a monster spawned with it counts as far off.
    private const float FarOff = 30f;

    /// With this many far-off monsters or more, the pack is not a summon.
    private const int FarBatch = 10;

    /// How close a player must stand to a summoned boss to be taken as its summoner.
    private const float Beside = 8f;

    private readonly string? _file;
    private readonly List<BossSummon> _all = [];
    private readonly List<BossSummon> _waiting = [];
    private readonly Dictionary<int, BossSummon> _following = [];

    /// <summary>
    /// Monsters already looked at, by runtime id — `MonsterId` is null until a `MonsterBirth`
    /// arrives, so a boss is worked out from the first packet that names it.
    /// </summary>
    private readonly HashSet<int> _looked = [];

    /// <summary>
    /// Lured bosses that appeared without a pack around them yet, judged again as more
    /// arrives and struck off either way.
    /// </summary>
    private readonly List<(Entity boss, string id)> _judging = [];

    private bool _dirty;

    private HashSet<string> _lured;
    public void SetLured(IEnumerable<string> luredBosses) => _lured = [.. luredBosses];

    public BossSummons(string? file, IEnumerable<string> luredBosses)
    {
        _file = file;
        _lured = [.. luredBosses];
        Load();
    }

    /// <summary>A lure item's id is this, then the id of the boss it calls.</summary>
    public const string LurePrefix = "Lure ";

    private sealed record Saved(int Round, List<BossSummon> Summons);

    /// <summary>Every summon on record.</summary>
    public IReadOnlyList<BossSummon> All => _all;

    /// <summary>The summon round the log is in. Starts at 1.</summary>
    public int Round { get; private set; } = 1;

    /// <summary>
    /// Starts the next summon round and tags every later summon with it.
    /// </summary>
    public void NewRound()
    {
        Round = Math.Max(Round, _all.Count == 0 ? 0 : _all.Max(summon => summon.Round)) + 1;
        _dirty = true;
        Changed?.Invoke();
    }

    /// <summary>The summons of the current round.</summary>
    public IEnumerable<BossSummon> ThisRound => _all.Where(summon => summon.Round == Round);

    /// <summary>Raised when a summon is added or changes.</summary>
    public event Action? Changed;

    /// <summary>The map and channel this client is on, for when the world does not know
    /// the map yet.</summary>
    private int? _mapId;

    private int? _channel;

    private DateTime _arrivedAt;

    public void Consume(GameEvent gameEvent, World world)
    {
        if (_judging.Count > 0)
            Judge(gameEvent.Time, world);

        switch (gameEvent)
        {
            case InstanceInfo info:
                _channel = info.Channel ?? _channel;
                _mapId = info.MapId ?? _mapId;
                break;

            case MapSwitched switched:
                _mapId = switched.MapId;
                break;

            case MapEntered enter:
                _arrivedAt = enter.Time;
                _judging.Clear();

                // Whatever is still being followed and not killed is lost with the map.
                foreach (var stale in _following.Values.Where(summon => summon.KilledAt == null))
                    stale.Lost = true;

                _following.Clear();
                _looked.Clear();
                _dirty = true;
                break;

            case ConsumableUsed { ItemId: { } itemId, Time: var time, Count: var count }
                when itemId.StartsWith(LurePrefix, StringComparison.Ordinal):
            {
                var lure = new BossSummon
                {
                    Time = time,
                    BossId = itemId[LurePrefix.Length..],
                    MapId = world.MapId ?? _mapId,
                    Channel = _channel,
                    Summoner = world.Self?.Name ?? "",
                    Mine = true,
                    Items = Math.Max(1, count),
                    Round = Round,
                };

                _all.Add(lure);
                _waiting.Add(lure);
                _dirty = true;
                Changed?.Invoke();
                break;
            }

            case EntityUpdated { Entity: { Kind: EntityKind.Monster, MonsterId: { } id } boss } updated
                when _lured.Contains(id) && boss.SummonerId == null && _looked.Add(boss.Id):
                Appeared(boss, id, updated.Time, world);
                break;

            case Died died when _following.TryGetValue(died.TargetId, out var summon):
                summon.KilledAt = died.Time;
                summon.Lost = false;
                _following.Remove(died.TargetId);
                _dirty = true;
                Changed?.Invoke();
                break;

            case EntityLeft left when _following.TryGetValue(left.Entity.Id, out var summon):
                summon.Lost = true;
                _following.Remove(left.Entity.Id);
                _dirty = true;
                Changed?.Invoke();
                break;
        }
    }

    private void Appeared(Entity boss, string bossId, DateTime time, World world)
    {
        _waiting.RemoveAll(waiting => time - waiting.Time > AppearsWithin);
        if (_waiting.FirstOrDefault(waiting => waiting.BossId == bossId && time >= waiting.Time) is { } summon)
        {
            _waiting.Remove(summon);
            summon.Appeared = true;
            _following[boss.Id] = summon;
            _dirty = true;
            Changed?.Invoke();

            return;
        }

        if (boss.SpawnedAt - _arrivedAt < Arriving)
            return;

        _judging.Add((boss, bossId));
        Judge(time, world);
    }

    private void Judge(DateTime now, World world)
    {
        foreach (var (boss, id) in _judging.ToList())
        {
            var distances = boss.Position is { } at
                ? world.Entities.Values
                       .Where(other => other.Id != boss.Id
                                       && other.Kind == EntityKind.Monster
                                       && (other.SpawnedAt - boss.SpawnedAt).Duration() <= SameMoment
                                       && other.Position != null)
                       .Select(other => Flat(other.Position!.Value, at))
                       .ToList()
                : new List<float>();

            var packed = distances.Count(distance => distance <= PackAround) >= Pack
                         && distances.Count(distance => distance > FarOff) < FarBatch;

            if (!packed && now - boss.SpawnedAt < JudgedAfter)
                continue;

            _judging.Remove((boss, id));

            if (packed)
                Summoned(boss, id, world);
        }
    }

    /// <summary>Logs a lured boss that appeared with a pack as another player's summon.</summary>
    private void Summoned(Entity boss, string bossId, World world)
    {
        var at = boss.Position!.Value;

        // The nearest other player within reach of the boss is taken as the summoner.
        var summoner = world.Entities.Values
                            .Where(player => player.Kind == EntityKind.Player && player.Position != null && !player.IsSelf)
                            .Select(player => (player, distance: Flat(player.Position!.Value, at)))
                            .Where(each => each.distance <= Beside)
                            .OrderBy(each => each.distance)
                            .Select(each => each.player)
                            .FirstOrDefault();

        var summon = new BossSummon
        {
            Time = boss.SpawnedAt,
            BossId = bossId,
            MapId = world.MapId ?? _mapId,
            Channel = _channel,
            Summoner = summoner?.Name ?? "",
            Mine = false,
            Appeared = true,
            Round = Round,
        };

        _all.Add(summon);
        _following[boss.Id] = summon;
        _dirty = true;
        Changed?.Invoke();
    }

    /// <summary>Distance on the ground plane, height left out.</summary>
    private static float Flat(System.Numerics.Vector3 a, System.Numerics.Vector3 b) =>
        System.Numerics.Vector2.Distance(new(a.X, a.Z), new(b.X, b.Z));

    private void Load()
    {
        if (_file == null || !File.Exists(_file)) return;
        try
        {
            var found = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file));
            if (found == null) return;
            _all.AddRange(found.Summons);
            Round = Math.Max(1, found.Round);
        }
        catch (Exception)
        {
            // A log that does not read is set aside whole, so that the next save does not write over it.
            try { File.Move(_file, _file + ".bad", overwrite: true); } catch (Exception) { }
        }
    }

    /// <summary>Writes the log when something changed, dropping summons older than
    /// 180 days.</summary>
    public void Save()
    {
        if (!_dirty || _file == null) return;
        try
        {
            var cutoff = DateTime.Now.AddDays(-180);
            _all.RemoveAll(summon => summon.Time < cutoff);

            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(new Saved(Round, _all), _json));
            _dirty = false;
        }
        catch (Exception) { }
    }

    private static readonly JsonSerializerOptions _json = new() { WriteIndented = false };
}
