/*
 * Exercises the game trackers by building a World through a Stage that applies decoded network
 * events as the capture path would, then passing the resulting game events, or hand-made ones, to
 * each tracker's Consume and asserting on what it reports. Stage keeps one event list and a
 * cursor, so Feed passes each event to a tracker once and in order, and spawns must be fed before
 * a later event that depends on them. World boss tests run against real UtcNow because timers are
 * judged against the current time; the rest use the fixed T0. Rec and Shape encode small records
 * with WireWriter and decode them again, so payloads reach the World in the decoder's own form.
 */
using System.Numerics;
using SpiritVale;
using Zenmelio.Capture;
using Zenmelio.Game;
using Zenmelio.Protocol;
using Record = Zenmelio.Protocol.Record;

namespace Zenmelio.Tests;

public class TrackerTests
{
    /// <summary>
    /// Fixed UTC base for trackers that take every time from the events; At gives an offset from it
    /// in seconds.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    private static DateTime At(double seconds) => T0.AddSeconds(seconds);

    [Fact]
    public void WorldBossKillOnBossChannelOpensRespawnWindowThatAges()
    {
        // Whole seconds, so the kill time equals its Unix-seconds form in the report; five minutes
        // back keeps the timer Waiting against UtcNow.
        var died = Seconds(DateTime.UtcNow.AddMinutes(-5));
        // The stage starts a minute before the spawns so Authenticated is the first event.
        var stage = new Stage(died.AddMinutes(-1));
        stage.Self(1, "Me", default);
        stage.Monster(10, died.AddMinutes(-1), "Dragon", 2);
        // Monster 11 names object 1 as its summoner, which keeps it from opening a timer below.
        stage.Monster(11, died.AddMinutes(-1), "Dragon", 2, summoner: 1);
        stage.Monster(12, died.AddMinutes(-1), "Dragon", 2);
        // A null file keeps the timers in memory; the catalog gives map 7 a 1800-second respawn
        // for Dragon.
        var timers = new WorldBossTimers(null, Catalog());

        // The instance name asia-3 yields region ASIA, and channel 2 is one where world bosses
        // count.
        timers.Consume(new InstanceInfo(died, "asia-3", 2, null, null), stage.World);
        timers.Consume(new Died(died, 10, 1, "Slash", 500), stage.World);

        var timer = Assert.Single(timers.Active(DateTime.UtcNow));
        // MapId 7 comes from the catalog entry listing Dragon, and killer object 1 resolves to Me.
        Assert.Equal(("Dragon", "ASIA", 2, 7, died, "Me", true),
            (timer.BossId, timer.Region, timer.Channel, timer.MapId, timer.KilledUtc, timer.Killer, timer.KilledBySelf));
        // With a 30-minute respawn: 29 minutes is still Waiting, 31 is inside the Window, 46 is
        // Respawned.
        Assert.Equal([BossTimerState.Waiting, BossTimerState.Window, BossTimerState.Respawned],
            new[] { 29, 31, 46 }.Select(minutes => timer.State(died.AddMinutes(minutes))));
        // Still active at 59 minutes; the final assertion shows it gone at 61.
        Assert.Single(timers.Active(died.AddMinutes(59)));
        // TakeReports hands out each own kill once, in Unix seconds, and the second call finds the
        // queue drained.
        var report = Assert.Single(timers.TakeReports());
        Assert.Equal(new BossReport("Dragon", "ASIA", 2, Unix(died), "Me", 7), report);
        Assert.Empty(timers.TakeReports());

        // A summoned boss, and a boss on a channel where world bosses do not spawn, open nothing.
        timers.Consume(new InstanceInfo(died, "asia-3", 3, null, null), stage.World);
        // Channel 3 is a boss channel, but monster 11 is summoned, so nothing opens.
        timers.Consume(new Died(died, 11, 1, "Slash", 500), stage.World);
        timers.Consume(new InstanceInfo(died, "asia-3", 8, null, null), stage.World);
        // Channel 8 is not a boss channel, so the unsummoned monster 12 opens nothing.
        timers.Consume(new Died(died, 12, 1, "Slash", 500), stage.World);
        Assert.Single(timers.Active(DateTime.UtcNow));
        Assert.Empty(timers.Active(died.AddMinutes(61)));
    }

    [Fact]
    public void ManualBossEntryIsCheckedKeptAndNeverShared()
    {
        // A random folder per run keeps saved timers apart; the reload at the end reads this file
        // back.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "timers.json");
        var timers = new WorldBossTimers(file, Catalog());
        // AddManual returns an error text, or null when the entry is accepted.
        string? Manual(string region, int channel, int minutesAgo) => timers.AddManual("Dragon", "Dragon", region, channel, minutesAgo);

        // All three are refused: channel 7 in ASIA, a kill 45 minutes ago and a negative age; 44
        // minutes is accepted below.
        Assert.Equal([false, false, false], new[] { Manual("ASIA", 7, 10), Manual("ASIA", 2, 45), Manual("ASIA", 2, -1) }.Select(error => error is null));
        Assert.Empty(timers.Active(DateTime.UtcNow));
        Assert.Null(Manual("ASIA", 2, 10));
        Assert.Null(Manual("EU", 3, 44));
        // Two timers are active, ASIA channel 2 and EU channel 3.
        var timer = timers.Active(DateTime.UtcNow).Single(each => each.Region == "ASIA");
        // The kill time is now minus the given minutes; the 0.1-minute margin covers time passing
        // during the call.
        Assert.InRange(timer.KilledUtc, DateTime.UtcNow.AddMinutes(-10.1), DateTime.UtcNow.AddMinutes(-9.9));
        Assert.Equal(BossTimerState.Waiting, timer.State(DateTime.UtcNow));
        // Manual entries queue no report for sharing.
        Assert.Empty(timers.TakeReports());

        // The PVP channel, once learned for a region, is a boss channel there.
        Assert.NotNull(Manual("ASIA", 12, 5));
        // Channel 12 is refused until these two events: the instance sets region ASIA, then the
        // channel list makes 12 known there.
        timers.Consume(new InstanceInfo(DateTime.UtcNow, "asia-1", 1, null, null), new World());
        timers.Consume(new ChannelListed(DateTime.UtcNow, 1, 12), new World());
        Assert.Null(Manual("ASIA", 12, 5));

        // A fresh instance on the same file sees all three manual timers and the learned channel
        // 12.
        var reloaded = new WorldBossTimers(file, Catalog());
        Assert.Equal(3, reloaded.Active(DateTime.UtcNow).Count);
        Assert.True(reloaded.IsBossChannel("ASIA", 12));
    }

