/*
 * Turns a stream of captured network events into a running model of one game connection, plus a
 * list of higher-level game events. Apply is the single entry point. FollowConnection first
 * decides whether the event belongs to the followed connection; on a handover it resets all state
 * and replays any remembered snapshot. SweepOldMap then retires stale players after a map switch,
 * and the event is sent to spawn, sync, RPC or ownership handling. Entities live in one dictionary
 * keyed by object id, and players removed by a map change wait in a second one until they are seen
 * again or the next sweep. Each change is appended to the caller's output list rather than
 * returned.
 */
using Zenmelio.Capture;
using Zenmelio.Protocol;

namespace Zenmelio.Game;

/// <summary>
/// The client's best model of the shared world: every entity the server has told this client
/// about, with position, team, health and owner.
/// </summary>
public sealed class World
{
    /// <summary>
    /// Live entities keyed by network object id. Spawns overwrite entries and despawns and sweeps
    /// remove them. Ensure creates an entry the first time a sync, RPC or party row mentions an id.
    /// </summary>
    private readonly Dictionary<int, Entity> _entities = new();
    /// <summary>
    /// Time of the latest inbound event for each connection name, recorded even for connections
    /// that are not followed, so FollowConnection can tell how long the followed connection has
    /// been silent.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastInbound = new();
    // Players swept with the old map, restored if they are seen again.
    private readonly Dictionary<int, Entity> _swept = new();

    /// <summary>
    /// How long the followed connection must be silent before inbound traffic on another connection
    /// may take over; an Authenticated event skips this wait.
    /// </summary>
    private static readonly TimeSpan ConnectionTakeover = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Delay between a map switch and the sweep of old-map players; the sweep runs from Apply on
    /// the first event that arrives at least this long after the switch.
    /// </summary>
    private static readonly TimeSpan SweepAfter = TimeSpan.FromSeconds(3);

    /// <summary>Which game server the client is currently connected to.</summary>
    public string? Connection { get; private set; }

    /// <summary>Our character's scene identity, assigned by Authenticated.</summary>
    private int? _clientId;

    /// <summary>
    /// Last map id taken from TraverseActive, or from our own party row while none is known;
    /// cleared on handover. Whether it is null decides how the next TraverseActive is judged.
    /// </summary>
    private int? _mapId;
    /// <summary>
    /// Time of the event that started the followed connection, used to ignore a first map
    /// confirmation that arrives within five seconds of connecting.
    /// </summary>
    private DateTime _connectedAt;
    /// <summary>
    /// Set by a map switch and cleared when the sweep runs or the connection changes.
    /// </summary>
    private bool _sweepPending;

    public int? MapId => _mapId;

    /// <summary>
    /// A read-only view over the live dictionary, so callers see later changes without taking a
    /// copy.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, Entity> Entities => _entities;
    /// <summary>
    /// Set only by MarkSelf; cleared on handover or when its entity despawns.
    /// </summary>
    public Entity? Self { get; private set; }

    /// <summary>The party we are in.</summary>
    public PartyInfo? Party => _party;
    /// <summary>
    /// Replaced as a whole by OnParty or Recall, never edited in place.
    /// </summary>
    private PartyInfo? _party;

    /// <summary>Our own account id.</summary>
    public string? SelfPlayerId { get; private set; }

    /// <summary>
    /// Looks only in the live dictionary; a swept entity is neither found nor restored here.
    /// </summary>
    public Entity? Find(int id)
    {
        return _entities.GetValueOrDefault(id);
    }

    /// <summary>
    /// Applies one packet and reports what changed.
    /// </summary>
    public void Apply(NetEvent netEvent, List<GameEvent> output)
    {
        // An event on a connection that is not followed and cannot take over is dropped before any
        // state changes.
        if (!FollowConnection(netEvent, output))
        {
            return;
        }
        // The sweep runs before the event is handled, so an event that mentions a player swept a
        // moment ago restores it from the swept set straight away through Ensure or Known.
        SweepOldMap(netEvent.Time, output);
        switch (netEvent)
        {
            case Authenticated auth:
                // Stored so that later player spawns owned by this id are marked as our own
                // character; player spawns handled before this event are not marked by this path.
                _clientId = auth.ClientId;
                break;
            case ObjectSpawned spawn:
                OnSpawn(spawn, output);
                break;
            case ObjectDespawned despawn:
                // Only an entity in the live dictionary produces EntityLeft; a despawn for an
                // unknown or swept id is ignored.
                if (_entities.Remove(despawn.ObjectId, out var gone))
                {
                    // Clearing Self stops it pointing at an entity that is no longer in the
                    // dictionary.
                    if (gone == Self)
                    {
                        Self = null;
                    }

                    output.Add(new EntityLeft(despawn.Time, gone));
                }
                break;
            case SyncChanged sync:
                // Live sync changes announce name and rank changes; initial values applied during
                // a spawn do not.
                OnSync(sync.Time, sync.Value, output, announce: true);
                break;
            case RpcCalled rpc:
                OnRpc(rpc, output);
                break;
            case OwnershipChanged owner:
                // An ownership change for an unknown id is dropped rather than creating an entity.
                if (_entities.TryGetValue(owner.ObjectId, out var entity))
                {
                    entity.Owner = owner.Owner;
                }
                break;
        }
    }

