/*
 * Tracks world boss deaths and respawn windows for each region and channel, driven by game events
 * passed to Consume along with the current World. Deaths come from monster kills, gravestones,
 * manual entries and reports merged from other players, and all of them go through Upsert. Upsert
 * folds a sighting into the existing timer for the same boss, region and channel when it is the
 * same death, and otherwise replaces that timer. On every event, CheckStones runs at most once a
 * second to note bosses seen standing and to mark a stone gone when its remembered spot is in
 * reach but empty. Timers are saved as JSON after each change, and the learned PVP channels and
 * stone draw range go to sibling ".pvp" and ".stones" files; file errors are ignored. Local
 * changes are queued by Share for TakeReports.
 */
using System.Numerics;
using System.Text.Json;

namespace Zenmelio.Game;

/// <summary>
/// World boss respawn timing. World bosses only; monster scrolls aren't wanted here.
/// </summary>
public sealed class WorldBossTimers
{
    /// <summary>
    /// Highest channel number accepted from events, reports and channel lists. Any value outside 1
    /// to this is ignored.
    /// </summary>
    public const int MaxChannel = 30;

    /// <summary>
    /// Channels 1 to this are where a world boss spawns, besides the PVP channel.
    /// </summary>
    public const int BossChannels = 3;

    /// <summary>A stone closer than this counts as in front of the character.</summary>
    public const double StoneSeenWithin = 40d;

    /// <summary>A stone seen further out than this means the client shows stones map-wide.</summary>
    public const double StoneSeenFar = 400d;

    /// <summary>
    /// Where the PVP channel has been recognised, by region.
    /// </summary>
    public int? PvpChannelOf(string region) =>
        _pvpChannels.TryGetValue(region, out var channel) ? channel : null;

    /// <summary>
    /// True for channels 1 to BossChannels, or for the channel recorded as PVP for the region. A
    /// null channel is never a boss channel. For example, with PVP channel 7 recorded, channel 7 is
    /// true and channel 5 is false.
    /// </summary>
    public bool IsBossChannel(string region, int? channel) =>
        channel is >= 1 and <= BossChannels || (channel is { } c && PvpChannelOf(region) == c);

    /// <summary>
    /// False while Channel is unknown. Callers that should act on an unknown channel test Channel
    /// is null before this.
    /// </summary>
    private bool OnBossChannel => IsBossChannel(Region, Channel);

    private void LearnPvpChannel(int channel)
    {
        // Nothing is stored while the region is unknown or the channel is out of range. An
        // unchanged value returns early, so the file is only rewritten on a real change.
        if (Region.Length == 0 || channel < 1 || channel > MaxChannel || PvpChannelOf(Region) == channel)
            return;
        // The in-memory value is kept even if the write below fails.
        _pvpChannels[Region] = channel;
        try
        {
            // Writes every region as "region=channel" joined by ';', the same format the
            // constructor parses back.
            if (_pvpFile is not null)
                File.WriteAllText(_pvpFile, string.Join(";", _pvpChannels.Select(pair => $"{pair.Key}={pair.Value}")));
        }
        catch (Exception)
        {
        }
    }

    public int? MapId => _mapId;

    /// <summary>
    /// The region taken from the instance id wins over the one from party info. The empty string
    /// means unknown, and many methods refuse to act on it.
    /// </summary>
    public string Region => _serverRegion ?? _partyRegion ?? "";

    /// <summary>
    /// Null until an InstanceInfo supplies a channel, or a channel remembered for the instance.
    /// Timers made meanwhile get channel 0.
    /// </summary>
    public int? Channel { get; private set; }

    public string? Instance { get; private set; }

    private readonly string? _pvpFile;
    private readonly Dictionary<string, int> _pvpChannels = new();
    private readonly List<BossTimer> _timers = new();
    /// <summary>
    /// Last channel seen for each map and instance id, so coming back to an instance restores its
    /// channel without waiting for a new channel event.
    /// </summary>
    private readonly Dictionary<(int? Map, string Instance), int> _channels = new();
    /// <summary>
    /// Boss ids accepted as world bosses from loaded timers and from gravestones. IsWorldBoss uses
    /// this set only while the catalogue is not known.
    /// </summary>
    private readonly HashSet<string> _worldBosses = new();
    /// <summary>
    /// Reports waiting for TakeReports. Share keeps at most one per boss, region and channel.
    /// </summary>
    private readonly List<BossReport> _outbox = new();
    private readonly string? _file;
    private WorldBossCatalog _catalog;
    private int? _mapId;
    /// <summary>
    /// Set only while Merge runs, so Share does not queue reports that came from other players back
    /// into the outbox.
    /// </summary>
    private bool _merging;
    private string? _serverRegion;
    private string? _partyRegion;
    /// <summary>
    /// Time CheckStones last saw the world's map change. The standing and stone-gone checks wait
    /// for settle times counted from here.
    /// </summary>
    private DateTime _onMapSince;
    /// <summary>
    /// Event time before which CheckStones skips its work, giving the once-a-second throttle.
    /// </summary>
    private DateTime _nextStoneCheck;
    private int? _stoneMap;

