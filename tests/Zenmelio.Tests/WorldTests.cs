/*
 * Tests for World, which turns decoded network events into game events while tracking the one
 * connection it follows. The cases cover which server it follows and when it changes, map switches
 * and the sweep of stale players, finding our own character, and exporting and recalling
 * remembered state. Helpers build events at given seconds after a fixed start. Apply feeds those
 * events in order into one World and gathers every game event it emits.
 */
using System.Text.Json;
using Zenmelio.Capture;
using Zenmelio.Game;
using Zenmelio.Protocol;

namespace Zenmelio.Tests;

public class WorldTests
{
    /// <summary>
    /// Connection keys in the endpoint#number form that the transport decoder produces.
    /// </summary>
    private const string A = "10.0.0.1:7770#1";
    private const string B = "10.0.0.2:7770#2";
    private static readonly DateTime T0 = new(2026, 3, 1, 20, 0, 0);

    private static DateTime At(double seconds) => T0.AddSeconds(seconds);

    private static Authenticated Auth(double at, string connection, int client = 7, Direction direction = Direction.Inbound) =>
        new(At(at), direction, connection, 0, client);

    /// <summary>
    /// Builds a received value for the named field on the given behaviour of the given object id.
    /// </summary>
    private static SyncValue Value(int id, string behaviour, string field, object? value) =>
        new(id, 0, behaviour, 0, new SyncShape { Name = field }, value, true);

    private static ObjectSpawned Spawn(double at, string connection, int id, string prefab, int owner = -1,
        params SyncValue[] initial) =>
        new(At(at), Direction.Inbound, connection, 0, id, owner, new PrefabLayout { Name = prefab }, null, null, initial);

    /// <summary>
    /// Every sync here reports StatusComponent Level 10; its only job is to mark the connection and
    /// the object as active at the given time.
    /// </summary>
    private static SyncChanged Sync(double at, string connection, int id, Direction direction = Direction.Inbound) =>
        new(At(at), direction, connection, 0, Value(id, "StatusComponent", "Level", 10));

    /// <summary>
    /// Builds an observers RPC on SceneHandler whose mapId argument names the map being entered.
    /// </summary>
    private static RpcCalled Traverse(double at, string connection, int mapId) =>
        new(At(at), Direction.Inbound, connection, 0, 1, 0, "SceneHandler", RpcKind.ObserversRpc, 0,
            new RpcShape { Name = "TraverseActive" }, new DecodedValues([new("mapId", mapId)], true), false);

    private static List<GameEvent> Apply(World world, params NetEvent[] events)
    {
        var output = new List<GameEvent>();
        foreach (var netEvent in events)
        {
            world.Apply(netEvent, output);
        }

        return output;
    }

    [Fact]
    public void FollowsInboundAuthenticationAtOnceOtherInboundOnlyAfterThreeQuietSecondsNeverOutbound()
    {
        var world = new World();

        // An outbound authentication is our own traffic, so no connection is picked.
        Assert.Empty(Apply(world, Auth(0, A, direction: Direction.Outbound)));
        Assert.Null(world.Connection);

        // With no connection yet, the first inbound sync is followed at once, and MapEntered
        // carries that sync's time.
        var entered = Apply(world, Sync(0, A, 5), Spawn(0.5, A, 6, "Player"));
        Assert.Equal(A, world.Connection);
        Assert.Equal(new MapEntered(At(0), A), entered[0]);

        // Another server talking while the current one is not yet quiet is ignored.
        Assert.Empty(Apply(world, Sync(2, B, 40)));
        Assert.Equal(A, world.Connection);
        Assert.Null(world.Find(40));

        // An authentication is a new login: it takes over at once and forgets the old world.
        var login = Apply(world, Auth(2.5, B));
        Assert.Equal(B, world.Connection);
        Assert.Equal(new MapEntered(At(2.5), B), login[0]);
        Assert.Empty(world.Entities);

        // Back to A only once B has been quiet for more than 3 s, and never by our own traffic.
        Assert.Empty(Apply(world, Sync(5.5, A, 5), Sync(10, A, 5, Direction.Outbound)));
        Assert.Equal(B, world.Connection);
        Apply(world, Sync(10.1, A, 5));
        Assert.Equal(A, world.Connection);
        Assert.NotNull(world.Find(5));
    }

    [Fact]
    public void MapSwitchSweepsOldUnseenPlayersAfterThreeSecondsAndRestoresOneSeenAgain()
    {
        var world = new World();
        // Player 14 spawns half a second before the switch at 20, and the first traverse at 1 sets
        // map 1.
        Apply(world, Auth(0, A), Spawn(0, A, 10, "Player"), Spawn(0, A, 11, "Player"),
            Spawn(0, A, 20, "Monster"), Spawn(19.5, A, 14, "Player"), Traverse(1, A, 1));

        // The map confirmed again is no switch; a different one is.
        Assert.DoesNotContain(Apply(world, Traverse(10, A, 1)), e => e is MapSwitched);
        Assert.Contains(new MapSwitched(At(20), 2), Apply(world, Traverse(20, A, 2)));
        var old = world.Find(10);

        // Player 11 is seen and player 13 spawns after the switch, while player 10 is never seen
        // again.
        Apply(world, Sync(21, A, 11), Spawn(20.5, A, 13, "Player"));
        // 22.9 is within 3 s of the switch, so nothing is swept yet; at 23 the sweep runs.
        Assert.DoesNotContain(Apply(world, Sync(22.9, A, 13)), e => e is EntityLeft);

        var swept = Apply(world, Sync(23, A, 13));
        Assert.Equal(new[] { 10 }, swept.OfType<EntityLeft>().Select(left => left.Entity.Id));
        Assert.Null(world.Find(10));
        // Seen since the switch, spawned just before it, spawned after it, or not a player: kept.
        Assert.All(new[] { 11, 13, 14, 20 }, id => Assert.NotNull(world.Find(id)));

        // Seeing 10 again brings back the very same entity object rather than a new one.
        Apply(world, Sync(40, A, 10));
        Assert.Same(old, world.Find(10));
    }