    /// <summary>
    /// Follows the live connection.
    ///
    /// Handing over means discarding everything: the old world describes a server that is no
    /// longer there. Outbound traffic never moves the connection; an inbound authentication
    /// takes over at once, other inbound traffic only after the current connection has gone quiet.
    /// </summary>
    private bool FollowConnection(NetEvent netEvent, List<GameEvent> output)
    {
        // Recorded before the connection check, so activity on connections that are not followed
        // is tracked too; the takeover test below reads only the followed connection's time.
        if (netEvent.Direction == Direction.Inbound)
        {
            _lastInbound[netEvent.Connection] = netEvent.Time;
        }
        // Events on the followed connection pass through in both directions.
        if (netEvent.Connection == Connection)
        {
            return true;
        }
        // Worked example: the followed connection A last received at t=10. Inbound
        // non-authentication traffic on B at t=12 is dropped, and at t=13.5 it takes over because
        // 3.5s is more than 3s. Outbound traffic on B never takes over. While no connection is
        // followed, the first inbound event of any kind does.
        if (!(netEvent.Direction == Direction.Inbound
            && (netEvent is Authenticated || Connection == null
                || netEvent.Time - _lastInbound.GetValueOrDefault(Connection) > ConnectionTakeover)))
        {
            return false;
        }
        Connection = netEvent.Connection;
        // Entities, swept players, identity and map are reset so that the new connection starts
        // from an empty world.
        _entities.Clear();
        _sweepPending = false;
        _swept.Clear();
        Self = null;
        _clientId = null;
        _mapId = null;
        _connectedAt = netEvent.Time;
        // MapEntered is emitted before any recall, so listeners see the new connection before the
        // EntityUpdated events of restored entities.
        output.Add(new MapEntered(netEvent.Time, netEvent.Connection));

        // A snapshot saved for this same connection picks up where it stopped.
        if (_remembered is { } remembered && remembered.Connection == netEvent.Connection)
        {
            Recall(remembered, netEvent.Time, output);
        }
        // The snapshot is used at most once: it is dropped on every handover, whether or not its
        // connection matched.
        _remembered = null;
        return true;
    }

    /// <summary>
    /// Captures what the connection had built up, for the next login of the same account to pick
    /// up where it stopped.
    /// </summary>
    public WorldMemory? Export(DateTime now)
    {
        // Returns null while no connection is followed. Only players and monsters are saved, and
        // only their identity and static fields; position, health, mana and facing are not.
        return Connection == null ? null : new WorldMemory
        {
            Connection = Connection,
            Saved = now,
            ClientId = _clientId,
            SelfId = Self?.Id,
            Entities = _entities.Values.Where(static entity => entity.Kind is EntityKind.Player or EntityKind.Monster).Select(static entity => new WorldMemory.EntityEntry
            {
                Id = entity.Id, Kind = entity.Kind, Name = entity.Name, MonsterId = entity.MonsterId,
                Level = entity.Level, Rank = entity.Rank, Side = entity.Side, Archetype = entity.Archetype,
                Owner = entity.Owner, SummonerId = entity.SummonerId, PartyId = entity.PartyId,
                GuildName = entity.GuildName, MaxHealth = entity.MaxHealth, MaxMana = entity.MaxMana,
            }).ToList(),
            Party = _party == null ? null : new WorldMemory.PartyEntry
            {
                PartyId = _party.PartyId, LeaderId = _party.LeaderId, Members = _party.Members.ToList(),
            },
        };
    }

    /// <summary>
    /// Holds a saved snapshot until the next login offers a connection to recover.
    /// </summary>
    public void Remember(WorldMemory memory)
    {
        // The snapshot is only held here; it takes effect at the next handover to a connection
        // whose name equals the snapshot's.
        _remembered = memory;
    }

    private WorldMemory? _remembered;

    /// <summary>
    /// Fills in what is already known — identity, the entities, the client's own character, the party.
    /// </summary>
    private void Recall(WorldMemory memory, DateTime time, List<GameEvent> output)
    {
        // Restoring the id lets player spawns that follow be matched to our character without a
        // new Authenticated event.
        _clientId = memory.ClientId;
        foreach (var saved in memory.Entities)
        {
            // Ensure reuses a live or swept entity if one exists and stamps LastSeen with the
            // recall time; the saved fields then overwrite it.
            var entity = Ensure(saved.Id, time);
            entity.Kind = saved.Kind;
            entity.Name = saved.Name;
            entity.MonsterId = saved.MonsterId;
            entity.Level = saved.Level;
            entity.Rank = saved.Rank;
            entity.Side = saved.Side;
            entity.Archetype = saved.Archetype;
            entity.Owner = saved.Owner;
            entity.SummonerId = saved.SummonerId;
            entity.PartyId = saved.PartyId;
            entity.GuildName = saved.GuildName;
            entity.MaxHealth = saved.MaxHealth;
            entity.MaxMana = saved.MaxMana;
            output.Add(new EntityUpdated(time, entity));
        }
        // Self is restored only if its id was among the saved players and monsters.
        if (memory.SelfId is { } selfId && _entities.TryGetValue(selfId, out var self))
        {
            MarkSelf(self, time, output);
        }
        if (memory.Party is { } party)
        {
            _party = new PartyInfo(party.PartyId, party.LeaderId, party.Members);
            output.Add(new PartyUpdated(time, _party));
        }
    }

    /// <summary>
    /// An entity the client already knows — live, or swept with the old map, in which case it is
    /// restored.
    /// </summary>
    private bool Known(int id, out Entity entity)
    {
        // Unlike Ensure, this never creates an entity, so callers can ignore traffic about objects
        // the client has never seen.
        if (_entities.TryGetValue(id, out entity!))
        {
            return true;
        }
        if (!_swept.Remove(id, out entity!))
        {
            return false;
        }
        // A restored entity keeps its old fields and LastSeen; the caller updates whatever it
        // needs.
        _entities[id] = entity;
        return true;
    }

    private Entity Ensure(int id, DateTime time)
    {
        if (!_entities.TryGetValue(id, out var entity))
        {
            // Checks the swept set before creating a blank entity, so a swept player who reappears
            // through a sync keeps its name and other fields.
            _entities[id] = entity = _swept.Remove(id, out var swept) ? swept : new Entity(id);
        }

        // Every touch through Ensure counts as a sighting, and that is what keeps a player from
        // being swept.
        entity.LastSeen = time;
        return entity;
    }