    /// <summary>Every world boss stone currently known on this map, by object id.</summary>
    private readonly Dictionary<int, string> _stones = new();

    /// <summary>Since when a boss's remembered stone has been in reach but not standing, per boss.</summary>
    private readonly Dictionary<string, DateTime> _stoneMissing = new();
    /// <summary>
    /// Object ids of world bosses seen dying on this map, so a dead boss still listed with health
    /// is not taken as standing. Cleared on MapEntered and MapSwitched.
    /// </summary>
    private readonly HashSet<int> _fallen = new();

    public WorldBossTimers(string? file, WorldBossCatalog? catalog = null)
    {
        _stonesFile = file is null ? null : file + ".stones";
        // Both side files are named after the timer file, and neither exists when no file is
        // given.
        _pvpFile = file is null ? null : file + ".pvp";
        try
        {
            if (_pvpFile is not null && File.Exists(_pvpFile))
                foreach (var entry in File.ReadAllText(_pvpFile).Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var pair = entry.Split('=');
                    // An entry that is not exactly "region=number" is skipped. Later entries for
                    // the same region overwrite earlier ones.
                    if (pair is { Length: 2 } && int.TryParse(pair[1], out var channel))
                        _pvpChannels[pair[0]] = channel;
                }
        }
        catch (Exception)
        {
        }
        try
        {
            if (_stonesFile is not null && File.Exists(_stonesFile))
            {
                var text = File.ReadAllText(_stonesFile).Trim();
                // The ".stones" text is either "range:" plus an invariant-culture number (for
                // example "range:152.3" gives StoneRange 152.3) or "map-wide". Anything else,
                // including empty, leaves both unset.
                if (text.StartsWith("range:") && double.TryParse(text[6..],
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var range))
                    StoneRange = range;
                else
                    StonesMapWide = text == "map-wide";
            }
        }
        catch (Exception)
        {
        }
        _file = file;
        _catalog = catalog ?? WorldBossCatalog.Empty;
        // Load must run before this loop, so bosses from saved timers count as world bosses even
        // without a catalogue.
        Load();
        foreach (var timer in _timers)
            _worldBosses.Add(timer.BossId);
    }

    /// <summary>
    /// Setting a catalogue here does not redo what Load does: existing timers keep their map and
    /// respawn values, and none are pruned.
    /// </summary>
    public WorldBossCatalog Catalog { get => _catalog; set => _catalog = value; }

    /// <summary>
    /// Whether a monster is a world boss here. Without a catalogue, only a boss already seen
    /// (in this file, or in this session) counts — a scroll boss must never sneak in as if it were one.
    /// </summary>
    public bool IsWorldBoss(string bossId) => _catalog.Known
        ? _catalog.IsWorldBoss(bossId)
        : _worldBosses.Contains(bossId);

