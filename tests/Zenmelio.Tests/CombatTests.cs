/*
 * Checks the combat log, the earnings counter and the two report builders by feeding them
 * hand-made game events against a fixed scene. Events are fed in order through each consumer's
 * Consume method, together with a World built by Scene. Times are offsets in seconds from one
 * fixed instant, so window, gap and duration rules can be traced in whole numbers. The report
 * tests skip the event stream and build FightRecord values directly.
 */
using Zenmelio.Capture;
using Zenmelio.Game;
using Zenmelio.Protocol;

namespace Zenmelio.Tests;

public class CombatTests
{
    /// <summary>
    /// Fixed base instant; every event time is T0 plus an offset in seconds, so asserted times can
    /// be compared exactly.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 3, 1, 20, 0, 0);
    /// <summary>
    /// Entity ids shared by the scene, the hit helpers and the hand-built fight records, so names
    /// and ids line up in every test.
    /// </summary>
    private const int Ann = 1, Bob = 2, Cat = 3, Golem = 10, Imp = 11;

    private static DateTime At(double seconds) => T0.AddSeconds(seconds);

    /// <summary>Ann is us, Bob and Cat other players, Golem a boss and Imp a monster.</summary>
    private static World Scene()
    {
        var world = new World();
        world.Remember(new WorldMemory
        {
            Connection = "c",
            SelfId = Ann,
            Entities =
            [
                new() { Id = Ann, Kind = EntityKind.Player, Name = "Ann" },
                new() { Id = Bob, Kind = EntityKind.Player, Name = "Bob" },
                new() { Id = Cat, Kind = EntityKind.Player, Name = "Cat" },
                new() { Id = Golem, Kind = EntityKind.Monster, MonsterId = "Golem", Rank = MonsterRank.Boss },
                new() { Id = Imp, Kind = EntityKind.Monster, MonsterId = "Imp", Level = 5 },
            ],
        });
        // The Authenticated event carries the same connection name "c" that the memory was stored
        // under.
        world.Apply(new Authenticated(T0, Direction.Inbound, "c", 0, 1), []);
        return world;
    }

    /// <summary>
    /// Defaults to an ordinary melee hit on the player side; enemy hits must pass CombatSide.Enemy
    /// explicitly, as the death and worst-skill tests do.
    /// </summary>
    private static DamageDealt Hit(double at, int attacker, int target, long amount, string skill = "Slash",
        CombatSide side = CombatSide.Player, HitResult result = HitResult.Normal) =>
        new(At(at), attacker, target, skill, amount, result, DamageKind.Melee, 0, 1, side, false, false);

    private static CastStarted Cast(double at, int caster, string skill, int target, double seconds = 1) =>
        new(At(at), caster, skill, 1, seconds, 0, target);

    /// <summary>
    /// Arguments are taken in the order exp, level, coins, jobExp, jobLevel but passed to the event
    /// as exp, level, jobExp, jobLevel, coins, so named arguments such as coins: stay correct.
    /// </summary>
    private static ExpCoinsChanged Totals(double at, long exp, int level, long coins = 0, long jobExp = 0, int jobLevel = 1) =>
        new(At(at), exp, level, jobExp, jobLevel, coins);

    /// <summary>
    /// Each event is fed in the order given, because fight closing, heal landing windows and death
    /// lookback all depend on what came before.
    /// </summary>
    private static void Feed(CombatLog log, World world, params GameEvent[] events)
    {
        foreach (var gameEvent in events)
        {
            log.Consume(gameEvent, world);
        }
    }

    private static void Feed(Earnings earnings, World world, params GameEvent[] events)
    {
        foreach (var gameEvent in events)
        {
            earnings.Consume(gameEvent, world);
        }
    }