    private static EntityKind KindOfPrefab(string? prefab)
    {
        // Used only for spawns without a scene id; any prefab name not listed maps to Unknown,
        // which a later sync or RPC behaviour name can still refine.
        return prefab switch
        {
            "Player" => EntityKind.Player,
            "PlayerClone" => EntityKind.Clone,
            "Monster" => EntityKind.Monster,
            "LootDrop" => EntityKind.Loot,
            "SkillInstance" => EntityKind.SkillObject,
            "BossGravestone" => EntityKind.Gravestone,
            _ => EntityKind.Unknown,
        };
    }

    private static EntityKind KindOfBehaviour(string? behaviour)
    {
        // Called only while an entity's kind is still Unknown, so it never replaces a kind set
        // from the prefab.
        return behaviour switch
        {
            "PlayerController" or "PlayerSave" => EntityKind.Player,
            "MonsterController" => EntityKind.Monster,
            "LootDrop" => EntityKind.Loot,
            "BossGraveStone" => EntityKind.Gravestone,
            "SkillInstance" => EntityKind.SkillObject,
            _ => EntityKind.Unknown,
        };
    }

    // The instant the last map switch was seen.
    private DateTime _switchedAt;
    public DateTime SwitchedAt => _switchedAt;

    /// <summary>
    /// Once a map switch is pending and enough time has passed since it, removes the players
    /// left over from the old map that have not been seen since the switch.
    /// </summary>
    private void SweepOldMap(DateTime time, List<GameEvent> output)
    {
        // Worked example: with a switch at t=20, events at t=21 and t=22.9 leave the sweep
        // pending, and the first event at t=23 or later runs it.
        if (!_sweepPending || time - _switchedAt < SweepAfter)
        {
            return;
        }
        _sweepPending = false;
        // Players swept at the previous switch who were never seen again are dropped for good
        // here.
        _swept.Clear();
        // Worked example: a switch at t=20 gives before=19. A player spawned at 15 and last seen
        // at 18 is swept; one spawned at 19.5, or seen at 20 or later, stays. Only players and
        // clones are swept; monsters and other kinds remain until they despawn.
        var before = _switchedAt - TimeSpan.FromSeconds(1);
        // The list is materialised with ToList because the loop removes entries from the
        // dictionary it filters.
        foreach (var entity in _entities.Values
            .Where(entity => entity.Kind is EntityKind.Player or EntityKind.Clone
                && entity.SpawnedAt < before && entity.LastSeen < _switchedAt)
            .ToList())
        {
            _entities.Remove(entity.Id);
            // Remembered, not dropped, so a later sighting can restore it.
            _swept[entity.Id] = entity;
            output.Add(new EntityLeft(time, entity));
        }
    }

    private void OnSpawn(ObjectSpawned spawned, List<GameEvent> output)
    {
        // A spawn always builds a fresh entity, replacing any live one with the same id without
        // looking in the swept set.
        var entity = new Entity(spawned.ObjectId)
        {
            Kind = spawned.SceneId != null ? EntityKind.SceneObject : KindOfPrefab(spawned.Prefab?.Name),
            Owner = spawned.Owner,
            LastSeen = spawned.Time,
            // When this connection learned of it.
            SpawnedAt = spawned.Time,
            Position = spawned.Position,
        };
        // Stored before the initial values are applied so that OnSync, which finds entities
        // through Ensure, writes into this object.
        _entities[spawned.ObjectId] = entity;
        foreach (var initial in spawned.InitialValues)
        {
            // announce is false, so a spawn yields a single EntityUpdated at the end instead of
            // one for each initial name or rank value.
            OnSync(spawned.Time, initial, output, announce: false);
        }

        // Needs _clientId from an earlier Authenticated event or a recall; the kind comes from the
        // prefab or from initial values that filled in an Unknown kind.
        if (entity.Kind == EntityKind.Player && _clientId is { } clientId && spawned.Owner == clientId)
        {
            MarkSelf(entity, spawned.Time, output);
        }

        output.Add(new EntityUpdated(spawned.Time, entity));
    }

    /// <summary>
    /// Does nothing for the current Self; when switching to another entity, it clears the flag on
    /// the previous one first.
    /// </summary>
    private void MarkSelf(Entity entity, DateTime time, List<GameEvent> output)
    {
        if (Self == entity)
        {
            return;
        }

        if (Self != null)
        {
            Self.IsSelf = false;
        }

        Self = entity;
        entity.IsSelf = true;
        if (entity.Kind == EntityKind.Unknown)
        {
            entity.Kind = EntityKind.Player;
        }

        // Reported even while the entity's name is still null.
        output.Add(new SelfIdentified(time, entity.Id, entity.Name));
    }