    [Fact]
    public void MergedReportsAreCheckedClampedAndNotSharedAgain()
    {
        var timers = new WorldBossTimers(null, Catalog());
        // Whole seconds, so the merged Unix time maps back to an equal KilledUtc.
        var killed = Seconds(DateTime.UtcNow.AddMinutes(-20));

        // Only the first report opens a timer: channel 0, an empty region and a boss id missing
        // from the catalog are dropped, and the EU kill an hour in the future is kept but clamped
        // to now.
        timers.Merge([Report("SEA", 2, Unix(killed)), Report("SEA", 0, Unix(killed)), Report("", 2, Unix(killed)),
            Report("SEA", 2, Unix(killed)) with { BossId = "Imp" }, Report("EU", 1, Unix(DateTime.UtcNow.AddHours(1)))]);

        var active = timers.Active(DateTime.UtcNow);
        Assert.Equal(2, active.Count);
        var sea = active.Single(each => each.Region == "SEA");
        // Merged timers take map 7 from the catalog, keep the reporter Bob as killer and are
        // marked Shared.
        Assert.Equal((2, 7, killed, "Bob", true), (sea.Channel, sea.MapId, sea.KilledUtc, sea.Killer, sea.Shared));
        Assert.True(active.Single(each => each.Region == "EU").KilledUtc <= DateTime.UtcNow);
        // Merged reports are not queued again for sharing.
        Assert.Empty(timers.TakeReports());

        // The same death told again, with the boss seen standing since, is one timer, alive.
        timers.Merge([Report("SEA", 2, Unix(killed) + 60, Unix(DateTime.UtcNow.AddMinutes(-1)))]);
        sea = timers.Active(DateTime.UtcNow).Single(each => each.Region == "SEA");
        Assert.Equal((killed, BossTimerState.Alive), (sea.KilledUtc, sea.State(DateTime.UtcNow)));
    }

    [Fact]
    public void RetractForgetsOnlyTheSharedSameDeath()
    {
        var timers = new WorldBossTimers(null, Catalog());
        var killed = Unix(DateTime.UtcNow.AddMinutes(-20));
        timers.Merge([Report("SEA", 2, killed), Report("EU", 1, killed)]);
        Assert.Null(timers.AddManual("Dragon", "Dragon", "ASIA", 3, 20));

        // SEA at +90 seconds counts as the same death and is removed; EU at +300 matches nothing;
        // the manual ASIA entry was not shared, so even its exact-time retraction leaves it.
        timers.Retract([Report("SEA", 2, killed + 90), Report("EU", 1, killed + 300), Report("ASIA", 3, killed)]);

        Assert.Equal(["ASIA", "EU"], timers.Active(DateTime.UtcNow).Select(each => each.Region).Order());
    }

    [Fact]
    public void OwnLureIsMatchedToTheBossThatAppearsSoonAfter()
    {
        // The map RPC puts us on map 40 and InstanceInfo gives channel 2; both end up on the lure.
        var stage = new Stage(T0);
        stage.Map(T0, 40);
        stage.Self(1, "Me", default);
        var summons = new BossSummons(null, ["Dragon"]);
        // Feeds the authentication, map and self-spawn events already queued.
        stage.Feed(summons.Consume);
        summons.Consume(new InstanceInfo(T0, "asia-1", 2, null, null), stage.World);

        // Using a Lure Dragon consumable records a summon of ours with an item count of 2, not yet
        // appeared.
        summons.Consume(new ConsumableUsed(At(10), "Lure Dragon", 2), stage.World);
        var lure = Assert.Single(summons.All);
        Assert.Equal((true, "Me", 40, 2, 2, false), (lure.Mine, lure.Summoner, lure.MapId, lure.Channel, lure.Items, lure.Appeared));
        // Dragon appears 2 seconds after the lure and is matched to it.
        stage.Monster(10, At(12), "Dragon", 2, at: new Vector3(5, 0, 5));
        stage.Feed(summons.Consume);
        // The death sets KilledAt on the matched lure.
        summons.Consume(new Died(At(30), 10, 1, "", 1), stage.World);
        Assert.Equal(At(30), lure.KilledAt);

        // A boss later than the lure's few seconds is not its boss; one followed is lost with the map.
        summons.Consume(new ConsumableUsed(At(40), "Lure Dragon", 1), stage.World);
        // Boss 11 comes 5 seconds after the lure at 40, too late; it is not matched and adds no
        // entry of its own.
        stage.Monster(11, At(45), "Dragon", 2, at: new Vector3(5, 0, 5));
        stage.Feed(summons.Consume);
        summons.Consume(new ConsumableUsed(At(50), "Lure Dragon", 1), stage.World);
        // Boss 12, a second after its lure, is matched; MapEntered then marks that followed summon
        // Lost, while the unmatched lure at 40 stays neither appeared nor lost.
        stage.Monster(12, At(51), "Dragon", 2, at: new Vector3(5, 0, 5));
        stage.Feed(summons.Consume);
        summons.Consume(new MapEntered(At(60), "elsewhere"), stage.World);
        Assert.Equal([(true, true, false), (true, false, false), (true, true, true)],
            summons.All.Select(each => (each.Mine, each.Appeared, each.Lost)));
    }

