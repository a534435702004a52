/*
 * Follows PvP state from game events, works out which players are enemies, and keeps a JSON-saved
 * history of finished matches and of kills made outside a match. Consume is the only entry point:
 * each event updates the session state, match info, channel flags, enemy casts, recent attackers
 * and kill lists. A match update reaching state 5 calls Finish, which builds a record, appends it
 * to History and saves. Display code then polls EnemyNames, EnemyCasts, Attackers and the two
 * Take*Alert methods, several of which prune or mark shared dictionaries as they run, so the order
 * and timing of calls affects what they return. History is loaded once in the constructor and
 * written whole on each save.
 */
using System.Text.Json;

namespace Zenmelio.Game;

/// <summary>
/// PvP 狀態機與比賽記錄。
/// session 狀態 3 代表比賽中；回到 0 時清掉隊伍與比賽資訊。
/// </summary>
public sealed class PvpTracker
{
    public int State { get; private set; }

    public int Mode { get; private set; }

    /// <summary>
    /// -1 means the team is unknown. OurTeam falls back to this value when the roster does not
    /// resolve our own name.
    /// </summary>
    public int Team { get; private set; } = -1;

    /// <summary>
    /// Set only when the state actually changes, so repeated events with the same state do not
    /// restart the 0.5 s delay that TakeAcceptAlert waits for.
    /// </summary>
    public DateTime StateSince { get; private set; }

    public PvpMatchInfo? Match { get; private set; }

    /// <summary>
    /// Record of the current match once it has finished. A later PvpRewarded event fills in gold
    /// and tokens on this same object.
    /// </summary>
    public PvpRecord? Result { get; private set; }

    public PvpHistory History { get; }

    /// <summary>是否在競技頻道。</summary>
    public bool InPvpChannel { get; private set; }

    public int? Channel { get; private set; }

    public int? PvpChannel { get; private set; }

    /// <summary>是否該顯示情報：比賽中或在競技頻道都算。</summary>
    public bool Active => State == 3 || InPvpChannel;

    /// <summary>
    /// Newest first, capped at 30 entries in Consume, and cleared whenever membership of the PvP
    /// channel flips.
    /// </summary>
    public List<PvpKill> RecentKills { get; } = [];

    public static string ModeName(int mode) => mode switch
    {
        1 => "競技場 1v1",
        2 => "征服 1v1",
        3 => "競技場 3v3",
        5 => "征服 3v3",
        6 => "征服 5v5",
        _ => "PvP",
    };

    /// <summary>征服看積分，競技場看勝場。</summary>
    public static bool ByPoints(int mode) => mode == 2 || mode is 5 or 6;

    public PvpTracker(string? path)
    {
        _path = path;
        History = Load(_path);
    }

    private readonly string? _path;

    /// <summary>
    /// Cap shared by History.Matches and History.ChannelKills. When a list goes over it, the oldest
    /// entries at the front are removed.
    /// </summary>
    private const int Kept = 200;
    /// <summary>
    /// Instant casts get no removal from CastEnded, so they stay listed for this long and then
    /// EnemyCasts expires them.
    /// </summary>
    private static readonly TimeSpan InstantShown = TimeSpan.FromSeconds(2);

    private string? _self;

    /// <summary>
    /// Window used both for forgetting attackers and for deciding whether a hit counts as a new
    /// attack alert.
    /// </summary>
    private static readonly TimeSpan AttackRemembered = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reset on every state change, so the accept alert can fire once for each entry into state 2.
    /// </summary>
    private bool _alerted;

    public string? Self => _self;

    private readonly Dictionary<int, EnemyCast> _casts = [];

    private readonly Dictionary<int, DateTime> _attackers = [];

    private readonly Dictionary<int, DateTime> _attackAlerted = [];

    /// <summary>
    /// Kills seen while state is 3. They are copied into the record by Finish and cleared when
    /// state 3 is entered again.
    /// </summary>
    private readonly List<PvpKill> _matchKills = [];