    private void OnSync(DateTime time, SyncValue value, List<GameEvent> output, bool announce)
    {
        // A null value is applied only when it is marked complete, which is how a guild name or
        // summoner gets cleared; a partial null update is skipped before any entity is created.
        if (value.Value == null && !value.Complete)
        {
            return;
        }

        var entity = Ensure(value.ObjectId, time);
        // The behaviour name only fills in an Unknown kind; the monster data, loot and gravestone
        // records below set their kind outright.
        if (entity.Kind == EntityKind.Unknown)
        {
            entity.Kind = KindOfBehaviour(value.Behaviour);
        }

        // Saved for the announce check at the end.
        var beforeName = entity.Name;
        var beforeRank = entity.Rank;
        switch (value.Behaviour, value.Field?.Name)
        {
            // A missing or empty display name leaves the previous name in place.
            case ("PlayerController", "VisualData") when value.Value is Record visual:
                if (visual["Appearance"] is Record appearance)
                {
                    var name = appearance["DisplayName"] as string;
                    if (!string.IsNullOrEmpty(name))
                    {
                        entity.Name = name;
                    }

                    if (appearance["Archetype"] is int visualArchetype)
                    {
                        entity.Archetype = visualArchetype;
                    }
                }

                break;
            case ("PlayerController", "Archetype") when value.Value is int archetype:
                entity.Archetype = archetype;
                break;
            case ("PlayerController", "PartyId") when value.Value is int party:
                entity.PartyId = party;
                break;
            case ("PlayerController", "GuildName"):
                // Set, or cleared when the player leaves their guild.
                entity.GuildName = value.Value as string;
                break;
            case ("MonsterController", "Data") when value.Value is Record data:
                entity.Kind = EntityKind.Monster;
                if (data["Id"] is string monsterId)
                {
                    entity.MonsterId = monsterId;
                }

                if (data["Level"] is int level)
                {
                    entity.Level = level;
                }

                if (data["Rank"] is int rank)
                {
                    // Rank and team arrive as int and are narrowed through byte before becoming
                    // enum values.
                    entity.Rank = (MonsterRank)(byte)rank;
                }

                if (data["Team"] is int team)
                {
                    entity.Side = (CombatSide)(byte)team;
                }

                break;
            case ("HealthComponent", "healthSync") when value.Value is int health:
                entity.Health = health;
                break;
            case ("HealthComponent", "maxHealthSync") when value.Value is int maxHealth:
                entity.MaxHealth = maxHealth;
                break;
            case ("HealthComponent", "barrierSync") when value.Value is int barrier:
                entity.Barrier = barrier;
                break;
            case ("SkillsComponent", "manaSync") when value.Value is int mana:
                entity.Mana = mana;
                break;
            case ("SkillsComponent", "maxManaSync") when value.Value is int maxMana:
                entity.MaxMana = maxMana;
                break;
            case ("StatusComponent", "Level") when value.Value is int statusLevel:
                entity.Level = statusLevel;
                break;
            case ("LootDrop", "Lock") when value.Value is Record lootLock:
                // An empty player id is stored as null. The Dto case below reads these lock
                // fields, so a lock applied before the Dto shows in LootDropped, and one that
                // arrives later does not.
                entity.LootOwner = lootLock["PlayerId"] as string is { Length: > 0 } playerId ? playerId : null;
                entity.LootParty = AsInt(lootLock["PartyId"]);
                break;
            case ("LootDrop", "Dto") when value.Value is Record dto:
                entity.Kind = EntityKind.Loot;
                // Missing fields default to an empty name, rarity 0, chance 0.0 and loot type 0.
                output.Add(new LootDropped(time, value.ObjectId,
                    dto["DisplayName"] as string ?? "",
                    dto["SpriteId"] as string,
                    (LootRarity)(byte)(AsInt(dto["Rarity"]) ?? 0),
                    AsDouble(dto["LootChance"]) ?? 0.0,
                    AsInt(dto["LootType"]) ?? 0,
                    entity.LootOwner, entity.LootParty));
                break;
            // Only a true value raises the event; false is ignored.
            case ("CombatComponent", "PvpChannel") when value.Value is true:
                output.Add(new PvpChannelFlagged(time));
                break;
            // Any field of this behaviour counts if it holds a record with a string BossId; the
            // boss name falls back to that id and the killer to an empty string.
            case ("BossGraveStone", _) when value.Value is Record grave:
                if (grave["BossId"] is string bossId)
                {
                    entity.Kind = EntityKind.Gravestone;
                    output.Add(new GravestoneSeen(time, value.ObjectId, bossId,
                        grave["BossName"] as string ?? bossId,
                        grave["KillerName"] as string ?? "",
                        // The kill time may come in seconds or milliseconds; ServerTime reads both.
                        ServerTime(AsDouble(grave["KillTime"])) ?? time.ToUniversalTime(),
                        AsDouble(grave["KillTime"])));
                }
                break;
            // Speeds sent as int, long, float or double are all accepted through AsDouble.
            case ("MoveComponent", "MoveSpeed") when AsDouble(value.Value) is { } speed:
                entity.MoveSpeed = speed;
                break;
            case ("StatusComponent", "JobLevel") when value.Value is int jobLevel:
                entity.JobLevel = jobLevel;
                break;
            case ("SummoningComponent", "SummonerSync"):
                // Any value other than an object reference, including a complete null, clears the
                // summoner.
                entity.SummonerId = value.Value is ObjectRef summoner ? summoner.ObjectId : null;
                break;
        }

        // A new name or rank is announced.
        if (announce && (entity.Name != beforeName || entity.Rank != beforeRank))
        {
            // Health, mana, levels and other fields change silently; only a name or rank change
            // yields an event here, and never during a spawn.
            output.Add(new EntityUpdated(time, entity));
        }
    }

    private static void Move(Entity entity, byte[] data, DateTime time)
    {
        // The known position, or a NaN vector when there is none, is the base the reader starts
        // from; a null result leaves the entity untouched.
        var estimate = TransformUpdate.Read(data, entity.Position ?? new System.Numerics.Vector3(float.NaN, float.NaN, float.NaN));
        if (estimate == null)
        {
            return;
        }

        // A position with readable X and Z is taken as it is.
        if (!float.IsNaN(estimate.Value.Position.X) && !float.IsNaN(estimate.Value.Position.Z))
        {
            entity.Position = estimate.Value.Position;
        }
        else if (estimate.Value.Yaw is not null || estimate.Value.Child)
        {
            // A turn or attachment update carries its position without a full translation.
            entity.Position = estimate.Value.Position;
        }

        if (estimate.Value.Yaw is { } yaw)
        {
            entity.Facing = yaw;
        }

        // Any decoded transform counts as a sighting, so players who keep moving are not swept.
        entity.LastSeen = time;
    }