    public void Consume(GameEvent gameEvent, World world)
    {
        // Runs before the event is handled, on every event, so stone checks keep pace with event
        // time even during events unrelated to bosses.
        CheckStones(gameEvent.Time, world);

        // The stone is recorded even off a boss channel, so Stones and StoneInView cover every
        // world boss stone on the map.
        if (gameEvent is GravestoneSeen seen && (!_catalog.Known || _catalog.IsWorldBoss(seen.BossId)))
            _stones[seen.ObjectId] = seen.BossId;

        if (gameEvent is InstanceInfo info)
        {
            if (info.MapId is { } map)
            {
                // Only a map change without an instance id forgets the channel. When an instance
                // id comes with the change, the block below resets it instead.
                if (map != _mapId && _mapId is not null && info.InstanceId is null)
                {
                    // A new map without an instance id leaves the old channel unknown.
                    Instance = null;
                    Channel = null;
                }
                _mapId = map;
            }
            if (info.InstanceId is { Length: > 0 } instance && instance != Instance)
            {
                Instance = instance;
                // A new instance restores the channel remembered for this map and instance, or
                // leaves it unknown.
                Channel = _channels.TryGetValue((_mapId, instance), out var known) ? known : null;
                _serverRegion = ServerRegion(instance);
            }
            if (info.Region is { Length: > 0 } region)
                _partyRegion = Normalise(region);
            // Runs on every InstanceInfo, so timers made in the 20 seconds before the region
            // became known get it now.
            FillRegion(info.Time.ToUniversalTime());
            if (info.Channel is { } change && change >= 1 && change <= MaxChannel)
            {
                Channel = change;
                if (Instance is not null)
                    _channels[(_mapId, Instance)] = change;
                // Timers made while the channel was unknown are placed on this channel, or dropped
                // when it is not a boss channel.
                FillChannel(change, info.Time.ToUniversalTime());
            }
        }
        else if (gameEvent is Died death && world.Find(death.TargetId) is { Kind: EntityKind.Monster } died
                 && died.MonsterId is { } bossId && IsWorldBoss(bossId) && Wild(died)
                 && (Channel is null || OnBossChannel))
        {
            _fallen.Add(death.TargetId);
            // The killer is the killer entity's name, or else the name of its summoner, or else
            // empty.
            var killer = world.Find(death.KillerId)?.Name
                         ?? (world.Find(death.KillerId)?.SummonerId is { } owner ? world.Find(owner)?.Name : null)
                         ?? "";
            var diedAt = death.Time.ToUniversalTime();
            // Seen time is the death time as given, while the kill time is clamped to now so a
            // clock ahead of the local one cannot push a kill into the future.
            Upsert(NewTimer(bossId, died.Name ?? bossId, diedAt, killer, world,
                diedAt > DateTime.UtcNow ? DateTime.UtcNow : diedAt));
        }
        else if (gameEvent is GravestoneSeen stone && (Channel is null || OnBossChannel)
                 && (!_catalog.Known || _catalog.IsWorldBoss(stone.BossId)))
        {
            _worldBosses.Add(stone.BossId);
            var existing = Here(stone.BossId);
            // A stone for a timer already marked stone-gone, with a kill time within 2 minutes of
            // it (for example 10:00 and 10:01), is the same stone back. AliveUtc is undone only
            // when it was set by that stone-gone mark, which shows as an equal time.
            if (existing is { StoneGoneUtc: { } gone } && Math.Abs((stone.KilledUtc - existing.KilledUtc).TotalMinutes) < 2)
            {
                // The same death's stone is back: it was not gone after all.
                existing.StoneGoneUtc = null;
                if (existing.AliveUtc == gone)
                    existing.AliveUtc = null;
                Save();
            }
            var capturedAt = stone.Time.ToUniversalTime();
            Upsert(NewTimer(stone.BossId, stone.BossName, capturedAt, stone.Killer, world,
                stone.KilledUtc > DateTime.UtcNow ? DateTime.UtcNow : stone.KilledUtc));

            // The timer remembers where its stone stands, so it can tell later when the stone is gone.
            if (world.Find(stone.ObjectId)?.Position is not { } stonePosition || Here(stone.BossId) is not { } timer)
                return;
            // East is X and North is Z. Every distance here is measured on the X/Z plane, with
            // height ignored.
            timer.StoneEast = stonePosition.X;
            timer.StoneNorth = stonePosition.Z;
            // While the draw range is unknown, a stone more than 400 from the character shows the
            // client draws stones map-wide. For example, self at (0,0) and stone at (300,300)
            // gives about 424. A default position counts as unknown.
            if (!StonesMapWide && StoneRange is null && world.Self?.Position is { } self && self != default
                && Math.Sqrt(Math.Pow(stonePosition.X - self.X, 2) + Math.Pow(stonePosition.Z - self.Z, 2)) > StoneSeenFar)
            {
                StonesMapWide = true;
                SaveStonesMapWide();
            }
            Save();
        }
        else if (gameEvent is EntityLeft left && left.Entity is { Kind: EntityKind.Gravestone } leaving)
        {
            _stones.Remove(leaving.Id);
            // A stone dropped from view further out than the reach known so far shows how far the client draws.
            if (StonesMapWide || leaving.Position is not { } stoneAt
                || world.Self?.Position is not { } selfAt || selfAt == default)
                return;
            var distance = Math.Sqrt(Math.Pow(stoneAt.X - selfAt.X, 2) + Math.Pow(stoneAt.Z - selfAt.Z, 2));
            // Stones leaving view within 40 are ignored. Otherwise the first sample sets the range
            // and later ones can only lower it. For example, a range of 180 with a stone leaving
            // at 150 gives a range of 150.
            if (distance > StoneSeenWithin && (StoneRange is null || distance < StoneRange))
            {
                StoneRange = distance;
                StonesMapWide = false;
                SaveStonesMapWide();
            }
        }
        else if (gameEvent is ChannelListed listed && listed.PvpChannel is { } pvpChannel)
            LearnPvpChannel(pvpChannel);
        else if (gameEvent is PvpChannelFlagged && Channel is { } marked)
            LearnPvpChannel(marked);
        else if (gameEvent is MapEntered or MapSwitched)
        {
            // Every stone seen on the old map is gone with it.
            _stones.Clear();
            // Death marks are object ids on the old map, so they are dropped along with the
            // stones.
            _fallen.Clear();
        }
    }