    [Fact]
    public void FightClosesAfterThirtySecondsWithoutHitsAndAShortOneIsDropped()
    {
        var world = Scene();
        var log = new CombatLog(null);
        Feed(log, world, Hit(0, Ann, Imp, 10), Hit(2, Ann, Imp, 10), Hit(32, Ann, Imp, 10));
        // The last hit is at 32 s, so the fight is still live at exactly 62 s (32 + 30) and over a
        // tenth of a second later.
        Assert.True(log.FightLive(At(62)));
        Assert.False(log.FightLive(At(62.1)));
        // A fight that has gone quiet is only moved into Session.Fights when the next hit arrives,
        // not when FightLive reports it over.
        Assert.Empty(log.Session!.Fights);

        Feed(log, world, Hit(63, Ann, Imp, 10), Hit(63.5, Ann, Imp, 10));
        var closed = Assert.Single(log.Session.Fights);
        // The closed fight spans its first and last hit, 0 s to 32 s, not the 30 s timeout after
        // it.
        Assert.Equal((At(0), At(32)), (closed.Start, closed.End));
        Assert.Equal(At(63), log.CurrentFight!.Start);

        // Half a second of swings is no fight worth keeping.
        Feed(log, world, Hit(100, Ann, Imp, 10));
        // The fight from 63 s to 63.5 s is dropped when the hit at 100 s closes it, so the count
        // stays at one.
        Assert.Single(log.Session.Fights);
        Assert.Equal(At(100), log.CurrentFight!.Start);
    }

    [Fact]
    public void HealIsCreditedToTheCasterWhenItLandsOnItsTargetInTime()
    {
        var world = Scene();
        var log = new CombatLog(null);
        // Bob's one-second Heal cast at 10 s on Ann lands at 11.2 s and is credited to Bob. The 70
        // on Cat and the 40 at 12.6 s are not credited to him.
        Feed(log, world, Hit(0, Ann, Imp, 10), Cast(10, Bob, "Heal", Ann, seconds: 1),
            new Healed(At(11.2), Ann, 300),
            new Healed(At(11.2), Cat, 70),      // another target than the cast's
            new Healed(At(12.6), Ann, 40),      // past the landing window
            Cast(20, Cat, "Sanctuary", Ann, seconds: 0), new Healed(At(20.5), Bob, 25));

        var healing = log.CurrentFight!.Groups.Where(group => group.Kind == MeterKind.Healing)
            .Select(group => (group.ActorId, group.SkillId, group.Total)).ToList();
        // The zero-second Sanctuary on Ann is still credited with the 25 that lands on Bob half a
        // second later, so only Bob and Cat appear.
        Assert.Equal(new[] { (Bob, "Heal", 300L), (Cat, "Sanctuary", 25L) }, healing);
        Assert.Equal("Bob", log.CurrentFight.Actors[Bob].Name);
    }

    [Fact]
    public void PlayerDeathKeepsTheKillingBlowAndTheHitsOfTheTenSecondsBefore()
    {
        var world = Scene();
        var log = new CombatLog(null);
        Feed(log, world,
            Hit(2, Golem, Ann, 50, "Stomp", CombatSide.Enemy),
            Hit(8, Golem, Ann, 60, "Stomp", CombatSide.Enemy),
            Hit(12, Golem, Ann, 70, "Smash", CombatSide.Enemy, HitResult.Critical),
            new Died(At(15), Ann, Golem, "Smash", 500),
            new Died(At(16), Imp, Ann, "Slash", 5));

        // Only Ann's death becomes a death record; the Imp dying to Ann at 16 s is recorded as a
        // kill instead.
        var death = Assert.Single(log.CurrentFight!.Deaths);
        Assert.Equal(("Ann", true, "Golem", "Golem"), (death.Victim, death.VictimIsSelf, death.Killer, death.KillerMonsterId));
        // The lookback covers 5 s to 15 s, so the Stomp at 2 s is left out. Each entry gives
        // seconds before death, newest first: the killing blow at 0, the critical Smash at 3 (15 −
        // 12), the Stomp at 7.
        Assert.Equal(
            [
                new DeathHit(0, "Golem", "Smash", 500, false, true),
                new DeathHit(3, "Golem", "Smash", 70, true, false),
                new DeathHit(7, "Golem", "Stomp", 60, false, false),
            ],
            death.Hits);
        Assert.Equal(new KillEntry(Ann, "Imp", At(16)), Assert.Single(log.CurrentFight.Kills));
        // Golem is listed because it was given the Boss rank in the scene.
        Assert.Contains("Golem", log.CurrentFight.Bosses);
    }