    private void OnRpc(RpcCalled rpc, List<GameEvent> output)
    {
        // Calls that the protocol layer could not resolve to a named RPC are ignored.
        if (rpc.Rpc == null)
        {
            return;
        }

        // Transform calls are handled before Ensure and always return here, so they never create
        // entities or fill in kinds.
        if (rpc.Rpc.Name is "ObserversUpdateClientAuthoritativeTransform" or "ServerUpdateTransform" or "TargetUpdateTransform"
            && rpc.Arguments["data"] is byte[] data)
        {
            // Our own character's client-authoritative transform echoed back by the server is
            // skipped; every other transform moves its entity.
            if (Known(rpc.ObjectId, out var target) && rpc.ObjectId >= 0 && !(target.IsSelf
                && rpc.Direction == Direction.Inbound && rpc.Rpc.Name == "ObserversUpdateClientAuthoritativeTransform"))
            {
                // Reached only for a known, non-negative id; Known may have just restored it from
                // the swept set.
                Move(target, data, rpc.Time);
            }
            return;
        }

        var time = rpc.Time;
        // Every other call creates its entity if needed, so damage or a cast on an unseen object
        // still registers that object.
        var entity = Ensure(rpc.ObjectId, time);
        if (entity.Kind == EntityKind.Unknown)
        {
            entity.Kind = KindOfBehaviour(rpc.Behaviour);
        }

        var args = rpc.Arguments;
        if (rpc.Direction == Direction.Outbound)
        {
            // An outbound targeted call on a player behaviour marks its entity as our character,
            // even if no Authenticated event has been seen.
            if (rpc.Kind == RpcKind.TargetRpc && rpc.Behaviour is "PlayerController" or "PlayerSave")
            {
                MarkSelf(entity, time, output);
            }

            // Outbound calls stop here, so the inbound switch below never sees them.
            OnOwnCall(rpc, output);
            return;
        }

        switch (rpc.Rpc.Name)
        {
            case "ApplyDamage_C" when args["dmg"] is Record damage:
                output.Add(Damage(time, rpc.ObjectId, damage));
                break;
            case "Death_C":
                // A death without a damage record is still reported, with attacker 0, no source
                // and value 0.
                var kill = args["dmg"] as Record;
                output.Add(new Died(time, rpc.ObjectId, AsInt(kill?["AttackerId"]) ?? 0,
                    kill?["DamageSourceId"] as string, AsInt(kill?["Value"]) ?? 0));
                break;
            // Limited to HealthComponent, so a call with the same name on another behaviour is
            // ignored.
            case "Recover_C" when rpc.Behaviour == "HealthComponent" && args["amount"] is int recovered:
                output.Add(new Healed(time, rpc.ObjectId, recovered));
                break;
            case "CastBegin_C" when args["dto"] is Record cast && cast["Id"] is string skill:
                // Missing level, cooldown and target default to 0.
                output.Add(new CastStarted(time, rpc.ObjectId, skill, AsInt(cast["Level"]) ?? 0,
                    // The remaining time sent with the call wins over the skill's full cast time.
                    AsDouble(args["castTime"]) ?? AsDouble(cast["CastTime"]) ?? 0,
                    AsDouble(cast["Cooldown"]) ?? 0,
                    AsInt(args["targetId"]) ?? 0));
                break;
            case "CastComplete_C":
                output.Add(new CastEnded(time, rpc.ObjectId, CastOutcome.Completed));
                break;
            case "CastCancel_C":
                output.Add(new CastEnded(time, rpc.ObjectId, CastOutcome.Cancelled));
                break;
            case "CastInterrupt_C":
                output.Add(new CastEnded(time, rpc.ObjectId, CastOutcome.Interrupted));
                break;
            case "AutoCast_C" when args["dto"] is Record auto && auto["Id"] is string autoId:
                output.Add(new SkillTriggered(time, rpc.ObjectId, autoId, false));
                break;
            case "ToggleBegin_C" when args["id"] is string toggled:
                output.Add(new SkillTriggered(time, rpc.ObjectId, toggled, true));
                break;
            case "ApplyEffectDisplays_O":
                // Missing or malformed lists become empty lists.
                output.Add(new StatusesShown(time, rpc.ObjectId,
                    StatusDisplays(args["applies"]), Strings(args["removes"])));
                break;
            case "ApplySkillDisplay_O" when args["id"] is string aura:
                output.Add(new SkillDisplayChanged(time, rpc.ObjectId, aura, AsInt(args["lv"]) ?? 0, true));
                break;
            case "RemoveSkillDisplay_O" when args["id"] is string lost:
                output.Add(new SkillDisplayChanged(time, rpc.ObjectId, lost, 0, false));
                break;
            case "ApplyEffect_T" when args["statusId"] is string status:
                // The event carries no object id, only the status, its level and whether it was
                // applied.
                output.Add(new OwnStatusChanged(time, status, AsInt(args["level"]) ?? 0, true));
                break;
            case "RemoveEffect_T" when args["statusId"] is string lostStatus:
                output.Add(new OwnStatusChanged(time, lostStatus, AsInt(args["level"]) ?? 0, false));
                break;
            case "UpdateParty_T" when args["party"] is Record party:
                OnParty(time, party, output);
                break;
            case "ChannelList_T":
                // The indices are 0-based (-1 for none); channels are reported 1-based.
                output.Add(new InstanceInfo(time, args["instanceId"] as string,
                    AsInt(args["currentIndex"]) is { } current && current >= 0 ? current + 1 : null,
                    null, null));
                // Worked example: currentIndex 0 is reported as channel 1 and 2 as 3, while -1 or
                // a missing index gives null. The same index goes out twice, once as instance info
                // and once next to the PvP index.
                output.Add(new ChannelListed(time,
                    AsInt(args["currentIndex"]) is { } cur && cur >= 0 ? cur + 1 : null,
                    AsInt(args["pvpIndex"]) is { } pvp && pvp >= 0 ? pvp + 1 : null));
                break;
            case "TraverseActive" when AsInt(args["mapId"]) is { } mapId:
                output.Add(new InstanceInfo(time, null, null, null, mapId));
                // A map already in force is confirmed again at every arrival; only a different
                // map, or the first one some time after connecting, is a switch.
                if (mapId >= 0 && (_mapId is { } lastMapId ? lastMapId != mapId
                    : time - _connectedAt > TimeSpan.FromSeconds(5)))
                {
                    _switchedAt = time;
                    _sweepPending = true;
                    output.Add(new MapSwitched(time, mapId));
                }
                // Worked example: connected at t=0, mapId 7 at t=2 only records 7; 7 again later
                // is no switch; 9 at t=40 is a switch. With no map known, mapId 7 at t=8 is a
                // switch. A negative id changes neither the map nor the switch state.
                if (mapId >= 0)
                {
                    _mapId = mapId;
                }
                break;
            case "ETUpdateRun" when args["match"] is Record match:
                // A missing state becomes null, and the floor passes through as a nullable value.
                output.Add(new TowerUpdate(time, AsInt(match["Floor"]),
                    AsInt(match["State"]) is { } towerState ? (TowerState)(byte)towerState : null));
                break;
            case "PvpUpdateMatch":
                output.Add(new PvpMatchUpdated(time, args["match"] is Record pvpMatch ? PvpMatch(pvpMatch) : null));
                break;
            case "UpdateSession" when args["next"] is Record session:
                // A missing state or mode becomes 0.
                output.Add(new PvpSessionChanged(time, AsInt(session["State"]) ?? 0, AsInt(session["Mode"]) ?? 0,
                    // Spectators carry -1.
                    AsInt(session["Team"]) ?? -1, session["IsDead"] is true));
                break;
            case "PresentArenaResult_T" when args["reward"] is Record reward:
                // Worked example: currency rows Type 0/Value 30, Type 1/Value 5 and Type 0/Value
                // 10 give 40 medals. Tokens sum Count over junk entries whose Id equals "Pvp
                // Token".
                var medals = reward["Currency"] as List<object>;
                // Junks is read as a sequence of key-value pairs, and only the values are
                // inspected.
                var tokens = reward["Junks"] as System.Collections.Generic.IEnumerable<KeyValuePair<object?, object?>>;
                output.Add(new PvpRewarded(time,
                    medals?.OfType<Record>().Where(item => AsInt(item["Type"]) == 0).Sum(item => AsLong(item["Value"]) ?? 0) ?? 0,
                    tokens?.Select(pair => pair.Value).OfType<Record>().Where(item => item["Id"] as string == "Pvp Token").Sum(item => AsInt(item["Count"]) ?? 0) ?? 0,
                    AsInt(args["disposition"]) ?? 0,
                    args["forfeited"] is true));
                break;
            case "ETAdvanceFloor":
                output.Add(new TowerUpdate(time, AsInt(args["floor"]), null, args["finished"] is true));
                break;
            case "RequestInstanceStatus_T" when args["dto"] is Record status:
                output.Add(new TowerUpdate(time, AsInt(status["ETFloor"]), null, false, status["IsInET"] is true));
                break;
            case "DrawTitle" when args["title"] is string title:
                output.Add(new TitleShown(time, title));
                break;
            // A var pattern always matches, so this case takes every ExpCoinsChanged_T call, and a
            // missing exp becomes 0.
            case "ExpCoinsChanged_T" when args["exp"] is var exp:
                output.Add(new ExpCoinsChanged(time, AsLong(exp) ?? 0,
                    AsInt(args["level"]) ?? 0, AsLong(args["jobExp"]) ?? 0,
                    AsInt(args["jobLevel"]) ?? 0, AsLong(args["coins"]) ?? 0));
                break;
            case "PickupItems_T" when args["data"] is Record pickup:
                // The currency rows of type 0 are summed.
                var pickedUp = pickup["Currency"] as List<object>;
                output.Add(new ItemsPicked(time,
                    pickedUp?.OfType<Record>().Where(item => AsInt(item["Type"]) == 0)
                        .Sum(item => AsLong(item["Value"]) ?? 0) ?? 0));
                break;
            case "LoadCharacter_T" when args["data"] is Record character:
                // Only a non-empty account id replaces SelfPlayerId; the full record is still
                // passed on in CharacterLoaded.
                if (character["AccountId"] is string loadedAccount && loadedAccount is { Length: > 0 })
                {
                    SelfPlayerId = loadedAccount;
                }
                output.Add(Character(time, character));
                break;
            case "CharacterCallback_T" when args["sync"] is Record changed:
                if (changed["AccountId"] is string syncedAccount && syncedAccount is { Length: > 0 })
                {
                    SelfPlayerId = syncedAccount;
                }
                output.Add(Character(time, changed));
                break;
            case "RequestVendorItemList_T" when args["pageJson"] is string page:
                // The JSON text is passed on without being parsed.
                output.Add(new MarketReceived(time, MarketMessage.Search, page));
                break;
            case "RequestVendingStallListings_T" when args["listingsJson"] is string listings:
                output.Add(new MarketReceived(time, MarketMessage.Stall, listings));
                break;
            case "RequestVendingOverview_T" when args["responseJson"] is string overview:
                output.Add(new MarketReceived(time, MarketMessage.Overview, overview));
                break;
            // A UI scene's life is the server's to say: it opens it and tears it down.
            case "BeginTrade_T":
                output.Add(new GameUiChanged(time, GameUi.Trade, true));
                break;
            case "CancelTrade_T" or "CompleteTrade_T":
                output.Add(new GameUiChanged(time, GameUi.Trade, false));
                break;
            // Only an acquired lock opens the storage view; a failed attempt emits nothing.
            case "GuildStorageLockResult_T" when args["acquired"] is true:
                output.Add(new GameUiChanged(time, GameUi.GuildStorage, true));
                break;
            case "GuildStorageBatchResult_T" when args["closeStorage"] is true:
                output.Add(new GameUiChanged(time, GameUi.GuildStorage, false));
                break;
            case "ChatRoomJoined_T":
                output.Add(new GameUiChanged(time, GameUi.ChatRoom, true));
                break;
            case "ChatRoomClosed_T":
                output.Add(new GameUiChanged(time, GameUi.ChatRoom, false));
                break;
        }
    }