    /// <summary>
    /// Map comes from the catalogue first, and the current map is used only when the catalogue has
    /// none. KilledBySelf needs the own name to equal the killer exactly, so an empty killer
    /// matches only an empty own name.
    /// </summary>
    private BossTimer NewTimer(string bossId, string bossName, DateTime seenUtc, string killer, World world,
        DateTime killedUtc) => new()
        {
            BossId = bossId,
            BossName = bossName,
            Region = Region,
            Channel = Channel ?? 0, // filled in once the channel is known
            Instance = Instance,
            MapId = _catalog.MapOf(bossId) is { } own ? own : _mapId,
            SeenUtc = seenUtc,
            Killer = killer,
            KilledBySelf = world.Self?.Name is { } mine && mine == killer,
            KilledUtc = killedUtc,
            RespawnMinutes = _catalog.RespawnMinutes(bossId),
        };

    /// <summary>
    /// A kill entered by hand, some minutes ago. Returns a message when it can't be taken, else <c>null</c>.
    /// </summary>
    public string? AddManual(string bossId, string bossName, string region, int channel, int minutesAgo)
    {
        var respawn = _catalog.RespawnMinutes(bossId);
        if (!IsBossChannel(region, channel))
            return $"世界王只在頻道 1 到 {BossChannels} 和 PVP 頻道自然重生。";
        // The accepted age stays under one and a half respawn times. For example, a 60 minute
        // respawn gives a slack of 90, so 0 to 89 minutes ago is accepted. A respawn of 0 gives a
        // slack of 0 and rejects every value.
        var slack = (int)(respawn * 1.5);
        if (minutesAgo < 0 || minutesAgo >= slack)
            return $"分鐘數必須介於 0 到 {slack - 1} 之間，超過 {slack} 分鐘王就已經重生了。";
        // Manual timers carry no instance. Their killer marker keeps Share from ever sending them,
        // even though Upsert calls it.
        Upsert(new BossTimer
        {
            BossId = bossId,
            BossName = bossName,
            Region = region,
            Channel = channel,
            Killer = "（手動）",
            MapId = _catalog.MapOf(bossId),
            KilledUtc = DateTime.UtcNow.AddMinutes(-minutesAgo),
            SeenUtc = DateTime.UtcNow,
            RespawnMinutes = respawn,
        });
        return null;
    }

    public void Remove(BossTimer timer)
    {
        _timers.Remove(timer);
        Save();
    }

    /// <summary>
    /// A glance, not a log — once a timer is past its window, its last sighting and
    /// <see cref="StandingKept"/> of being seen standing, plus <see cref="Linger"/>, it is dropped.
    /// </summary>
    public List<BossTimer> Active(DateTime nowUtc)
    {
        // A timer is dropped 15 minutes after the latest of its sighting, window end, and two
        // hours past its last standing sight. For example, a window end of 12:00 with no standing
        // sight drops at 12:15, while standing at 11:30 keeps it until 13:45.
        var removed = _timers.RemoveAll(timer => nowUtc > Latest(
            [timer.SeenUtc, timer.WindowEndUtc, (timer.AliveUtc ?? DateTime.MinValue) + StandingKept]) + Linger);
        if (removed > 0) Save();

        // Returns a new list, oldest kill first, so callers can iterate while timers change.
        return _timers.OrderBy(timer => timer.KilledUtc).ToList();
    }

    /// <summary>Latest of several times.</summary>
    private static DateTime Latest(params DateTime[] times) => times.Max();

    /// <summary>
    /// Hands over deaths seen here since the last time they were taken, for sharing with other players.
    /// </summary>
    public List<BossReport> TakeReports()
    {
        // The list is copied and then cleared, so each report is handed out once.
        var reports = _outbox.ToList();
        _outbox.Clear();
        return reports;
    }