    [Fact]
    public void FirstMapLongAfterConnectingIsASwitch()
    {
        var world = new World();
        Apply(world, Auth(0, A));
        // A traverse 4 s after authentication counts as the first map, while one 6 s after is
        // reported as a switch.
        Assert.DoesNotContain(Apply(world, Traverse(4, A, 3)), e => e is MapSwitched);

        var late = new World();
        Apply(late, Auth(0, A));
        Assert.Contains(new MapSwitched(At(6), 3), Apply(late, Traverse(6, A, 3)));
    }

    [Fact]
    public void SelfIsThePlayerOwnedByOurClient()
    {
        var world = new World();
        // None of these count as us: a Player owned by another client, a non-Player owned by our
        // client, and a prefab named PlayerClone.
        Apply(world, Auth(0, A, client: 7), Spawn(1, A, 30, "Player", owner: 8),
            Spawn(1, A, 31, "Monster", owner: 7), Spawn(1, A, 32, "PlayerClone", owner: 7));
        Assert.Null(world.Self);

        var output = Apply(world, Spawn(2, A, 33, "Player", owner: 7));
        Assert.Equal(33, world.Self?.Id);
        Assert.True(world.Find(33)!.IsSelf);
        Assert.Single(output.OfType<SelfIdentified>(), e => e.ObjectId == 33);

        // A second owned player takes over; the first is no longer us.
        Apply(world, Spawn(3, A, 34, "Player", owner: 7));
        Assert.Equal(34, world.Self?.Id);
        Assert.False(world.Find(33)!.IsSelf);

        // Despawning the current self leaves no self, even though player 33 is still owned by us.
        Apply(world, new ObjectDespawned(At(4), Direction.Inbound, A, 0, 34));
        Assert.Null(world.Self);

        // A new login forgets who we were.
        Apply(world, Spawn(5, A, 35, "Player", owner: 7), Auth(6, B, client: 9));
        Assert.Null(world.Self);
    }

    [Fact]
    public void RememberedWorldIsRecalledOnlyForTheSameConnection()
    {
        var world = new World();
        Apply(world, Auth(0, A, client: 7),
            Spawn(1, A, 50, "Player", 7, Value(50, "StatusComponent", "Level", 42), Value(50, "PlayerController", "Archetype", 3)),
            Spawn(1, A, 51, "Monster", -1, Value(51, "HealthComponent", "maxHealthSync", 9000)),
            Spawn(1, A, 52, "LootDrop"));
        // Export needs something to remember, so an empty World exports null. The JSON round trip
        // checks that the memory survives serialization.
        var memory = world.Export(At(9));
        Assert.NotNull(memory);
        Assert.Null(new World().Export(At(9)));
        memory = JsonSerializer.Deserialize<WorldMemory>(JsonSerializer.Serialize(memory))!;
        // The party is set after the round trip, so recalling it does not depend on how it
        // serializes.
        memory.Party = new WorldMemory.PartyEntry { PartyId = 4, LeaderId = "acc-1", Members = [new("Ann", "acc-1", 50, 3, 42, 1)] };

        var other = new World();
        other.Remember(memory);
        // Following B first and then a new login on A recalls nothing, neither entities nor party.
        Apply(other, Sync(100, B, 60), Auth(200, A));
        Assert.Empty(other.Entities);
        Assert.Null(other.Party);

        var resumed = new World();
        resumed.Remember(memory);
        // A sync on A with no new login restores the remembered entities, the self and the party.
        var output = Apply(resumed, Sync(100, A, 60));
        Assert.Contains(output, e => e is SelfIdentified { ObjectId: 50 });
        Assert.Equal(50, resumed.Self?.Id);
        Assert.Equal((EntityKind.Player, (int?)42, (int?)3), (resumed.Self!.Kind, resumed.Self.Level, resumed.Self.Archetype));
        Assert.Equal((EntityKind.Monster, (long?)9000), (resumed.Find(51)!.Kind, resumed.Find(51)!.MaxHealth));
        // The LootDrop object is not recalled, only the player and the monster.
        Assert.Null(resumed.Find(52));
        Assert.Equal(4, resumed.Party?.PartyId);

        // The client id came back too: a respawn of our character is still us.
        Apply(resumed, new ObjectDespawned(At(101), Direction.Inbound, A, 0, 50), Spawn(102, A, 53, "Player", owner: 7));
        Assert.Equal(53, resumed.Self?.Id);
    }
}