    private static DamageDealt Damage(DateTime time, int targetId, Record damage)
    {
        // A missing hit count defaults to 1, every other numeric field to 0, and the source id to
        // an empty string.
        return new DamageDealt(
            time,
            AsInt(damage["AttackerId"]) ?? 0,
            targetId,
            damage["DamageSourceId"] as string ?? "",
            AsInt(damage["Value"]) ?? 0,
            (HitResult)(byte)(AsInt(damage["Hit"]) ?? 0),
            (DamageKind)(byte)(AsInt(damage["Type"]) ?? 0),
            AsInt(damage["Element"]) ?? 0,
            AsInt(damage["Hits"]) ?? 1,
            (CombatSide)(byte)(AsInt(damage["Team"]) ?? 0),
            damage["IsSummon"] is true,
            damage["IsClone"] is true);
    }

    /// <summary>
    /// Static: outbound calls change no world state and only emit movement, UI and consumable
    /// events.
    /// </summary>
    private static void OnOwnCall(RpcCalled rpc, List<GameEvent> output)
    {
        var time = rpc.Time;
        // Unmatched outbound calls emit nothing; the read-only requests listed below report a
        // generic view opened, with no matching close emitted here.
        switch (rpc.Rpc!.Name)
        {
            // Only inputs that Moving accepts count, so an idle input tick emits nothing.
            case "SendInputsToServer" when rpc.Arguments["Inputs"] is Record inputs && Moving(inputs):
                output.Add(new PlayerMoved(time));
                break;
            // Closing a UI scene is the client's own request.
            case "Guild_CloseStorage_S":
                output.Add(new GameUiChanged(time, GameUi.GuildStorage, false));
                break;
            case "ChatRoom_Leave_S" or "ChatRoom_Close_S":
                output.Add(new GameUiChanged(time, GameUi.ChatRoom, false));
                break;
            case "CancelTrade_S":
                output.Add(new GameUiChanged(time, GameUi.Trade, false));
                break;
            case "UseConsumable_S" when rpc.Arguments["consumableId"] is string item:
                // The count defaults to 1 when it is absent.
                output.Add(new ConsumableUsed(time, item, (int)(rpc.Arguments.Integer("count") ?? 1)));
                break;
            // Requests that open a read-only view.
            case "RequestPartyList_S" or "SpeakToNPC_S" or "RequestVendorItemList_S"
                or "RequestVendingStallListings_S" or "RequestVendingOverview_S" or "RequestLeaderboard_Rpc"
                or "Guild_RequestRefresh_S" or "Guild_Browse_S" or "Inspect":
                output.Add(new GameUiChanged(time, GameUi.Other, true));
                break;
        }
    }