    [Fact]
    public void WorstEnemySkillCountsEachPlayerItHit()
    {
        var world = Scene();
        var log = new CombatLog(null);
        Feed(log, world, Hit(2, Golem, Ann, 50, "Smash", CombatSide.Enemy), Hit(3, Golem, Bob, 60, "Smash", CombatSide.Enemy),
            Hit(4, Golem, Ann, 70, "Smash", CombatSide.Enemy));

        var worst = Assert.Single(CombatLog.WorstEnemySkills([log.CurrentFight!], 5));
        // Three Smash hits total 50 + 60 + 70 = 180. Victims counts distinct players, and Ann was
        // hit twice, so it is 2.
        Assert.Equal(("Smash", "Golem", 180L, 3, 2), (worst.SkillId, worst.Enemy, worst.Total, worst.Hits, worst.Victims));
    }

    [Fact]
    public void FlushSavesTheSessionAsJsonInItsFolderKeepingTheNewestSessions()
    {
        // A unique temp folder keeps parallel runs from seeing each other's session files.
        var folder = Path.Combine(Path.GetTempPath(), "zenmelio-" + Guid.NewGuid().ToString("N"));
        try
        {
            var world = Scene();
            // KeepSessions = 1 means that after each flush only the newest session file may remain
            // in the folder.
            var log = new CombatLog(folder) { KeepSessions = 1 };
            Feed(log, world, Hit(0, Ann, Imp, 100), Hit(6, Ann, Imp, 50, "Fire"), Hit(7, Golem, Ann, 30, "Stomp", CombatSide.Enemy));
            log.Flush();

            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.Equal(Path.Combine(folder, log.Session!.Id + ".json"), file);
            var fight = Assert.Single(CombatLog.Load(file)!.Fights);
            // Ann's damage is the Slash 100 plus the Fire 50; the enemy Stomp on her does not
            // count towards it.
            Assert.Equal(150, fight.Groups.Where(group => group.Kind == MeterKind.Damage && group.ActorId == Ann).Sum(group => group.Total));
            Assert.Equal(new[] { 100L, 50L }, fight.Timeline[MeterKind.Damage][Ann]);
            Assert.True(fight.Actors[Ann].IsSelf);

            // A new map starts a new session; past the number kept, the oldest file goes.
            Feed(log, world, new MapSwitched(At(100), 2), Hit(101, Ann, Imp, 10), Hit(103, Ann, Imp, 10));
            log.Flush();
            var newest = Path.Combine(folder, log.Session!.Id + ".json");
            Assert.NotEqual(file, newest);
            // The MapSwitched event opened a new session with a new id, and its flush removed the
            // older file.
            Assert.Equal(newest, Assert.Single(Directory.GetFiles(folder)));
        }
        finally
        {
            // Deleting in finally removes the folder even when an assertion above fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ExpAcrossALevelUpIsTheRestOfEachLevelPassedPlusTheNewProgress()
    {
        var world = Scene();
        var earnings = new Earnings { ExpTable = [100, 200, 300, 400] };
        // Going from 80 exp at level 1 to 50 at level 2 gains the rest of level 1 (100 − 80 = 20)
        // plus 50, which is 70.
        Feed(earnings, world, Totals(0, 80, 1), Totals(1, 50, 2));
        Assert.Equal(70, earnings.Exp);

        Feed(earnings, world, Totals(2, 30, 4));
        // From 50 at level 2 to 30 at level 4 adds the rest of level 2 (200 − 50 = 150), all of
        // level 3 (300) and the new 30.
        Assert.Equal(70 + 150 + 300 + 30, earnings.Exp);
        Assert.Equal(3, earnings.LevelUps);
        Assert.Equal((370L, (TimeSpan?)TimeSpan.FromHours(1)), earnings.LevelUp(370));
    }

    [Fact]
    public void UntrustedReadingsMeasureNothingButBecomeTheNewBase()
    {
        var world = Scene();
        var earnings = new Earnings { ExpTable = [100, 200, 300, 400, 1000, 1000, 1000, 1000, 1000] };
        // Level 5 needs 1000, and the jump from 100 to 1200 is 1100, more than a whole level, so
        // it measures nothing but still becomes the base.
        Feed(earnings, world, Totals(0, 100, 5), Totals(1, 1200, 5));      // more than a whole level in one
        Assert.Equal(0, earnings.Exp);

        Feed(earnings, world, Totals(2, 1300, 5));
        // Measured from the untrusted 1200, the reading of 1300 adds 100.
        Assert.Equal(100, earnings.Exp);

        // A level drop, a jump from level 4 to 8 and a job level of zero follow; none adds exp or
        // a level-up, yet Level tracks the last reading.
        Feed(earnings, world, Totals(3, 500, 4), Totals(4, 10, 8), Totals(5, 20, 8, jobLevel: 0));
        Assert.Equal(100, earnings.Exp);
        Assert.Equal(0, earnings.LevelUps);
        Assert.Equal(8, earnings.Level);
    }

    [Fact]
    public void GoldCountsOnlyWithAKillOrAPickupNearby()
    {
        var world = Scene();
        var earnings = new Earnings();
        // The pickup at 1 s is nine seconds before the coin rise at 10 s, so the 200 goes to
        // UnmatchedGold rather than Gold.
        Feed(earnings, world, Totals(0, 0, 1, coins: 1000), new ItemsPicked(At(1), 50), Totals(10, 0, 1, coins: 1200));
        Assert.Equal((0L, 200L), (earnings.Gold, earnings.UnmatchedGold));

        Feed(earnings, world, new ItemsPicked(At(20), 50), Totals(21, 0, 1, coins: 1250));
        Feed(earnings, world, new Died(At(30), Imp, Ann, "Slash", 9), Totals(31, 0, 1, coins: 1260));
        // The 50 one second after a pickup and the 10 one second after a kill are matched, so Gold
        // = 50 + 10.
        Assert.Equal((60L, 200L), (earnings.Gold, earnings.UnmatchedGold));
        Assert.Equal(10, earnings.ByMonster.Single(monster => monster.MonsterId == "Imp").Gold);
    }

    [Fact]
    public void NothingCountsWhilePausedAndThePauseShiftsTheClock()
    {
        var world = Scene();
        var earnings = new Earnings { ExpTable = [100, 200] };
        Feed(earnings, world, Totals(0, 10, 1), Totals(10, 20, 1));
        // The reading at 0 s only sets the base; ExpSince is the time of the first gain, at 10 s.
        Assert.Equal(At(10), earnings.ExpSince);

        earnings.SetPaused(true, At(20));
        Feed(earnings, world, new Died(At(30), Imp, Ann, "Slash", 9), Totals(31, 50, 2),
            Hit(32, Ann, Imp, 500));
        // Paused from 20 s to 620 s, which is 600 s, so the kill, the exp rise and the hit in
        // between count for nothing.
        earnings.SetPaused(false, At(620));

        Assert.Equal((10L, 0, 0, 0, 0L), (earnings.Exp, earnings.LevelUps, earnings.Kills, earnings.MyKills, earnings.SelfDamage));
        Assert.Equal(TimeSpan.FromMinutes(10), earnings.PausedTime);
        // ExpSince moves forward by the 600 s paused: 10 + 600 = 610.
        Assert.Equal(At(610), earnings.ExpSince);

        // Counting resumes from the reading taken while paused.
        Feed(earnings, world, Totals(630, 55, 2));
        // The resumed reading of 55 is compared with the 50 seen while paused, so only 5 is added.
        Assert.Equal(15, earnings.Exp);
    }

    [Fact]
    public void InTheTowerKillsAreOnlyAnnouncedAndGainsOnlyReported()
    {
        var world = Scene();
        var earnings = new Earnings();
        var killed = 0;
        var gained = new List<(long, long, long)>();
        earnings.Killed += () => killed++;
        earnings.Gained += (exp, job, gold) => gained.Add((exp, job, gold));

        earnings.InTower = true;
        Feed(earnings, world, Totals(0, 0, 1, coins: 0), Hit(1, Ann, Imp, 40),
            new Died(At(2), Imp, Ann, "Slash", 9), Totals(2.1, 30, 1, coins: 5, jobExp: 4));
        // In the tower the kill fires Killed once and the reading fires Gained with exp 30, job
        // exp 4 and gold 5, but none of the counters move.
        Assert.Equal(1, killed);
        Assert.Equal(new[] { (30L, 4L, 5L) }, gained);
        Assert.Equal((0L, 0L, 0L, 0, 0L), (earnings.Exp, earnings.JobExp, earnings.Gold, earnings.Kills, earnings.SelfDamage));

        // Outside it the same kill counts and its gains are credited to the monster.
        earnings.InTower = false;
        Feed(earnings, world, new Died(At(10), Imp, Ann, "Slash", 9), Totals(10.1, 50, 1, coins: 5));
        // Out of the tower exp rises from 30 to 50, which adds 20. The coins stay at 5, so the
        // kill brings no gold.
        Assert.Equal((2, 20L, 1, 1), (killed, earnings.Exp, earnings.Kills, earnings.MyKills));
        Assert.Equal(20, earnings.ByMonster.Single(monster => monster.MonsterId == "Imp").Exp);
    }

    /// <summary>
    /// Builds a finished fight with a fixed roster: Ann is self, Bob is in the party, Cat is
    /// neither, and Golem is a monster.
    /// </summary>
    private static FightRecord Fight(double from, double to, params HitGroup[] groups) => new()
    {
        Start = At(from),
        End = At(to),
        Groups = [.. groups],
        Actors = new()
        {
            [Ann] = new() { Name = "Ann", IsSelf = true },
            [Bob] = new() { Name = "Bob", InParty = true },
            [Cat] = new() { Name = "Cat" },
            [Golem] = new() { Name = "Golem", IsMonster = true, MonsterId = "Golem" },
        },
    };

    /// <summary>
    /// MaxHit is total divided by hits, so a 300 total over 3 hits has a biggest hit of 100.
    /// </summary>
    private static HitGroup Group(MeterKind kind, int actor, string skill, string enemy, long total, int hits = 1) =>
        new() { Kind = kind, ActorId = actor, SkillId = skill, Enemy = enemy, Total = total, Hits = hits, MaxHit = total / hits };

    [Fact]
    public void BattleReportSumsThePartyOverTheFightsInTheWindow()
    {
        var first = Fight(0, 10,
            Group(MeterKind.Damage, Ann, "Slash", "Golem", 300, 3), Group(MeterKind.Damage, Ann, "Fire", "Imp", 100),
            Group(MeterKind.Damage, Bob, "Slash", "Golem", 200), Group(MeterKind.Damage, Cat, "Slash", "Golem", 1000),
            Group(MeterKind.Taken, Ann, "Smash", "Golem", 120), Group(MeterKind.Taken, Cat, "Smash", "Golem", 900),
            Group(MeterKind.Healing, Bob, "Heal", "", 50));
        first.Deaths.Add(new DeathRecord { Victim = "Ann", Time = At(5), KillerMonsterId = "Golem" });
        var second = Fight(20, 30, Group(MeterKind.Damage, Ann, "Slash", "Golem", 200));
        var outside = Fight(100, 110, Group(MeterKind.Damage, Ann, "Slash", "Golem", 5000));

        // The fights are passed out of time order, and the one at 100–110 s falls outside the 0–60
        // s window.
        var report = BattleReport.Build([outside, second, first], At(0), At(60));

        // Fighting is the two 10-second fights in the window.
        Assert.Equal(TimeSpan.FromSeconds(20), report.Fighting);
        // Cat dealt 1000 but is neither self nor party, so only Ann and Bob are listed.
        Assert.Equal(new[] { "Ann", "Bob" }, report.Players.Select(player => player.Name));
        var ann = report.Players[0];
        // Ann's damage is 300 + 100 + 200 = 600, and 600 over 20 s is 30 per second. Her biggest
        // hit is the single 200 Slash, larger than 300/3 = 100.
        Assert.Equal((600L, 30.0, 120L, 1, "Slash", 200L), (ann.Damage, ann.Dps, ann.Taken, ann.Deaths, ann.TopSkill, ann.BiggestHit));
        Assert.Equal(50, report.Players[1].Healing);
        // Only Smash on party members counts, so Cat's 900 is left out.
        Assert.Equal(new[] { ("Smash", 120L) }, report.EnemySkills.Select(line => (line.SkillId, line.Total)));
        Assert.Equal(new[] { ("Golem", 500L, 5.0 / 6), ("Imp", 100L, 1.0 / 6) },
            report.TargetsOf("Ann").Select(line => (line.Enemy, line.Total, line.Share)));
        Assert.Equal(new[] { ("Slash", 0.833), ("Fire", 0.167) },
            report.SkillsOf("Ann", MeterKind.Damage).Select(line => (line.SkillId, Math.Round(line.Share, 3))));

        // The enemies filter keeps only groups whose enemy is Golem, dropping Ann's 100 on Imp.
        var golemOnly = BattleReport.Build([first, second], At(0), At(60), enemies: enemy => enemy == "Golem");
        Assert.Equal(500, golemOnly.Players.Single(player => player.Name == "Ann").Damage);
    }

    [Fact]
    public void BossBreakdownSplitsABossIntoRoundsAtItsResets()
    {
        var opener = Fight(0, 20, Group(MeterKind.Damage, Ann, "Slash", "Golem", 300),
            Group(MeterKind.Damage, Bob, "Slash", "Golem", 100), Group(MeterKind.Damage, Ann, "Fire", "Imp", 999));
        // BossLowest holds the lowest fraction of the Golem's health reached in that fight, 0.4
        // here.
        opener.BossLowest["Golem"] = 0.4;
        var retry = Fight(60, 90, Group(MeterKind.Damage, Ann, "Slash", "Golem", 500),
            Group(MeterKind.Damage, Bob, "Heavy", "Golem", 500), Group(MeterKind.Taken, Bob, "Smash", "Golem", 80, 2));
        // The reset recorded in the retry starts a second round, so the two fights become rounds 1
        // and 2 of 2.
        retry.BossResets.Add("Golem");
        retry.Kills.Add(new KillEntry(Bob, "Golem", At(89)));

        // Fights are passed newest first, yet the rounds come out in time order.
        var fights = BossBreakdown.Build([retry, opener], At(0), At(120), new HashSet<string> { "Golem" });

        Assert.Equal(new[] { (1, 2), (2, 2) }, fights.Select(fight => (fight.Round, fight.Rounds)));
        var (first, second) = (fights[0], fights[1]);
        // Round 1 counts only damage to the Golem, 300 + 100, not the 999 on the Imp, and it ends
        // without a kill.
        Assert.Equal((400L, (DateTime?)null, (double?)0.4), (first.Damage, first.Killed, first.Lowest));
        // Shares are each player's part of the round's boss damage: 300/400 and 100/400.
        Assert.Equal(new[] { ("Ann", 0.75), ("Bob", 0.25) }, first.Players.Select(line => (line.Name, line.Share)));
        Assert.Equal((1000L, 80L, (DateTime?)At(89), "Bob", TimeSpan.FromSeconds(30)),
            (second.Damage, second.Taken, second.Killed, second.Killer, second.Fighting));
        Assert.Equal(("Bob", "Heavy", 80L), (second.Players[0].Name, second.Players[0].TopSkill, second.Players[0].Taken));
        // Smash hit Bob twice for 80 in total, so its biggest hit is 80/2 = 40.
        Assert.Equal(new BossSkillLine("Smash", 0, 2, 80, 40, 1), Assert.Single(second.Skills));
    }
}