    [Fact]
    public void SummonLogThatDoesNotReadIsSetAsideNotWrittenOver()
    {
        // CreateTempSubdirectory gives an existing empty folder to hold a truncated JSON log.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "summons.json");
        File.WriteAllText(file, "{\"Round\":3,\"Summons\":[{");
        // The unreadable log loads as empty; the lure consumed next becomes its only summon.
        var summons = new BossSummons(file, ["Dragon"]);
        summons.Consume(new ConsumableUsed(DateTime.UtcNow, "Lure Dragon", 1), new World());
        summons.Save();

        // Save moved the broken text aside under .bad before writing the new log.
        Assert.Equal("{\"Round\":3,\"Summons\":[{", File.ReadAllText(file + ".bad"));
        // Reloading, even with no boss names, reads back the one saved summon.
        Assert.Single(new BossSummons(file, []).All);
    }

    [Fact]
    public void LuredBossAppearingInAPackIsSomeoneElsesSummon()
    {
        var stage = new Stage(T0);
        stage.Map(T0, 40);
        stage.Self(1, "Me", new Vector3(101, 0, 100));
        stage.Player(2, "Ann", new Vector3(100, 0, 106));
        stage.Player(3, "Bob", new Vector3(103, 0, 100));
        stage.Player(4, "Far", new Vector3(120, 0, 100));
        var summons = new BossSummons(null, ["Dragon"]);
        // Spawns the boss and feeds it, then a pack 0.1 seconds later on a grid five wide, then
        // one more wolf a second later, and feeds again so the tracker sees the pack and a later
        // event; wolf ids id*100+i stay below id*100+99 for these pack sizes.
        void Boss(int id, double at, Vector3 where, int pack)
        {
            stage.Monster(id, At(at), "Dragon", 2, at: where);
            stage.Feed(summons.Consume);
            for (var i = 0; i < pack; i++)
            {
                stage.Monster(id * 100 + i, At(at + 0.1), "Wolf", 0, at: where + new Vector3(i % 5, 0, i / 5));
            }
            stage.Monster(id * 100 + 99, At(at + 1), "Wolf", 0, at: where);
            stage.Feed(summons.Consume);
        }

        // Already there on arrival, in a pack or not, it is nobody's summon.
        Boss(5, 1, new Vector3(100, 0, 100), 20);
        Assert.Empty(summons.All);
        // At 20 seconds with a pack of 20 it is a summon; Bob at 3 units is named over Ann at 6
        // and Far at 20, while we, at 1 unit, are not, and Mine stays false with no lure used.
        Boss(10, 20, new Vector3(100, 0, 100), 20);
        var summon = Assert.Single(summons.All);
        Assert.Equal((false, true, "Bob", At(20)), (summon.Mine, summon.Appeared, summon.Summoner, summon.Time));

        // Nobody beside it: a summon without a summoner; a small group is no pack.
        Boss(20, 60, new Vector3(300, 0, 300), 20);
        // Boss 20, far from every player, is recorded with an empty summoner; boss 30 with only
        // five wolves is not recorded at all, leaving two entries.
        Boss(30, 90, new Vector3(500, 0, 500), 5);
        Assert.Equal([(false, "Bob"), (false, "")], summons.All.Select(each => (each.Mine, each.Summoner)));
    }

    [Fact]
    public void TowerRunFollowsFloorsAndEnds()
    {
        // A null file keeps runs in memory.
        var tower = new TowerTracker(null);
        tower.Consume(new TowerUpdate(T0, 1, TowerState.InRun));
        // A repeat of floor 1 adds no floor; floor 2 at 60 seconds closes floor 1 after 60
        // seconds.
        tower.Consume(new TowerUpdate(At(5), 1, TowerState.InRun));
        tower.Consume(new TowerUpdate(At(60), 2, TowerState.InRun));
        var first = tower.Current!;
        Assert.Equal([1, 2], first.Floors.Select(floor => floor.Floor));
        Assert.Equal(TimeSpan.FromSeconds(60), first.Floors[0].Duration);

        // A lower floor is a new run; the old one ends there.
        tower.Consume(new TowerUpdate(At(100), 1, TowerState.InRun));
        // Dropping to floor 1 started a second run; the first run and its last floor both end at
        // 100.
        Assert.Equal(2, tower.Runs.Count);
        Assert.Equal((At(100), At(100)), (first.End, first.Floors[1].End));
        // Finished closes the second run at 130 and clears Current.
        tower.Consume(new TowerUpdate(At(130), null, TowerState.Finished));
        Assert.Null(tower.Current);
        Assert.Equal(At(130), tower.Runs[1].End);

        // Out of the tower for over 90 seconds ends the run when it was left; a floor in time keeps it.
        tower.Consume(new TowerUpdate(At(200), 1, TowerState.Accept));
        // Leaving at 250 and returning on floor 2 at 300, 50 seconds out, keeps the same run.
        tower.Consume(new MapEntered(At(250), "c"));
        tower.Consume(new TowerUpdate(At(300), 2, TowerState.InRun));
        tower.Consume(new MapEntered(At(400), "c"));
        // At 450 the player has been out 50 seconds since 400; at 491 it is 91, over 90, so the
        // run ends, dated 400, when the tower was left.
        tower.Consume(new TitleShown(At(450), "Lobby"));
        Assert.NotNull(tower.Current);
        tower.Consume(new TitleShown(At(491), "Lobby"));
        Assert.Null(tower.Current);
        Assert.Equal(At(400), tower.Runs[2].End);
    }