    /// <summary>
    /// Whether an outbound movement packet asks the server to move the character: a non-zero
    /// move axis, or a click that lands on the ground. A click on a creature, a ground item or
    /// an interactable object is an interaction, not a walk.
    /// </summary>
    private static bool Moving(Record inputs)
    {
        // Worked example: Move (0, 1, 0) is a walk. Move (0, 0, 0) with Click true and UnitId 0 or
        // absent, and with no LootId or InteractableId, is a walk; the same click with UnitId 12
        // is not.
        var move = inputs["Move"] as System.Runtime.CompilerServices.ITuple;
        // A Move that is not a tuple of three ints falls through to the click check.
        if (move is { Length: 3 } && move[0] is int x && move[1] is int y && move[2] is int z
            && (x != 0 || y != 0 || z != 0))
        {
            return true;
        }
        if (inputs["Click"] is true)
        {
            return AsInt(inputs["UnitId"]) is not > 0
                && AsInt(inputs["LootId"]) is not > 0
                && AsInt(inputs["InteractableId"]) is not > 0;
        }
        return false;
    }

    private static CharacterLoaded Character(DateTime time, Record character)
    {
        // Attributes that are not integers become 0, so positions stay aligned; a missing list
        // gives an empty one.
        var attributes = character["Attributes"] as List<object>;
        return new CharacterLoaded(time, AsInt(character["Level"]), AsLong(character["Exp"]),
            AsInt(character["JobLevel"]), AsLong(character["JobExp"]),
            attributes?.Select(value => AsInt(value) ?? 0).ToList() ?? new List<int>(), character);
    }

    /// <summary>
    /// A time the game stores as seconds or milliseconds since the unix epoch. A value outside
    /// either range is not a time.
    /// </summary>
    public static DateTime? ServerTime(double? value)
    {
        // Worked example: 1.7e9 is read as seconds and 1.7e12 as milliseconds, while 5e10, 1e8 or
        // null give null.
        return value is not (>= 1e9 and < 1e10) and not (>= 1e12 and < 1e13)
            || value is null
            ? null
            : value.Value >= 1e12
                ? DateTime.UnixEpoch.AddMilliseconds(value.Value)
                : DateTime.UnixEpoch.AddSeconds(value.Value);
    }