    /// <summary>
    /// Takes deaths other players saw. A time ahead of now is taken as now.
    /// </summary>
    public void Merge(IEnumerable<BossReport> reports)
    {
        // Reset in finally, so an exception in one report cannot leave sharing switched off.
        _merging = true;
        try
        {
            var now = DateTime.UtcNow;
            foreach (var report in reports)
            {
                // Without a known catalogue, any boss id passes this check. Such ids are not added
                // to the world boss set.
                if ((!IsWorldBoss(report.BossId) && _catalog.Known)
                    || report.Channel is < 1 or > MaxChannel
                    || report.Region.Length == 0)
                    continue;
                var killed = DateTimeOffset.FromUnixTimeSeconds(report.KilledAt).UtcDateTime;
                if (killed > now) killed = now;
                // Reports carry no name, so the id stands as the name. The kill time is also used
                // as the seen time.
                var seen = new BossTimer
                {
                    BossId = report.BossId,
                    BossName = report.BossId,
                    Region = report.Region,
                    Channel = report.Channel,
                    MapId = _catalog.MapOf(report.BossId) is { } own ? own : report.MapId,
                    SeenUtc = killed,
                    Killer = report.Killer,
                    KilledUtc = killed,
                    RespawnMinutes = _catalog.RespawnMinutes(report.BossId),
                    Shared = true,
                };
                // Marked Shared, so Upsert does not send it back out, and an existing local timer
                // for the same death stays local.
                Upsert(seen);

                // The other player saw the boss standing again.
                if (report.AliveAt is { } aliveAt)
                {
                    // Looked up after Upsert, so the standing time lands on whichever timer now
                    // holds this place, merged or new.
                    var timer = _timers.FirstOrDefault(each => each.BossId == report.BossId
                        && each.Region == report.Region && each.Channel == report.Channel);
                    if (timer is not null)
                    {
                        var reported = DateTimeOffset.FromUnixTimeSeconds(aliveAt).UtcDateTime;
                        // A standing time counts only if it is after the kill and newer than the
                        // one already known.
                        if (reported > timer.KilledUtc && reported > (timer.AliveUtc ?? DateTime.MinValue))
                        {
                            timer.AliveUtc = reported > now ? now : reported;
                            Save();
                        }
                    }
                }
            }
        }
        finally
        {
            _merging = false;
        }
    }

    /// <summary>
    /// Forgets deaths another player withdrew; a death more than two minutes apart
    /// from the same boss and channel is a different death, kept.
    /// </summary>
    public void Retract(IEnumerable<BossReport> reports)
    {
        var before = _timers.Count;
        foreach (var report in reports)
        {
            var killed = DateTimeOffset.FromUnixTimeSeconds(report.KilledAt).UtcDateTime;
            // Only Shared timers within 2 minutes either side of the reported kill are removed.
            // Timers seen locally or entered by hand stay.
            _timers.RemoveAll(timer => timer.Shared && timer.BossId == report.BossId
                && timer.Region == report.Region && timer.Channel == report.Channel
                && (timer.KilledUtc - killed).Duration() <= TimeSpan.FromMinutes(2));
        }
        if (_timers.Count != before) Save();
    }

    /// <summary>
    /// Every world boss stone currently known on this map: boss id by object id.
    /// </summary>
    public IReadOnlyDictionary<int, string> Stones => _stones;

    /// <summary>
    /// A stone's spot counts as in reach within 80% of the learned draw range, and never under 40.
    /// For example, a range of 150 gives 120, a range of 30 gives 40, and an unknown range gives
    /// 40.
    /// </summary>
    public double StoneCheckWithin => StoneRange is { } range
        ? Math.Max(StoneSeenWithin, range * 0.8)
        : StoneSeenWithin;

    /// <summary>
    /// Whether the client shows stones across the whole map rather than only near the character.
    /// </summary>
    public bool StonesMapWide { get; private set; }

    private readonly string? _stonesFile;

    /// <summary>How far from the character the client is known to show stones.</summary>
    public double? StoneRange { get; private set; }