    [Fact]
    public void TowerGainsAndKillsCreditTheCurrentFloorOnly()
    {
        var tower = new TowerTracker(null);
        // Gains and kills before any tower update credit nothing.
        tower.OnGain(1, 1, 1);
        tower.OnKill();
        // InTower true with no state still starts a run on floor 1.
        tower.Consume(new TowerUpdate(T0, 1, null, InTower: true));
        tower.OnGain(100, 10, 5);
        tower.OnKill();
        tower.Consume(new TowerUpdate(At(30), 2, TowerState.InRun));
        tower.OnGain(50, 0, 0);
        tower.OnKill();
        tower.OnKill();
        // InTower false stops crediting, so the last gain and kill are dropped.
        tower.Consume(new TowerUpdate(At(60), null, null, InTower: false));
        tower.OnGain(1000, 1000, 1000);
        tower.OnKill();

        var run = Assert.Single(tower.Runs);
        Assert.Equal([(100L, 10L, 5L, 1), (50L, 0L, 0L, 2)],
            run.Floors.Select(floor => (floor.Exp, floor.JobExp, floor.Gold, floor.Kills)));
        // Run totals sum the floors: 100 + 50 experience and 1 + 2 kills.
        Assert.Equal((150L, 3), (run.Exp, run.Kills));
    }