    public void Consume(GameEvent gameEvent, World world)
    {
        // Keeps the last known own name, because world.Self may be missing for some events.
        var self = world.Self?.Name;
        if (self is not null) _self = self;

        switch (gameEvent)
        {
            case PvpSessionChanged change:
                if (change.State != State)
                {
                    _alerted = false;
                    StateSince = change.Time;
                    if (change.State == 3) _matchKills.Clear();
                }
                State = change.State;
                // Mode 0 and negative teams mean the value was not sent, so the previous value is
                // kept.
                if (change.Mode != 0) Mode = change.Mode;
                if (change.Team >= 0) Team = change.Team;
                if (change.State == 0)
                {
                    Team = -1;
                    Match = null;
                }
                break;

            case PvpMatchUpdated updated:
                var next = updated.Match;
                if (next is not null)
                {
                    // A different match id drops the old Result, so a reward for the new match is
                    // not written onto the previous record.
                    if (Match?.MatchId != next.MatchId) Result = null;
                    Match = next;
                    Mode = next.Mode;
                    // Finishes once per match id. After Finish, Result.MatchId equals this match's
                    // id, so repeated state-5 updates add no duplicate records.
                    if (next.State == 5 && Result?.MatchId != next.MatchId)
                        Finish(next, updated.Time);
                }
                else
                {
                    Match = null;
                    Result = null;
                }
                break;

            case PvpRewarded reward:
                if (Result is { } record)
                {
                    record.Gold = reward.Gold;
                    record.Tokens = reward.Tokens;
                    Save();
                }
                break;

            case ChannelListed list:
                Channel = list.Channel;
                PvpChannel = list.PvpChannel;
                // True only when both channels are known and equal. For example, Channel 4 and
                // PvpChannel 4 give true, while a null PvpChannel gives false.
                var inPvp = list.PvpChannel is { } pvp && list.Channel == pvp;
                if (inPvp != InPvpChannel)
                    RecentKills.Clear();
                InPvpChannel = inPvp;
                break;

            // 加入競技頻道時只會收到旗標，不一定有頻道清單。
            case PvpChannelFlagged:
                // Skipped during a match. Otherwise it mirrors what ChannelListed does when it
                // detects entry into the channel.
                if (!InPvpChannel && State != 3)
                {
                    InPvpChannel = true;
                    RecentKills.Clear();
                }
                break;

            // 換場景時離開競技頻道，施法與攻擊記錄一併清掉。
            case MapEntered:
                InPvpChannel = false;
                _casts.Clear();
                _attackers.Clear();
                break;

            case CastStarted started:
                if (!Active) break;
                var caster = world.Find(started.CasterId);
                if (caster is null || !IsEnemy(caster, world)) break;
                // Keyed by caster, so a new cast replaces that caster's earlier entry. The end
                // time is computed like this: CastSeconds 1.5 started at t ends at t+1.5 s, and
                // CastSeconds 0 ends at t+2 s and is marked instant.
                _casts[started.CasterId] = new EnemyCast(
                    started.CasterId,
                    caster.Name ?? "玩家",
                    caster.Archetype,
                    started.SkillId,
                    started.Time,
                    started.Time + (started.CastSeconds > 0
                        ? TimeSpan.FromSeconds(started.CastSeconds)
                        : InstantShown),
                    started.CastSeconds <= 0);
                break;

            case CastEnded ended:
                // Instant entries are left in place for EnemyCasts to expire by time.
                if (_casts.TryGetValue(ended.CasterId, out var cast) && !cast.Instant)
                    _casts.Remove(ended.CasterId);
                break;

            case DamageDealt dealt:
                // Only damage above zero that lands on our own entity is recorded, stamped with
                // the hit time.
                if (!Active || dealt.Amount <= 0 || !(world.Find(dealt.TargetId)?.IsSelf ?? false))
                    break;
                var attacker = Attacker(dealt.AttackerId, world);
                if (attacker is not null && IsEnemy(attacker, world))
                    _attackers[attacker.Id] = dealt.Time;
                break;

            case Died died when Active:
                var target = world.Find(died.TargetId);
                if (target is not null && target.Kind == EntityKind.Player)
                {
                    var killer = Attacker(died.KillerId, world);
                    if (killer is not null && killer.Kind == EntityKind.Player)
                    {
                        var kill = new PvpKill(
                            died.Time,
                            killer.Name ?? "玩家",
                            target.Name ?? "玩家",
                            died.SkillId,
                            killer.IsSelf,
                            target.IsSelf,
                            InPvpChannel);
                        RecentKills.Insert(0, kill);
                        if (RecentKills.Count > 30)
                            RecentKills.RemoveAt(RecentKills.Count - 1);

                        // During a match every player kill goes into the match list. Outside a
                        // match, only kills whose Mine flag is set go into the saved history.
                        if (State == 3)
                            _matchKills.Add(kill);
                        else if (kill.Mine)
                        {
                            // 不在比賽時的擊倒另外記錄，不進比賽戰績。
                            History.ChannelKills.Add(kill);
                            if (History.ChannelKills.Count > Kept)
                                History.ChannelKills.RemoveRange(0, History.ChannelKills.Count - Kept);
                            Save();
                        }
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Resolves a summon to its summoner, and falls back to the summon itself when the summoner is
    /// not found in the world.
    /// </summary>
    private static Entity? Attacker(int id, World world)
    {
        var entity = world.Find(id);
        // 召喚物的攻擊算在召喚者頭上。
        return entity?.SummonerId is { } owner ? world.Find(owner) ?? entity : entity;
    }

    public bool IsEnemy(Entity entity, World world)
    {
        // Only other players can be enemies. A player without a name is treated as an enemy
        // whenever the roster path below does not decide the case.
        if (entity.Kind != EntityKind.Player || entity.IsSelf) return false;
        var name = entity.Name;

        if (State == 3 && Match is { } match && name is not null)
        {
            // 比賽中以伺服器給的名單為準。
            var team = OurTeam(_self);
            if (team >= 0)
            {
                // Team 1 means we are in TeamB. A player on the opposing roster is an enemy. A
                // player on neither roster also counts as an enemy unless they are in our party.
                var ours = team == 1 ? match.TeamB : match.TeamA;
                var theirs = team == 1 ? match.TeamA : match.TeamB;
                return theirs.Contains(name) || (!ours.Contains(name) && !InParty(name, world));
            }
        }

        // 沒有比賽名單時，隊伍以外的玩家都算敵人。
        return name is null || !InParty(name, world);
    }

    private static bool InParty(string name, World world) =>
        world.Party is { } party && party.Members.Any(member => member.Name == name);

    /// <summary>敵方玩家名字，供名牌標示。</summary>
    public HashSet<string> EnemyNames(World world)
    {
        var names = new HashSet<string>();

        // Adds the opposing roster even when those players are not present as entities, then adds
        // any visible entity that IsEnemy accepts.
        if (State == 3 && Match is { } match && OurTeam(_self) is var team && team >= 0)
            foreach (var name in team == 1 ? match.TeamA : match.TeamB)
                names.Add(name);

        if (Active)
            foreach (var entity in world.Entities.Values)
            {
                var name = entity.Name;
                if (name is not null && IsEnemy(entity, world))
                    names.Add(name);
            }

        return names;
    }

    public List<EnemyCast> EnemyCasts(DateTime now)
    {
        // Drops casts that ended more than 0.5 s ago. For example, a cast with Ends at 10.0 s is
        // kept at 10.4 s and removed at 10.6 s. The rest are returned newest first.
        foreach (var id in _casts.Where(entry => entry.Value.Ends < now - TimeSpan.FromSeconds(0.5)).Select(entry => entry.Key).ToList())
            _casts.Remove(id);
        return _casts.Values.OrderByDescending(cast => cast.Started).ToList();
    }

    /// <summary>最近打過我的玩家。</summary>
    public IReadOnlyDictionary<int, DateTime> Attackers(DateTime now)
    {
        // Prunes attackers last seen more than 10 s ago and returns the live dictionary itself, so
        // callers see later changes to it.
        foreach (var id in _attackers.Where(entry => now - entry.Value > AttackRemembered).Select(entry => entry.Key).ToList())
            _attackers.Remove(id);
        return _attackers;
    }

    /// <summary>剛被新的敵人攻擊，要響一次警示。同一個人每個視窗只響一次。</summary>
    public int? TakeAttackAlert(DateTime now)
    {
        int? newAttacker = null;
        foreach (var (id, time) in _attackers)
        {
            // Only hits from the last 2 s are considered. A hit counts as new if the attacker was
            // never recorded or its previous recorded hit is at least 10 s older. For example,
            // hits at 0 s and 8 s give one alert, while hits at 0 s and 12 s give two.
            if (now - time > TimeSpan.FromSeconds(2)) continue;
            // 依 attackerId 去重，超過警示視窗就算新的攻擊。
            var isNew = !_attackAlerted.TryGetValue(id, out var last) || time - last >= AttackRemembered;
            _attackAlerted[id] = time;
            // At most one id is returned per call, but every recent attacker's time is recorded.
            if (isNew) newAttacker ??= id;
        }
        return newAttacker;
    }

    public bool TakeAcceptAlert(DateTime now)
    {
        // Returns true once per entry into state 2, and only after the state has lasted at least
        // 0.5 s.
        if (State != 2 || _alerted || now - StateSince < TimeSpan.FromSeconds(0.5)) return false;
        _alerted = true;
        return true;
    }

    /// <summary>
    /// Gives 0 if our name is on roster A and 1 if it is on roster B. Otherwise it returns the
    /// session's Team, which may be -1.
    /// </summary>
    public int OurTeam(string? self)
    {
        if (Match is not null && self is not null)
        {
            if (Match.TeamA.Contains(self)) return 0;
            if (Match.TeamB.Contains(self)) return 1;
        }
        return Team;
    }

    private void Finish(PvpMatchInfo match, DateTime time)
    {
        var team = OurTeam(_self);
        // Conquest modes compare points and arena modes compare rounds. With an unknown team (-1),
        // scores are read as if we were team A.
        var byPoints = ByPoints(match.Mode);
        var scoreA = byPoints ? match.ScoreA : match.RoundsA;
        var scoreB = byPoints ? match.ScoreB : match.RoundsB;
        var ours = team == 1 ? scoreB : scoreA;
        var theirs = team == 1 ? scoreA : scoreB;

        Result = new PvpRecord
        {
            Ended = time,
            MatchId = match.MatchId,
            Mode = match.Mode,
            Ours = ours,
            Theirs = theirs,
            Won = team >= 0 && ours != theirs ? ours > theirs : null,
            Self = _self ?? "",
            OurTeam = (team == 1 ? match.TeamB : match.TeamA).ToList(),
            Stats = match.Stats.ToList(),
            Kills = _matchKills.ToList(),
        };

        History.Matches.Add(Result);
        if (History.Matches.Count > Kept)
            History.Matches.RemoveRange(0, History.Matches.Count - Kept);
        Save();
    }

    private static PvpHistory Load(string? path)
    {
        try
        {
            // A null path, a missing file, unreadable JSON or a null result all yield an empty
            // history.
            if (path is not null && File.Exists(path))
                return JsonSerializer.Deserialize<PvpHistory>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception)
        {
            // 壞掉的檔案不影響輔助程式啟動。
        }
        return new();
    }

    private void Save()
    {
        if (_path is null) return;
        try
        {
            // Creates the target folder first, so the first save into a new location can succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(History));
        }
        catch (Exception)
        {
            // 寫不進去也不影響當場顯示。
        }
    }
}