    private void SaveStonesMapWide()
    {
        try
        {
            // The range wins over the map-wide flag, written with one decimal (152.34 becomes
            // "152.3") so the constructor can parse it back.
            if (_stonesFile is not null)
                File.WriteAllText(_stonesFile, StoneRange is { } range
                    ? "range:" + range.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    : StonesMapWide ? "map-wide" : "");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Whether a boss's stone is known anywhere on the current map.
    /// </summary>
    public bool StoneInView(string bossId) => _stones.ContainsValue(bossId);

    /// <summary>
    /// A boss counts as wild only if it has no summoner and is not on the player side.
    /// </summary>
    private static bool Wild(Entity boss) => boss.SummonerId is null && boss.Side != CombatSide.Player;

    /// <summary>
    /// Matches channel 0 while the channel is unknown, the same value NewTimer gives.
    /// </summary>
    private BossTimer? Here(string bossId) => _timers.FirstOrDefault(each =>
        each.BossId == bossId && each.Region == Region && each.Channel == (Channel ?? 0));

    /// <summary>
    /// Once a second: notes world bosses standing here, and marks a timer's stone as gone when the
    /// place it stood is in reach and no stone of that boss has been there for a while.
    /// </summary>
    private void CheckStones(DateTime time, World world)
    {
        // A map change restarts the settle clock and forgets stones that were missing on the old
        // map.
        if (world.MapId != _stoneMap)
        {
            _stoneMap = world.MapId;
            _onMapSince = time;
            _stoneMissing.Clear();
        }
        if (time < _nextStoneCheck)
            return;
        _nextStoneCheck = time.AddSeconds(1);

        // Repeats the gravestone branch's far-stone test on every stone still known, in case the
        // character walked away from it.
        if (!StonesMapWide && StoneRange is null && world.Self?.Position is { } self && self != default)
        {
            foreach (var stoneId in _stones.Keys)
            {
                if (world.Find(stoneId)?.Position is { } stoneAt
                    && Math.Sqrt(Math.Pow(stoneAt.X - self.X, 2) + Math.Pow(stoneAt.Z - self.Z, 2)) > StoneSeenFar)
                {
                    StonesMapWide = true;
                    SaveStonesMapWide();
                    break;
                }
            }
        }

        // Both the map and the monster must have been present for 3 seconds before a living,
        // not-fallen wild world boss counts as standing.
        if (time - _onMapSince >= StandingSettle && world.MapId is not null)
        {
            foreach (var entity in world.Entities.Values)
            {
                if (entity is { Kind: EntityKind.Monster, MonsterId: { } bossId } && entity.Health != 0
                    && !_fallen.Contains(entity.Id) && IsWorldBoss(bossId) && Wild(entity)
                    && time - entity.SpawnedAt >= StandingSettle)
                    Standing(bossId, entity.Name, time.ToUniversalTime(), world);
            }
        }

        Vector3? here = world.Self?.Position is { } position && position != default ? position : null;
        // Stone-gone checks need a boss channel, a known map, 10 seconds on it, and either a known
        // position or map-wide stones.
        if (!OnBossChannel || world.MapId is not { } map || time - _onMapSince < SettleOnMap
            || (here is null && !StonesMapWide))
            return;

        var standing = _stones.Values.ToHashSet();
        var checkUtc = time.ToUniversalTime();
        // Only timers for this map and place with a remembered stone spot, not currently alive,
        // and already inside their window are checked.
        foreach (var timer in _timers.Where(each => each.MapId == map && each.Region == Region
                     && each.Channel == Channel && each.StoneEast is not null && !each.Alive
                     && checkUtc >= each.WindowStartUtc))
        {
            var inReach = StonesMapWide
                || (here is { } point && Math.Sqrt(Math.Pow(timer.StoneEast!.Value - point.X, 2)
                    + Math.Pow(timer.StoneNorth!.Value - point.Z, 2)) <= StoneCheckWithin);
            // Out of reach, or a stone of that boss present anywhere on the map, resets the
            // missing clock.
            if (!inReach || standing.Contains(timer.BossId))
            {
                _stoneMissing.Remove(timer.BossId);
                continue;
            }
            if (!_stoneMissing.TryGetValue(timer.BossId, out var missingSince))
                _stoneMissing[timer.BossId] = missingSince = time;
            // The stone must stay missing for 5 seconds in a row. For example, first missed at t,
            // it is marked at the first check at or after t+5.
            if (time - missingSince < StoneMissingFor)
                continue;
            _stoneMissing.Remove(timer.BossId);
            var goneUtc = time.ToUniversalTime();
            timer.StoneGoneUtc = goneUtc;
            // AliveUtc is set equal to StoneGoneUtc, so a returning stone can recognise and undo
            // this mark.
            timer.AliveUtc = goneUtc;
            Share(timer);
            Save();
        }
    }

    /// <summary>A world boss is standing here: the timer notes it, or one is made for a kill nobody saw.</summary>
    private void Standing(string bossId, string? name, DateTime nowUtc, World world)
    {
        // Standing needs a boss channel and a known region; otherwise nothing is recorded.
        if (!OnBossChannel || Region.Length == 0)
            return;
        var timer = _timers.FirstOrDefault(each =>
            each.BossId == bossId && each.Region == Region && each.Channel == (Channel ?? 0));
        if (timer is null)
        {
            // A kill nobody saw is put 1.5 respawn times plus 1 second in the past. For example, a
            // 60 minute respawn gives 90 minutes and 1 second ago. KillUnknown keeps Share from
            // sending it.
            var unknown = NewTimer(bossId, name ?? bossId, nowUtc, "", world,
                nowUtc.AddMinutes(-_catalog.RespawnMinutes(bossId) * 1.5).AddSeconds(-1));
            unknown.KillUnknown = true;
            unknown.AliveUtc = nowUtc;
            _timers.Add(unknown);
            Save();
            return;
        }
        // A boss seen standing confirms the stone-gone mark. The flag is cleared, the standing
        // time refreshed, and nothing is shared again.
        if (timer.StoneGoneUtc is not null)
        {
            timer.StoneGoneUtc = null;
            timer.AliveUtc = nowUtc;
            Save();
            return;
        }
        // Repeated sightings within 30 seconds do not rewrite the file.
        if (timer.AliveUtc is { } last && nowUtc - last < AliveEvery)
            return;
        var wasDown = !timer.Alive;
        timer.AliveUtc = nowUtc;
        // Shared only on the change from down to standing.
        if (wasDown)
            Share(timer);
        Save();
    }

    private void Share(BossTimer timer)
    {
        // Not shared while merging, or for unseen kills, non-boss channels, regions outside
        // Regions (including empty), or manual entries.
        if (_merging || timer.KillUnknown || !IsBossChannel(timer.Region, timer.Channel)
            || !Regions.Contains(timer.Region) || timer.Killer == "（手動）")
            return;
        // An older queued report for the same place is replaced, so the outbox holds only the
        // newest state.
        _outbox.RemoveAll(report => report.BossId == timer.BossId && report.Region == timer.Region
            && report.Channel == timer.Channel);
        _outbox.Add(new BossReport(timer.BossId, timer.Region, timer.Channel,
            new DateTimeOffset(timer.KilledUtc).ToUnixTimeSeconds(), timer.Killer, timer.MapId,
            timer.Alive ? new DateTimeOffset(timer.AliveUtc!.Value).ToUnixTimeSeconds() : (long?)null));
    }

    /// <summary>Timers made just before the region was known take it now.</summary>
    private void FillRegion(DateTime nowUtc)
    {
        if (Region.Length == 0)
            return;
        // Only timers with no region seen within 20 seconds are fixed. Each is removed and
        // upserted again so it can merge with a timer already at the same place.
        foreach (var timer in _timers.Where(each => each.Region.Length == 0 && nowUtc - each.SeenUtc < LateChannel).ToList())
        {
            _timers.Remove(timer);
            timer.Region = Region;
            Upsert(timer);
        }
    }

    /// <summary>Timers made just before the channel was known take it now, or go when it is no boss channel.</summary>
    private void FillChannel(int channel, DateTime nowUtc)
    {
        // Channel 0 timers seen within the last 20 seconds are the ones made before the channel
        // arrived.
        var unplaced = _timers.Where(each => each.Channel == 0 && nowUtc - each.SeenUtc < LateChannel).ToList();
        if (!IsBossChannel(Region, channel))
        {
            foreach (var timer in unplaced)
                _timers.Remove(timer);
            if (unplaced.Count > 0)
                Save();
            return;
        }
        foreach (var timer in unplaced)
        {
            _timers.Remove(timer);
            timer.Channel = channel;
            timer.Instance ??= Instance;
            Upsert(timer);
        }
    }

    private void Upsert(BossTimer timer)
    {
        var existing = _timers.FirstOrDefault(each => each.BossId == timer.BossId
            && each.Region == timer.Region && each.Channel == timer.Channel);
        if (existing is not null)
        {
            // A new kill up to 2 minutes after the existing one, or any earlier kill, counts as
            // the same death. A kill before the last standing sight is also folded in. For
            // example, existing 10:00 with new 10:01 merges; new 11:30 merges only if the boss was
            // seen standing after 11:30, else it replaces.
            var sameDeath = timer.KilledUtc <= existing.KilledUtc + TimeSpan.FromMinutes(2);
            var beforeStanding = existing.AliveUtc is { } alive && timer.KilledUtc < alive;
            if (sameDeath || beforeStanding)
            {
                if (timer.SeenUtc > existing.SeenUtc)
                    existing.SeenUtc = timer.SeenUtc;
                if (existing.Killer.Length == 0)
                    existing.Killer = timer.Killer;
                // A local sighting of the same death turns a shared timer local once it has a
                // channel, and gives it an instance.
                if (!timer.Shared && existing.Shared && timer.Channel > 0)
                {
                    existing.Shared = false;
                    existing.Instance ??= timer.Instance;
                }
                Save();
                return;
            }
            _timers.Remove(existing);
        }
        _timers.Add(timer);
        // A new or replacing timer is shared only when it was seen locally.
        if (!timer.Shared)
            Share(timer);
        Save();
    }

    public static string? RegionOf(string instance)
    {
        var lower = instance.ToLowerInvariant();
        // Prefixes are tested in order on the lowercased text. For example, "Aurora-3" gives
        // "OCE"; with no match the result is null.
        foreach (var (prefix, region) in new[]
                 {
                     ("oce", "OCE"), ("aurora", "OCE"), ("sea", "SEA"), ("asia", "ASIA"), ("jp", "ASIA"),
                     ("na", "NA"), ("sun", "NA"), ("sa", "SA"), ("nova", "SA"), ("eu", "EU"), ("star", "EU"),
                 })
        {
            if (lower.StartsWith(prefix))
                return region;
        }
        return null;
    }

    /// <summary>
    /// Party region text maps through the same prefixes, and otherwise is just uppercased.
    /// </summary>
    private static string Normalise(string region) => RegionOf(region) ?? region.ToUpperInvariant();

    /// <summary>
    /// Without a known prefix, the leading letters become the region. For example, "abc12x" gives
    /// "ABC".
    /// </summary>
    public static string ServerRegion(string instance) =>
        RegionOf(instance) ?? new string(instance.TakeWhile(char.IsLetter).ToArray()).ToUpperInvariant();

    /// <summary>
    /// The empty region gets the unknown label, and an unlisted code is shown as it is.
    /// </summary>
    public static string RegionName(string region) =>
        region.Length == 0 ? "未知地區" : RegionNames.TryGetValue(region, out var name) ? name : region;

    /// <summary>
    /// Channel 0, meaning not yet known, is shown as "?".
    /// </summary>
    public static string PlaceName(BossTimer timer) =>
        $"{RegionName(timer.Region)}．頻道 {(timer.Channel > 0 ? timer.Channel.ToString() : "?")}";

    private void Load()
    {
        try
        {
            // A read or parse error leaves the timer list empty, since AddRange never runs.
            if (_file is not null && File.Exists(_file))
                _timers.AddRange(JsonSerializer.Deserialize<List<BossTimer>>(File.ReadAllText(_file)) ?? new List<BossTimer>());
        }
        catch (Exception)
        {
        }
        foreach (var timer in _timers)
        {
            // Saved "JP" timers become "ASIA", matching RegionOf, which maps the "jp" prefix to
            // ASIA.
            if (timer.Region == "JP")
                timer.Region = "ASIA";
            if (_catalog.Known)
            {
                timer.MapId ??= _catalog.MapOf(timer.BossId);
                timer.RespawnMinutes = _catalog.RespawnMinutes(timer.BossId);
            }
        }
        // With a catalogue, timers for bosses it does not call world bosses are dropped. The file
        // is only rewritten at the next Save.
        if (_catalog.Known)
            _timers.RemoveAll(timer => !_catalog.IsWorldBoss(timer.BossId));
    }

    private void Save()
    {
        if (_file is null)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to ".tmp" and then moving it over the file means a failed write leaves the
            // previous file in place.
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_timers));
            File.Move(_file + ".tmp", _file, true);
        }
        catch (Exception)
        {
        }
    }

    public static readonly TimeSpan Linger = TimeSpan.FromMinutes(15);
    /// <summary>
    /// How long after being seen a timer without a region or channel can still take one from
    /// FillRegion or FillChannel.
    /// </summary>
    private static readonly TimeSpan LateChannel = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Only timers in these regions are ever shared.
    /// </summary>
    public static readonly IReadOnlyList<string> Regions = ["ASIA", "SEA", "OCE", "NA", "EU", "SA"];
    private static readonly TimeSpan AliveEvery = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan StandingKept = TimeSpan.FromHours(2);
    private static readonly TimeSpan StandingSettle = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StoneMissingFor = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SettleOnMap = TimeSpan.FromSeconds(10);

    private static readonly Dictionary<string, string> RegionNames = new()
    {
        ["ASIA"] = "亞洲",
        ["SEA"] = "東南亞",
        ["OCE"] = "大洋洲",
        ["NA"] = "北美洲",
        ["EU"] = "歐洲",
        ["SA"] = "南美洲",
    };
}