    private void OnParty(DateTime time, Record party, List<GameEvent> output)
    {
        var members = new List<PartyMember>();
        if (party["Members"] is List<object> rows)
        {
            foreach (var row in rows.OfType<Record>())
            {
                // Missing fields default to empty strings and object id -1.
                var name = row["DisplayName"] as string ?? "";
                var account = row["PlayerId"] as string ?? "";
                var objectId = AsInt(row["ObjectId"]) ?? -1;
                var member = new PartyMember(name, account, objectId, AsInt(row["Archetype"]), AsInt(row["Level"]),
                    AsInt(row["MapId"]));
                members.Add(member);
                // A member with an object id and a name registers as a player entity, filling in
                // only a missing name and an Unknown kind.
                if (member.ObjectId >= 0 && member.Name.Length > 0)
                {
                    var entity = Ensure(member.ObjectId, time);
                    entity.Kind = entity.Kind == EntityKind.Unknown ? EntityKind.Player : entity.Kind;
                    entity.Name ??= member.Name;
                }
            }
        }

        // The object is replaced wholesale: keeping old members would leave a departed player in
        // the roster indefinitely.
        _party = new PartyInfo(
            AsInt(party["PartyId"]) ?? 0,
            party["LeaderId"] as string,
            members,
            AsInt(party["ExpSetting"]),
            AsInt(party["DropSetting"]));
        // Emitted before the self-row lookup, so the roster update comes before any instance info.
        output.Add(new PartyUpdated(time, _party));

        // Our own row says where we are.
        if (Self?.Name is { } selfName && party["Members"] is List<object> all
            && all.OfType<Record>().FirstOrDefault(item => item["DisplayName"] as string == selfName)
                is { } own)
        {
            // The row is matched by display name, so no instance info is emitted until Self's name
            // is known.
            if (own["PlayerId"] is string account && account.Length > 0)
            {
                SelfPlayerId = account;
            }
            // A channel index of 0 or less, or a missing one, is reported as null, and so is a
            // negative map id.
            output.Add(new InstanceInfo(time, own["InstanceId"] as string,
                AsInt(own["ChannelIndex"]) is > 0 and var channel ? channel : null,
                party["Region"] as string,
                AsInt(own["MapId"]) is >= 0 and var mapId ? mapId : null));
            // Only before any map has been confirmed; never overrides a confirmed arrival.
            if (AsInt(own["MapId"]) is >= 0 and var ownMapId && _mapId is null)
            {
                // Because this sets _mapId, a later TraverseActive with a different id counts as a
                // switch even within the first five seconds.
                _mapId = ownMapId;
            }
        }
    }

    /// <summary>
    /// Each applied effect carries an id, a duration, stacks and a level.
    /// </summary>
    private static List<StatusDisplay> StatusDisplays(object? applies)
    {
        var result = new List<StatusDisplay>();
        // Anything other than a list gives an empty result. Entries without a string id are
        // dropped, and the others default duration, stacks and level to 0.
        if (applies is not List<object> values)
        {
            return result;
        }
        foreach (var apply in values.OfType<Record>())
        {
            if (apply["Id"] is string id)
            {
                result.Add(new StatusDisplay(id, AsDouble(apply["Duration"]) ?? 0,
                    AsInt(apply["Stacks"]) ?? 0, AsInt(apply["Level"]) ?? 0));
            }
        }
        return result;
    }

    private static List<string> Strings(object? value)
    {
        // Entries that are not strings are dropped.
        return value is List<object> list ? list.OfType<string>().ToList() : new List<string>();
    }

    /// <summary>Roster per team, in the order the server sent the rows.</summary>
    internal static List<string> Roster(object? list)
    {
        // Rows without a display name become empty strings, so the roster keeps one entry per row.
        return list is List<object> members
            ? members.OfType<Record>().Select(member => member["DisplayName"] as string ?? "").ToList()
            : new List<string>();
    }

    private static PvpMatchInfo PvpMatch(Record match)
    {
        var stats = match["Stats"] as List<object>;
        // Missing stats give an empty list; missing numbers become 0 and missing names empty
        // strings.
        var rows = stats?.OfType<Record>().Select(row => new PvpStat(row["Name"] as string ?? "",
            AsInt(row["Archetype"]) ?? 0, AsLong(row["Damage"]) ?? 0, AsLong(row["Healing"]) ?? 0,
            AsInt(row["Kills"]) ?? 0, AsInt(row["Deaths"]) ?? 0, AsInt(row["Assists"]) ?? 0,
            AsInt(row["Offence"]) ?? 0, AsInt(row["Defence"]) ?? 0)).ToList()
            ?? new List<PvpStat>();
        // The match's end as the server's timer states it, in unix milliseconds.
        var timer = match["Timer"] as Record;
        // An end that is zero, negative or missing gives no timer end.
        var end = AsLong(timer?["End"]) is > 0 and var endMilliseconds
            ? DateTimeOffset.FromUnixTimeMilliseconds(endMilliseconds).UtcDateTime : (DateTime?)null;
        // Point owners that cannot be read become -1, so the list keeps one entry per point.
        var owners = match["PointOwners"] as List<object>;
        return new PvpMatchInfo(
            match["MatchId"] as string ?? "",
            AsInt(match["Mode"]) ?? 0,
            AsInt(match["State"]) ?? 0,
            RoundsToWin: AsInt(match["RoundsToWin"]) ?? 0,
            RoundsA: AsInt(match["RoundsA"]) ?? 0, RoundsB: AsInt(match["RoundsB"]) ?? 0,
            ScoreToWin: AsInt(match["ScoreToWin"]) ?? 0,
            ScoreA: AsInt(match["ScoreA"]) ?? 0, ScoreB: AsInt(match["ScoreB"]) ?? 0,
            TimerEnd: end,
            PointOwners: owners?.Select(point => AsInt(point) ?? -1).ToList() ?? new List<int>(),
            TeamA: Roster(match["TeamA"]), TeamB: Roster(match["TeamB"]), Stats: rows,
            ReadyCount: AsInt(match["ReadyCount"]) ?? 0);
    }

    // Wire integers may be i32 or i64 depending on value range.
    private static int? AsInt(object? value)
    {
        // Worked example: a long 42 becomes 42, a long 3,000,000,000 is outside the int range and
        // becomes null, and a double is not accepted.
        return value switch
        {
            int i => i,
            long l when l is >= int.MinValue and <= int.MaxValue => (int)l,
            _ => null,
        };
    }

    private static long? AsLong(object? value)
    {
        // Widens an int; a double or any other type gives null.
        return value switch
        {
            long l => l,
            int i => i,
            _ => null,
        };
    }

    // An f32 field widens to a double.
    private static double? AsDouble(object? value)
    {
        // Integer types are accepted too, so a number field sent as an integer still reads as a
        // double.
        return value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => null,
        };
    }
}