    [Fact]
    public void TowerStatsGiveFastestAndAverageOfFinishedFloors()
    {
        // Builds a floor with start and optional end in seconds from T0; a null end means
        // unfinished.
        TowerFloor Floor(int floor, int start, int? end) =>
            new() { Floor = floor, Start = At(start), End = end is { } e ? At(e) : null };
        var runs = new[]
        {
            new TowerRun { Floors = [Floor(2, 60, 90), Floor(1, 0, 60)] },
            new TowerRun { Floors = [Floor(1, 0, 40), Floor(2, 40, null)] },
        };

        // Floor 1 took 60 and 40 seconds, so fastest 40, average 50, count 2; floor 2 counts only
        // its finished 30 seconds. Floor order within a run does not matter, and results come
        // ordered by floor.
        Assert.Equal(
            [new FloorStats(1, TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(50), 2),
             new FloorStats(2, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30), 1)],
            TowerTracker.Stats(runs));
    }

    [Fact]
    public void PvpMatchResultIsRecordedOnceForOurSideAndKept()
    {
        // A random folder per run; the history is saved here and read back by a second tracker.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "pvp.json");
        var stage = new Stage(T0);
        stage.Self(1, "Me", default);
        stage.Player(2, "Ann", default);
        var pvp = new PvpTracker(file);
        // Opens the session; Ann's death by our hand at 5 seconds becomes a kill of the match.
        pvp.Consume(new PvpSessionChanged(T0, 3, 3, 0, false), stage.World);
        pvp.Consume(new Died(At(5), 2, 1, "Slash", 100), stage.World);

        // Arena counts rounds; our side is where the roster puts us, not the claimed team.
        var arena = Match("m1", 3, roundsA: 1, roundsB: 2, scoreA: 9, scoreB: 0, ["Ann"], ["Me", "Bob"]);
        pvp.Consume(new PvpMatchUpdated(At(60), arena), stage.World);
        // The same update twice records the match once.
        pvp.Consume(new PvpMatchUpdated(At(61), arena), stage.World);
        // The reward then adds 300 gold and 4 tokens to that result.
        pvp.Consume(new PvpRewarded(At(62), 300, 4, 0, false), stage.World);

        var result = pvp.Result!;
        Assert.Equal(("m1", true, 2, 1, 300L, 4), (result.MatchId, result.Won, result.Ours, result.Theirs, result.Gold, result.Tokens));
        Assert.Equal(["Me", "Bob"], result.OurTeam);
        Assert.Equal(("Me", "Ann"), (Assert.Single(result.Kills).Killer, result.Kills[0].Victim));
        // A kill inside a match is not kept as a channel kill.
        Assert.Empty(pvp.History.ChannelKills);
        // A new tracker reading the file finds the saved match.
        var kept = Assert.Single(new PvpTracker(file).History.Matches);
        Assert.Equal(("m1", true, 300L), (kept.MatchId, kept.Won, kept.Gold));

        // Conquest counts points.
        pvp.Consume(new PvpMatchUpdated(At(120), Match("m2", 5, 0, 1, 100, 80, ["Me"], ["Ann"])), stage.World);
        // Mode 5 is judged by score: we are on side A with 100 against 80, so a win though side B
        // leads in rounds.
        Assert.Equal(("m2", true, 100, 80), (pvp.Result!.MatchId, pvp.Result.Won, pvp.Result.Ours, pvp.Result.Theirs));
        Assert.Equal(2, pvp.History.Matches.Count);
    }

    [Fact]
    public void PvpEnemyIsAnyOtherPlayerOutsideThePartyOrOnTheOtherRoster()
    {
        var stage = new Stage(T0);
        stage.Self(1, "Me", default);
        stage.Player(2, "Pal", default);
        stage.Player(3, "Foe", default);
        stage.Player(4, "Mate", default);
        stage.Monster(5, T0, "Wolf", 0);
        // A party update RPC makes Pal, object 2, a party member.
        stage.Apply(stage.Rpc(T0, 1, "UpdateParty_T", ("party", Rec(("PartyId", 9), ("Members", new List<(string, object)[]>
        {
            new (string, object)[] { ("DisplayName", "Pal"), ("PlayerId", "b"), ("ObjectId", 2) },
        })))));
        var pvp = new PvpTracker(null);
        bool Enemy(int id) => pvp.IsEnemy(stage.World.Find(id)!, stage.World);

        // Outside a match, we and party member Pal are not enemies, the other players are, and the
        // monster is not.
        Assert.Equal([false, false, true, true, false], new[] { 1, 2, 3, 4, 5 }.Select(Enemy));

        pvp.Consume(new PvpSessionChanged(T0, 3, 3, 0, false), stage.World);
        // With a match in state 3 the rosters decide: Pal and Foe on the other side are enemies,
        // Mate on ours is not, and the monster still is not.
        pvp.Consume(new PvpMatchUpdated(T0, Match("m1", 3, 0, 0, 0, 0, ["Me", "Mate"], ["Pal", "Foe"], state: 3)), stage.World);
        Assert.Equal([false, true, true, false, false], new[] { 1, 2, 3, 4, 5 }.Select(Enemy));
    }

    [Fact]
    public void MarketCountsARepeatedListingOnce()
    {
        var book = new MarketBook(null);
        // Bob's listing gives its price as a string and no quantity; the test expects 40 and a
        // quantity of 1.
        const string search = """
            {"Items":[{"SellerName":"Ann","Listing":{"ListingId":"L1","ItemDisplayName":"Herb","UnitPrice":50,"AvailableQuantity":3}},
                      {"SellerName":"Bob","Listing":{"ListingId":"L2","ItemDisplayName":"Herb","UnitPrice":"40"}}]}
            """;
        book.Consume(new MarketReceived(T0, MarketMessage.Search, search));
        // The same search five minutes later adds no sighting.
        book.Consume(new MarketReceived(T0.AddMinutes(5), MarketMessage.Search, search));
        var herb = Assert.Single(book.Items);
        Assert.Equal([("Ann", 50L, 3), ("Bob", 40L, 1)], herb.Seen.Select(seen => (seen.Seller, seen.UnitPrice, seen.Quantity)));
        Assert.Equal(40, herb.RecentLowest);

        // A new price, or the same one much later, is a new sighting.
        book.Consume(new MarketReceived(T0.AddMinutes(6), MarketMessage.Stall,
            """{"listings":[{"listingId":"L1","itemDisplayName":"Herb","unitPrice":45,"sellerDisplayName":"Ann"}]}"""));
        // The stall reply, with camelCase keys, gave L1 at 45; the search again at 11 minutes adds
        // both 50 and 40 as new sightings, L2 eleven minutes after it was last recorded.
        book.Consume(new MarketReceived(T0.AddMinutes(11), MarketMessage.Search, search));
        Assert.Equal([50L, 40L, 45L, 50L, 40L], herb.Seen.Select(seen => seen.UnitPrice));
        Assert.Equal(40, herb.RecentLowest);

        // Truncated JSON is ignored and changes nothing.
        book.Consume(new MarketReceived(T0.AddMinutes(12), MarketMessage.Search, "{\"Items\":[{"));
        Assert.Equal(5, herb.Seen.Count);
    }

    [Fact]
    public void MarketOverviewReplacesOwnListingsAndAddsEachSaleOnce()
    {
        var book = new MarketBook(null);
        const string first = """
            {"PendingCoins":1200,"OwnListings":[{"ItemDisplayName":"Herb","UnitPrice":55,"AvailableQuantity":2,"SoldQuantity":1}],
             "Transactions":[{"TransactionId":"T1","CompletedAt":"2026-03-01T10:00:00Z","ItemDisplayName":"Herb","Quantity":1,"SellerProceeds":52,"BuyerDisplayName":"Cid"}]}
            """;
        book.Consume(new MarketReceived(T0, MarketMessage.Overview, first));
        // Two identical overviews leave one listing and one sale.
        book.Consume(new MarketReceived(T0, MarketMessage.Overview, first));
        Assert.Equal([new OwnListing("Herb", 55, 2, 1)], book.Listings);
        Assert.Equal((1200L, 52L, "Cid"), (book.PendingCoins, Assert.Single(book.Sales).Proceeds, book.Sales[0].Buyer));

        // A later overview replaces listings and pending coins outright; T1 again, even without an
        // item name, stays one sale, and T2 is added ahead of it.
        book.Consume(new MarketReceived(T0, MarketMessage.Overview, """
            {"PendingCoins":0,"OwnListings":[],
             "Transactions":[{"TransactionId":"T1","CompletedAt":"2026-03-01T10:00:00Z","Quantity":1},
                             {"TransactionId":"T2","CompletedAt":"2026-03-02T10:00:00Z","ItemDisplayName":"Ore","Quantity":2,"SellerProceeds":90}]}
            """));
        Assert.Empty(book.Listings);
        Assert.Equal(0, book.PendingCoins);
        Assert.Equal(["T2", "T1"], book.Sales.Select(sale => sale.Id));
    }

    [Fact]
    public void OpenWindowIsForgottenAfterItsTime()
    {
        var ui = new GameUiWatch();
        ui.Consume(new GameUiChanged(T0, GameUi.Other, true));
        ui.Consume(new GameUiChanged(T0, GameUi.Trade, true));

        // An Other window is forgotten between 29 and 31 seconds after it opened, and any window,
        // here Trade, between 9 and 11 minutes.
        Assert.True(ui.AnyOpen(At(29), each => each == GameUi.Other));
        Assert.False(ui.AnyOpen(At(31), each => each == GameUi.Other));
        Assert.True(ui.AnyOpen(T0.AddMinutes(9)));
        Assert.False(ui.AnyOpen(T0.AddMinutes(11)));
    }

    [Fact]
    public void OtherWindowClosesWhenSeenOnScreenOrOnMovement()
    {
        var ui = new GameUiWatch();
        ui.Consume(new GameUiChanged(T0, GameUi.Other, true));
        ui.Consume(new GameUiChanged(T0, GameUi.Trade, true));
        // Movement 0.3 seconds after Other opened keeps it; movement at 1 second closes Other but
        // not Trade.
        ui.Consume(new PlayerMoved(At(0.3)));
        Assert.Contains(GameUi.Other, ui.OpenNow);
        ui.Consume(new PlayerMoved(At(1)));
        Assert.Equal([GameUi.Trade], ui.OpenNow);

        ui.Consume(new GameUiChanged(At(2), GameUi.Other, true));
        // SeenOnScreen closes the Other window reopened at 2 seconds.
        ui.SeenOnScreen();
        Assert.Equal([GameUi.Trade], ui.OpenNow);
        ui.Consume(new GameUiChanged(At(3), GameUi.Trade, false));
        ui.Consume(new GameUiChanged(At(3), GameUi.ChatRoom, true));
        // After Trade closes, entering a map closes the ChatRoom too, leaving nothing open.
        ui.Consume(new MapEntered(At(4), "c"));
        Assert.False(ui.AnyOpen(At(4)));
    }

    [Fact]
    public void BuffGuardTellsMissingPresentAndExpiring()
    {
        var statuses = new[]
        {
            new StatusView("haste", StatusKind.Buff, null, 120, 300, 1, 1),
            new StatusView("might", StatusKind.Buff, null, 8, 300, 1, 1),
            new StatusView("aura", StatusKind.Stance, null, null, 0, 0, 1),
            new StatusView("ward", StatusKind.Buff, null, 0, 60, 1, 1),
        };

        // Results follow the requested order. With a threshold of 8, might at 8 seconds left is
        // Expiring, haste at 120 Present, shield Missing with no status, and the untimed stance
        // aura Present.
        var found = BuffGuard.Check(statuses, ["might", "haste", "shield", "aura"], 8);
        Assert.Equal([("might", GuardState.Expiring), ("haste", GuardState.Present), ("shield", GuardState.Missing), ("aura", GuardState.Present)],
            found.Select(each => (each.Id, each.State)));
        Assert.Null(found[2].Status);
        // With a threshold of 0, neither ward at 0 seconds nor might at 8 is Expiring.
        Assert.Equal([GuardState.Present, GuardState.Present], BuffGuard.Check(statuses, ["ward", "might"], 0).Select(each => each.State));
    }

    [Fact]
    public void BossWornThenBackToFullIsReportedOnceButNotWhenItDied()
    {
        var stage = new Stage(T0);
        // Both bosses spawn at 1000 of 1000 health.
        stage.Monster(10, T0, "Dragon", 2, health: 1000);
        stage.Monster(11, T0, "Wyrm", 2, health: 1000);
        var watch = new BossResetWatch();
        // Check returns the names of bosses passing the predicate, judged at the given time.
        List<string> Check(double seconds) => watch.Check(At(seconds), stage.World, boss => boss.IsBoss);

        Assert.Empty(Check(0));
        // Dragon drops to 850 and Wyrm to 920; both are full again at 1.5 seconds.
        stage.Health(10, At(1), 850);
        stage.Health(11, At(1), 920);
        Assert.Empty(Check(1));
        stage.Health(10, At(1.5), 1000);
        stage.Health(11, At(1.5), 1000);
        Assert.Empty(Check(1.5));
        // Only Dragon is reported, at the check half a second after it was full again; Wyrm's
        // smaller dip to 920 is not.
        Assert.Equal(["Dragon"], Check(2));
        // The same reset is not reported twice.
        Assert.Empty(Check(3));

        // Worn to 500 and then dead at 0, the Dragon's return to full is not reported.
        stage.Health(10, At(4), 500);
        Assert.Empty(Check(4));
        stage.Health(10, At(5), 0);
        Assert.Empty(Check(5));
        stage.Health(10, At(6), 1000);
        Assert.Empty(Check(6));
    }

    [Fact]
    public void StatusesAreAppliedRemovedAndTimedPerTarget()
    {
        // A catalog file marking only poison as a debuff.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, """{"statuses":{"poison":{"icon":"p.png","debuff":true}}}""");
        var tracker = new StatusTracker(StatusCatalog.Load(file));
        var stage = new Stage(T0);
        stage.Self(1, "Me", default);
        List<(string, double?)> View(int target, double seconds) =>
            tracker.View(target, At(seconds)).Select(view => (view.Id, view.SecondsLeft)).ToList();

        // Target 7 gets four statuses; the first number of each display is its seconds left.
        tracker.Consume(new StatusesShown(T0, 7,
            [new StatusDisplay("poison", 20, 1, 1), new StatusDisplay("haste", 30, 1, 2),
             new StatusDisplay("blink", 1, 1, 1), new StatusDisplay("aura", 0, 0, 1)], []), stage.World);
        // Buffs before debuffs; a status too short to count down shows no time left.
        Assert.Equal([("haste", 29.5), ("blink", null), ("aura", null), ("poison", 19.5)], View(7, 0.5));
        // At 20.5 seconds blink is gone and poison, just past its 20, shows 0 rather than a
        // negative time.
        Assert.Equal([("haste", 9.5), ("aura", null), ("poison", 0)], View(7, 20.5));
        // At 30.5 haste shows 0 and poison is gone; at 31 only the untimed aura remains.
        Assert.Equal([("haste", 0), ("aura", null)], View(7, 30.5));
        Assert.Equal([("aura", null as double?)], View(7, 31));

        // A display at 40 seconds resets haste to 60 with 3 stacks and removes aura, so at 50
        // haste has 50 left.
        tracker.Consume(new StatusesShown(At(40), 7, [new StatusDisplay("haste", 60, 3, 2)], ["aura"]), stage.World);
        var haste = Assert.Single(tracker.View(7, At(50)));
        Assert.Equal(("haste", 50.0, 3), (haste.Id, haste.SecondsLeft, haste.Stacks));

        // Own status changes apply to our object, 1, with no countdown, and the removal clears it.
        tracker.Consume(new OwnStatusChanged(T0, "might", 1, true), stage.World);
        Assert.Equal([("might", null as double?)], View(1, 100));
        tracker.Consume(new OwnStatusChanged(T0, "might", 1, false), stage.World);
        // Object 7 leaving clears all its statuses.
        tracker.Consume(new EntityLeft(At(41), new Entity(7)), stage.World);
        Assert.Empty(View(1, 100));
        Assert.Empty(View(7, 41));
    }

    [Fact]
    public void BossCastsAreShownAndCooldownsLearnedFromTwoCasts()
    {
        var stage = new Stage(T0);
        stage.Monster(10, T0, "Dragon", 2);
        stage.Monster(11, T0, "Wolf", 0);
        // The catalog gives Breath and Roar a 30-second cooldown; Roar's 2 sets its cast length
        // when the event gives a cast time of 0.
        var tracker = new BossSkillTracker(new BossSkillCatalog(
            [new BossInfo("Dragon", [new BossSkillInfo("Breath", 3, 30), new BossSkillInfo("Roar", 2, 30)])]));
        void Cast(int caster, double at, string skill, double castSeconds = 0) =>
            tracker.Consume(new CastStarted(At(at), caster, skill, 1, castSeconds, 0, 1), stage.World);

        Cast(10, 0, "Breath", 2.5);
        // The Wolf's cast adds no view.
        Cast(11, 0, "Bite", 1);
        var view = Assert.Single(tracker.View(At(1)));
        Assert.Equal((10, "Dragon", 1), (view.BossId, view.MonsterId, view.TargetId));
        // Breath ends at 2.5 seconds, the event's own cast time.
        Assert.Equal([new BossCast("Breath", T0, At(2.5))], view.Casts);
        Cast(10, 3, "Roar");
        // Roar's cast time of 0 falls back to the catalog's 2 seconds, ending at 5.
        Assert.Equal([new BossCast("Roar", At(3), At(5))], Assert.Single(tracker.View(At(4))).Casts);
        tracker.Consume(new CastEnded(At(4), 10, CastOutcome.Completed), stage.World);
        // CastEnded clears the casts shown.
        Assert.Empty(Assert.Single(tracker.View(At(4))).Casts);

        // The quickest gap wins where it beats 90% of the catalog; gaps of half a second are not gaps.
        Cast(10, 5, "Stomp");
        Cast(10, 17, "Stomp");
        // A second Stomp 0.3 seconds after the last is no gap.
        Cast(10, 17.3, "Stomp");
        Cast(10, 20, "Breath");
        Cast(10, 31, "Roar");
        // Breath's gap from 0 to 20 is 20, below 90% of 30, so it becomes the estimate; Roar's 3
        // to 31 is 28, not below 27, so the catalog's 30 stays; Stomp, not in the catalog, takes
        // 12 from 5 to 17.
        var skills = Assert.Single(tracker.View(At(32))).Skills.ToDictionary(skill => skill.SkillId);
        Assert.Equal([("Breath", 20.0, true), ("Roar", 30.0, false), ("Stomp", 12.0, true)],
            skills.Values.OrderBy(skill => skill.SkillId).Select(skill => (skill.SkillId, skill.Cooldown ?? 0, skill.Estimated)));
        // Breath was last cast at 20 with a 20-second estimate, so at 32 it is ready in 8, checked
        // to three decimal places.
        Assert.Equal(8, skills["Breath"].ReadyIn(At(32)), 3);

        // The Dragon's death removes its view.
        tracker.Consume(new Died(At(40), 10, 1, "", 1), stage.World);
        Assert.Empty(tracker.View(At(40)));
    }

    /// <summary>
    /// Drops the sub-second ticks and marks the result UTC.
    /// </summary>
    private static DateTime Seconds(DateTime time) => new(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

    /// <summary>
    /// Seconds since the Unix epoch; the tests pass UTC times.
    /// </summary>
    private static long Unix(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();

    /// <summary>
    /// Every report here names Dragon killed by Bob; aliveAt, when given, is when the boss was seen
    /// standing.
    /// </summary>
    private static BossReport Report(string region, int channel, long killedAt, long? aliveAt = null) =>
        new("Dragon", region, channel, killedAt, "Bob", null, aliveAt);

    private static WorldBossCatalog Catalog()
    {
        // A fresh temp file per call; map 7 holds Dragon with a 1800-second respawn.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, """[{"mapId":7,"respawnSeconds":1800,"bosses":["Dragon"]}]""");
        return WorldBossCatalog.Load(file);
    }

    /// <summary>
    /// Fills the values the trackers read here; state defaults to 5 and the rest are fixed.
    /// </summary>
    private static PvpMatchInfo Match(string id, int mode, int roundsA, int roundsB, int scoreA, int scoreB,
        List<string> teamA, List<string> teamB, int state = 5) =>
        new(id, mode, state, 2, roundsA, roundsB, 100, scoreA, scoreB, null, [], teamA, teamB, [], 0);

    /// <summary>A record as the decoder would give it, from a tiny in-code shape.</summary>
    private static Record Rec(params (string Name, object Value)[] members)
    {
        var writer = new WireWriter();
        // Shape writes each value into the writer as it builds that value's shape, so bytes and
        // shape follow one order for the decoder.
        var shape = Shape("", members, writer);
        var reader = new WireReader(writer.ToArray());
        // Decoding must succeed, since shape and bytes come from the same walk.
        Assert.True(ValueDecoder.TryDecode(shape, ref reader, out var value, out _));
        return (Record)value!;
    }

    /// <summary>
    /// Writes one value and returns its shape, recursing into members; ints go as signed varints
    /// under packedInt32, strings as packed UTF-8.
    /// </summary>
    private static FieldShape Shape(string name, object value, WireWriter writer)
    {
        switch (value)
        {
            case int number:
                writer.VarS(number);
                return new FieldShape { Name = name, Codec = "packedInt32" };
            case string text:
                writer.String(text);
                return new FieldShape { Name = name, Codec = "stringUtf8Packed" };
            // A member array writes nothing of its own; each member writes in turn and becomes a
            // field.
            case ValueTuple<string, object>[] members:
                return new FieldShape { Name = name, Fields = members.Select(member => Shape(member.Item1, member.Item2, writer)).ToList() };
            // A list writes its row count, then every row; the repeated shape takes its fields
            // from the first row, so rows must share one shape and the list must not be empty.
            case List<ValueTuple<string, object>[]> rows:
                writer.VarS(rows.Count);
                return new FieldShape { Name = name, Fields = rows.Select(row => Shape(name, row, writer)).ToList()[0].Fields, Repeated = true };
            default:
                // Any other value type is refused, naming the type.
                throw new ArgumentException(value.GetType().Name);
        }
    }

    /// <summary>A world filled the way the decoder fills it, on one connection.</summary>
    private sealed class Stage
    {
        /// <summary>
        /// The same link on every event, matching the Authenticated one.
        /// </summary>
        private const string Link = "10.0.0.1:7770#1";
        /// <summary>
        /// How many Events Feed has handed out; shared by every tracker fed from this stage, so
        /// each Feed only passes events added since the last one.
        /// </summary>
        private int _fed;

        public World World { get; } = new();
        public List<GameEvent> Events { get; } = [];

        /// <summary>
        /// Authenticating first makes Events[0] exist, and players spawn at its time.
        /// </summary>
        public Stage(DateTime start) => Apply(new Authenticated(start, Direction.Inbound, Link, 0, 1));

        /// <summary>
        /// World.Apply appends the game events it derives to Events, where Feed picks them up.
        /// </summary>
        public void Apply(NetEvent netEvent) => World.Apply(netEvent, Events);

        /// <summary>Hands the events not yet fed to a tracker.</summary>
        public void Feed(Action<GameEvent, World> consume)
        {
            // Advancing _fed as each event goes out lets a later Feed continue where this one
            // stopped.
            for (; _fed < Events.Count; _fed++)
            {
                consume(Events[_fed], World);
            }
        }

        /// <summary>
        /// Self and Player differ only in the owner value, 1 or 2, passed to the spawn; the tests
        /// expect owner 1 to be us.
        /// </summary>
        public void Self(int id, string name, Vector3 at) => Person(id, name, at, 1);

        public void Player(int id, string name, Vector3 at) => Person(id, name, at, 2);

        /// <summary>
        /// The name travels as DisplayName inside the PlayerController's VisualData record.
        /// </summary>
        private void Person(int id, string name, Vector3 at, int owner) =>
            Apply(new ObjectSpawned(Events[0].Time, Direction.Inbound, Link, 0, id, owner, new PrefabLayout { Name = "Player" }, null, null,
                [Value(id, "PlayerController", "VisualData", Rec(("Appearance", new (string, object)[] { ("DisplayName", name) })))], at));

        /// <summary>
        /// Monsters spawn with owner -1; health sets both max and current, and at, when given,
        /// places them.
        /// </summary>
        public void Monster(int id, DateTime time, string monsterId, int rank, int? summoner = null, Vector3? at = null, int health = 100)
        {
            var values = new List<SyncValue>
            {
                Value(id, "MonsterController", "Data", Rec(("Id", monsterId), ("Rank", rank), ("Team", 1))),
                Value(id, "HealthComponent", "maxHealthSync", health),
                Value(id, "HealthComponent", "healthSync", health),
            };
            // A summoner adds a SummonerSync reference to that object.
            if (summoner is { } owner)
            {
                values.Add(Value(id, "SummoningComponent", "SummonerSync", new ObjectRef(owner, true)));
            }
            Apply(new ObjectSpawned(time, Direction.Inbound, Link, 0, id, -1, new PrefabLayout { Name = "Monster" }, null, null, values, at));
        }

        /// <summary>
        /// Sends a current-health change only; max stays as spawned.
        /// </summary>
        public void Health(int id, DateTime time, int health) =>
            Apply(new SyncChanged(time, Direction.Inbound, Link, 0, Value(id, "HealthComponent", "healthSync", health)));

        /// <summary>
        /// A TraverseActive RPC on object 0 carrying the map id.
        /// </summary>
        public void Map(DateTime time, int mapId) => Apply(Rpc(time, 0, "TraverseActive", ("mapId", mapId)));

        /// <summary>
        /// An observers RPC with its arguments already decoded, in the given order.
        /// </summary>
        public RpcCalled Rpc(DateTime time, int id, string name, params (string Name, object? Value)[] args) =>
            new(time, Direction.Inbound, Link, 0, id, 0, null, RpcKind.ObserversRpc, 0, new RpcShape { Name = name },
                new DecodedValues(args.Select(arg => new KeyValuePair<string, object?>(arg.Name, arg.Value)).ToList(), true), false);

        /// <summary>
        /// A sync value for one field of one behaviour on object id.
        /// </summary>
        private static SyncValue Value(int id, string behaviour, string field, object value) =>
            new(id, 0, behaviour, 0, new SyncShape { Name = field }, value, true);
    }
}
