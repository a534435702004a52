/*
 * Builds one played session for the whole test class and checks each part of the program's output
 * against it. PlayedSession encodes session.json with the game schema into timed datagrams. It
 * decodes them with LiteNetLibDecoder into connection events and transport messages, then replays
 * those through a Pipeline that writes its timeline and errors into string writers. It saves into
 * a fresh temporary folder and parses the pipeline's summary JSON. Three tests make their own runs
 * instead: a live capture with its replay, a replay of the records written to a capture file, and
 * a session cut after 40 datagrams and then resumed.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using SpiritVale;
using Zenmelio.Capture;
using Zenmelio.Game;
using Zenmelio.Protocol;

namespace Zenmelio.Tests;

/// <summary>
/// The stand-in game's session, turned into its datagrams without sockets, decoded by
/// LiteNetLibDecoder and run once through the start's pipeline, saved and summed up.
/// </summary>
public sealed class PlayedSession
{
    /// <summary>
    /// Schema and name files are read from the data folder beside the test binaries;
    /// GameSchema.Load, Pipeline and GameNames all take their path from here.
    /// </summary>
    public static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// Base time for every datagram: each encoded offset in seconds is added to it, so a step at
    /// 0.5 is stamped half a second later, and printed times in the timeline are checked against
    /// values built from it.
    /// </summary>
    public static readonly DateTime Start = new(2026, 12, 17, 18, 0, 0);

    /// <summary>
    /// Property initialisers run before the constructor body, so this folder already exists when
    /// Play writes into it; each fixture instance gets its own folder.
    /// </summary>
    public string Folder { get; } = NewFolder();
    public StringWriter Timeline { get; } = new();
    public StringWriter Errors { get; } = new();
    public List<object> Records { get; }
    public Pipeline Pipeline { get; }
    public JsonElement Summary { get; }

    public PlayedSession()
    {
        // Decoding, replaying, saving and summing up must stay in this order: Save writes the logs
        // and decoder memory that tests read from Folder, and the summary is taken only after the
        // whole replay.
        Records = Decode(Datagrams());
        Pipeline = Play(Records, Folder, Timeline, Errors);
        Pipeline.Save();
        Summary = JsonDocument.Parse(Pipeline.Summary()).RootElement;
    }

    /// <summary>
    /// Encodes session.json into (seconds from Start, direction, payload) tuples; tests that index
    /// into this list or take a prefix of it rely on the order the encoder returns.
    /// </summary>
    public static List<(double At, Direction Direction, byte[] Payload)> Datagrams() =>
        new SessionEncoder(GameSchema.Load(Data)).Encode(Path.Combine(AppContext.BaseDirectory, "session.json"));

    /// <summary>As a capture decodes them: each datagram's connection changes, then its messages.</summary>
    public static List<object> Decode(IEnumerable<(double At, Direction Direction, byte[] Payload)> datagrams)
    {
        // One decoder serves the whole list, so connection state built from earlier datagrams is
        // still there for later ones.
        var decoder = new LiteNetLibDecoder();
        var records = new List<object>();
        foreach (var (at, direction, payload) in datagrams)
        {
            var messages = new List<TransportMessage>();
            var changes = new List<ConnectionEvent>();
            // Every datagram gets the same loopback endpoint on port 7770, so all of them fall on
            // one connection.
            decoder.Decode(new Datagram(Start.AddSeconds(at), direction, new IPEndPoint(IPAddress.Loopback, 7770), 40000, payload),
                messages, changes);
            // Changes go in before messages, which puts the accept event ahead of the first
            // message and the close after the last; the transport test checks both ends.
            records.AddRange(changes);
            records.AddRange(messages);
        }

        return records;
    }

    /// <summary>
    /// Replays records into a new Pipeline that writes into the given folder, but does not save;
    /// callers that need files on disk call Save themselves.
    /// </summary>
    public static Pipeline Play(IEnumerable<object> records, string folder, TextWriter timeline, TextWriter errors)
    {
        var pipeline = new Pipeline(Data, folder, timeline, errors);
        pipeline.Replay(records);
        return pipeline;
    }

    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens, so each call creates a new,
    /// empty folder and returns its full path.
    /// </summary>
    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenmelio-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>One test for each job of the program, through the program as it joins its parts.</summary>
public class JobTests(PlayedSession played) : IClassFixture<PlayedSession>
{
    /// <summary>
    /// Each view of the summary is a top-level property named after it, such as Meter or Bosses;
    /// GetProperty throws when the view is absent, which fails the test.
    /// </summary>
    private JsonElement Summary(string view) => played.Summary.GetProperty(view);

    /// <summary>
    /// Keeps only the timeline part of a run's output: everything before the first line that opens
    /// with "{", minus the "Datagrams:" count lines that differ between a live capture and its
    /// replay. If no such line exists, IndexOf returns -1 and the range throws, so callers must
    /// pass output that contains one.
    /// </summary>
    private static string[] Timeline(string output) =>
        output[..output.IndexOf("\n{", StringComparison.Ordinal)].Split('\n').Where(line => !line.StartsWith("Datagrams:")).ToArray();

    [Fact]
    public void LiveCaptureFollowsTheStandInGameAndItsRecordingReplaysTheSame()
    {
        var folder = PlayedSession.NewFolder();
        var session = Path.Combine(folder, "session.json");
        // A two-step session: an authentication, then the spawn of a player object owned by that
        // client, whose display name should come out as a SelfIdentified event.
        File.WriteAllText(session, """
            {"steps":[{"at":0.5,"kind":"authenticated","clientId":1},
            {"at":0.6,"kind":"spawn","objectId":100,"prefab":"Player","owner":1,"position":[0,0,0],
             "sync":{"PlayerController":{"VisualData":{"Appearance":{"DisplayName":"Aster"}}}}}]}
            """);
        var recording = Path.Combine(folder, "live.zcap");
        var output = new StringWriter();
        using var stop = new CancellationTokenSource();
        // The capture runs on a pool thread until the token is cancelled, recording to live.zcap
        // and printing its timeline to output.
        var capture = Task.Run(() => Program.Run(["capture", "--record", recording, "--data", folder], output, TextWriter.Null, stop.Token));
        using (var game = Process.Start(Path.Combine(AppContext.BaseDirectory, "SpiritVale"), [session, "--wait", "4"]))
        {
            // Each wait is capped at 30 seconds, so a hung process or capture fails the test
            // instead of stalling it.
            Assert.True(game.WaitForExit(30_000));
            Assert.Equal(0, game.ExitCode);
        }

        // A second's pause after the game exits gives the capture time to take in the last
        // datagrams before it is cancelled.
        Thread.Sleep(1000);
        stop.Cancel();
        Assert.True(capture.Wait(30_000));
        Assert.Equal(0, capture.Result);
        Assert.Contains("SelfIdentified { Time = ", output.ToString());
        // At least one datagram must have been counted, meaning the capture really saw traffic.
        Assert.Matches("Datagrams: [1-9]", output.ToString());

        var replay = new StringWriter();
        // The recording is replayed offline; its timeline, with Datagrams lines dropped, must
        // match the live one line for line.
        Assert.Equal(0, Program.Run(["replay", recording, "--data", PlayedSession.NewFolder()], replay, TextWriter.Null, default));
        Assert.Equal(Timeline(output.ToString()), Timeline(replay.ToString()));
    }

    [Fact]
    public void TransportDecodingDeliversEveryMessageInOrderBetweenTheAcceptAndTheClose()
    {
        var messages = played.Records.OfType<TransportMessage>().ToList();
        // Reads the first four bytes of each payload as a uint32 tick, the same prefix the
        // protocol tests put in front of every message body.
        var ticks = messages.Select(message => BitConverter.ToUInt32(message.Payload)).ToList();
        using var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "session.json")));

        Assert.Equal(ConnectionChange.Accepted, Assert.IsType<ConnectionEvent>(played.Records[0]).Change);
        Assert.Equal(ConnectionChange.Closed, Assert.IsType<ConnectionEvent>(played.Records[^1]).Change);
        // There must be exactly one transport message for each step of session.json.
        Assert.Equal(session.RootElement.GetProperty("steps").GetArrayLength(), messages.Count);
        // Ticks must already be in ascending order, so messages arrive in the order the session
        // stepped.
        Assert.Equal(ticks.Order(), ticks);
    }

    [Fact]
    public void RecordedTranscriptReplaysToTheSameTimelineWithoutTheGame()
    {
        var folder = PlayedSession.NewFolder();
        var file = Path.Combine(folder, "session.zcap");
        // Records are written back in decoded order. Anything that is not a TransportMessage is
        // cast to ConnectionEvent, the only other type Decode produces.
        using (var writer = new CaptureFileWriter(file))
        {
            foreach (var record in played.Records)
            {
                if (record is TransportMessage message)
                {
                    writer.Write(message);
                }
                else
                {
                    writer.Write((ConnectionEvent)record);
                }
            }
        }

        var output = new StringWriter();
        Assert.Equal(0, Program.Run(["replay", file, "--data", folder], output, TextWriter.Null, default));
        // A "{" is appended to the fixture's timeline so Timeline finds its "\n{" marker; this
        // works as long as that timeline ends with a newline.
        Assert.Equal(Timeline(played.Timeline + "{"), Timeline(output.ToString()));
    }

    [Fact]
    public void FishNetDecodingTurnsEveryStepIntoItsEvent()
    {
        var timeline = played.Timeline.ToString();

        // An empty error writer means every step went through the pipeline without a reported
        // error.
        Assert.Equal("", played.Errors.ToString());
        Assert.Contains("SelfIdentified { Time = 12/17/2026 18:00:00, ObjectId = 100, Name = Aster }", timeline);
        Assert.Contains("Entity = Monster #220 Rime Colossus", timeline);
        Assert.Contains("AttackerId = 102, TargetId = 201, SkillId = Blade Flurry, Amount = 1920, Hit = Normal, Kind = Melee, Element = 0, Hits = 3", timeline);
        Assert.Contains("EntityLeft", timeline);
    }

    [Fact]
    public void MemoryOfACaptureCutShortIsPickedUpByTheNextStart()
    {
        var datagrams = PlayedSession.Datagrams();
        var folder = PlayedSession.NewFolder();
        // Only the first 40 datagrams are played and saved, leaving a decoder memory file behind
        // as if the capture had stopped there.
        PlayedSession.Play(PlayedSession.Decode(datagrams.Take(40)), folder, TextWriter.Null, TextWriter.Null).Save();
        Assert.True(File.Exists(Path.Combine(folder, "decoder-memory.json")));

        // The next start sees a health sync of our player first: only the layout that its spawn,
        // before the cut, gave the decoder reads it, and only the world's memory knows who we are.
        using var session = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "session.json")));
        // Sorted by time, the steps line up with the datagram list.
        var steps = session.RootElement.GetProperty("steps").EnumerateArray().OrderBy(step => step.GetProperty("at").GetDouble()).ToList();
        // The search starts at step 39 because the +1 below assumes one datagram ahead of the
        // first step's. Steps 0 to 38 are then datagrams 1 to 39, inside the 40 played, and step
        // 39 is datagram 40, the first one cut off. From there it finds the first sync of object
        // 100.
        var sync = steps.FindIndex(39, step => step.GetProperty("kind").GetString() == "sync" && step.GetProperty("objectId").GetInt32() == 100);
        var timeline = new StringWriter();
        // Only that one datagram is played, into the same folder, so the new pipeline can read it
        // only with the memory saved above.
        var resumed = PlayedSession.Play(PlayedSession.Decode([datagrams[sync + 1]]), folder, timeline, TextWriter.Null);

        Assert.Contains("SelfIdentified", timeline.ToString());
        // The resumed world's own player must carry the value that sync step sets.
        Assert.Equal(steps[sync].GetProperty("value").GetInt64(), resumed.World.Self!.Health);
    }

    [Fact]
    public void WorldTurnsTheSessionIntoEveryKindOfGameEvent()
    {
        // The first word of each timeline line is the event's type name, the text before the
        // braces of its printed record.
        var kinds = played.Timeline.ToString().Split('\n').Select(line => line.Split(' ')[0]).ToHashSet();

        // Superset only requires each listed kind to appear at least once; other kinds may appear
        // too.
        Assert.Superset(new HashSet<string>
        {
            "MapEntered", "SelfIdentified", "EntityUpdated", "EntityLeft", "PartyUpdated", "InstanceInfo", "ChannelListed",
            "CharacterLoaded", "ExpCoinsChanged", "DamageDealt", "Died", "Healed", "CastStarted", "CastEnded", "SkillTriggered",
            "StatusesShown", "SkillDisplayChanged", "OwnStatusChanged", "LootDropped", "GravestoneSeen", "ItemsPicked",
            "TowerUpdate", "TitleShown", "PvpMatchUpdated", "PvpSessionChanged", "PvpRewarded", "MarketReceived",
            "GameUiChanged", "PlayerMoved", "ConsumableUsed",
        }, kinds);
        Assert.Equal("Aster", played.Pipeline.World.Self?.Name);
        Assert.Equal(12, played.Pipeline.World.MapId);
    }

    [Fact]
    public void CombatLogShowsTheMeterCreditsHealsToTheCasterAndSavesTheSession()
    {
        var damage = Summary("Meter").GetProperty("Damage")[0];
        var healing = Summary("Meter").GetProperty("Healing")[0];

        // Damage[0] and Healing[0] are the first entries of the meter's lists; the heal total is
        // checked under the healer's name, not under the healed player's.
        Assert.Equal(("Aster", 64600), (damage.GetProperty("Actor").GetProperty("Name").GetString(), damage.GetProperty("Total").GetInt32()));
        Assert.Equal("Frost Bolt", Summary("Meter").GetProperty("Skills")[0].GetProperty("SkillId").GetString());
        Assert.Equal(("Mira", 1760), (healing.GetProperty("Actor").GetProperty("Name").GetString(), healing.GetProperty("Total").GetInt32()));
        // Assert.Single requires exactly one JSON log in the logs folder written by the fixture's
        // Save.
        var saved = CombatLog.Load(Assert.Single(Directory.GetFiles(Path.Combine(played.Folder, "logs"), "*.json")));
        Assert.NotEmpty(saved!.Fights);
        Assert.Equal("Vex", Assert.Single(saved.Fights.SelectMany(fight => fight.Deaths)).Victim);
        Assert.Equal(["霜湖谷"], saved.Zones);
    }

    [Fact]
    public void BattleReportSumsThePartyOverTheSession()
    {
        // ToDictionary throws on a repeated name, so this also proves that each player appears
        // only once.
        var players = Summary("BattleReport").GetProperty("Players").EnumerateArray()
            .ToDictionary(player => player.GetProperty("Name").GetString()!);

        Assert.Equal(["Aster", "Brann", "Mira"], players.Keys.Order());
        Assert.Equal(64600, players["Aster"].GetProperty("Damage").GetInt64());
        Assert.Equal(1760, players["Mira"].GetProperty("Healing").GetInt64());
    }

    [Fact]
    public void BossBreakdownNamesEachBossAndItsKiller()
    {
        var bosses = Summary("Bosses").EnumerateArray().ToList();
        var fights = played.Pipeline.CombatLog.Session!.Fights;

        Assert.Equal(["Rime Colossus", "Glacier Tusk"], bosses.Select(boss => boss.GetProperty("MonsterId").GetString()));
        Assert.Equal("Brann", bosses[0].GetProperty("Killer").GetString());
        // Grouping the fights into encounters over a five-minute span, with every boss seen in
        // them, must give at least one encounter.
        Assert.NotEmpty(BossBreakdown.Encounters(fights, fights.SelectMany(fight => fight.Bosses).ToHashSet(), TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public void EarningsCountKillsExpGoldAndTheLevelUp()
    {
        var earnings = Summary("Earnings");
        var wolves = earnings.GetProperty("ByMonster").EnumerateArray().Single(monster => monster.GetProperty("MonsterId").GetString() == "Frost Wolf");

        // Session totals for exp, gold, kills and level-ups; the four kills also show up as the
        // first day's count below.
        Assert.Equal((58680, 3145, 4, 1), (earnings.GetProperty("Exp").GetInt64(), earnings.GetProperty("Gold").GetInt64(),
            earnings.GetProperty("Kills").GetInt32(), earnings.GetProperty("LevelUps").GetInt32()));
        Assert.Equal((2, 6800), (wolves.GetProperty("Kills").GetInt32(), wolves.GetProperty("Exp").GetInt64()));
        Assert.Equal(1571470, earnings.GetProperty("LevelUp").GetProperty("Exp").GetInt64());
        Assert.Equal(560 + 600, earnings.GetProperty("SelfHealing").GetInt64());
        Assert.Equal(3, earnings.GetProperty("Party")[0].GetProperty("Members").GetInt32());
        Assert.Equal(4, earnings.GetProperty("Days")[0].GetProperty("Kills").GetInt32());
        Assert.Equal(["Wolf Pelt", "Rime Core", "Frost Crystal"], Summary("Drops").EnumerateArray().Select(drop => drop.GetProperty("Name").GetString()));
    }

    [Fact]
    public void BuffsOfThePlayerAreShownAndCheckedAgainstTheRequiredOnes()
    {
        var self = played.Pipeline.World.Self!;
        // The statuses view of the own player as of 40 seconds after Start.
        var view = played.Pipeline.Statuses.View(self.Id, PlayedSession.Start.AddSeconds(40));

        Assert.Contains(Summary("Statuses").EnumerateArray(), status => status.GetProperty("Id").GetString() == "Blessing");
        // BuffGuard.Check returns one state for each required buff, in the order asked: here the
        // first is present and the second missing.
        Assert.Equal([GuardState.Present, GuardState.Missing], BuffGuard.Check(view, ["Blessing", "Well Fed"], 60).Select(buff => buff.State));
    }

    [Fact]
    public void BossCastsAndCooldownsAreFollowed()
    {
        // Exactly one monster has boss skills in the summary.
        var boss = Assert.Single(Summary("BossSkills").EnumerateArray());

        Assert.Equal("Glacier Tusk", boss.GetProperty("MonsterId").GetString());
        Assert.Equal("Ground Stomp", boss.GetProperty("Casts")[0].GetProperty("SkillId").GetString());
        Assert.Contains(boss.GetProperty("Skills").EnumerateArray(),
            skill => skill.GetProperty("SkillId").GetString() == "Tusk Charge" && skill.GetProperty("Cooldown").GetDouble() == 8);
    }

    [Fact]
    public void BossResetIsCarriedIntoTheCombatLog()
    {
        // At least one fight of the session must list this boss among its resets.
        Assert.Contains(played.Pipeline.CombatLog.Session!.Fights, fight => fight.BossResets.Contains("Rime Colossus"));
    }

    [Fact]
    public void WorldBossKillOpensItsRespawnWindow()
    {
        var timer = Assert.Single(Summary("BossTimers").EnumerateArray());

        Assert.Equal(("Rime Colossus", "SEA", 1, "Brann"), (timer.GetProperty("BossId").GetString(), timer.GetProperty("Region").GetString(),
            timer.GetProperty("Channel").GetInt32(), timer.GetProperty("Killer").GetString()));
        // The respawn window opens 60 minutes after the recorded kill time.
        Assert.Equal(timer.GetProperty("KilledUtc").GetDateTime().AddMinutes(60), timer.GetProperty("WindowStartUtc").GetDateTime());
    }

    [Fact]
    public void OwnLureSummonIsLogged()
    {
        var summon = Assert.Single(Summary("Summons").EnumerateArray());

        Assert.Equal(("Glacier Tusk", "Aster", true, true), (summon.GetProperty("BossId").GetString(), summon.GetProperty("Summoner").GetString(),
            summon.GetProperty("Mine").GetBoolean(), summon.GetProperty("Appeared").GetBoolean()));
    }

    [Fact]
    public void TowerRunKeepsItsFloorsAndTheirGains()
    {
        var run = Assert.Single(Summary("Tower").GetProperty("Runs").EnumerateArray());
        var floors = run.GetProperty("Floors").EnumerateArray().ToList();

        // The single tower run keeps floors 5 and 6 in that order; the first floor has one kill
        // worth 2200 exp.
        Assert.Equal([5, 6], floors.Select(floor => floor.GetProperty("Floor").GetInt32()));
        Assert.Equal((1, 2200), (floors[0].GetProperty("Kills").GetInt32(), floors[0].GetProperty("Exp").GetInt64()));
        Assert.Equal(2, Summary("Tower").GetProperty("Stats").GetArrayLength());
    }

    [Fact]
    public void PvpMatchResultIsKept()
    {
        var result = Summary("Pvp").GetProperty("Result");

        Assert.True(result.GetProperty("Won").GetBoolean());
        Assert.Equal(("Vex", true), (result.GetProperty("Kills")[0].GetProperty("Victim").GetString(), result.GetProperty("Kills")[0].GetProperty("ByYou").GetBoolean()));
        // The match history holds exactly one match.
        Assert.Equal(1, Summary("Pvp").GetProperty("History").GetProperty("Matches").GetArrayLength());
    }

    [Fact]
    public void MarketKeepsPricesOwnListingsAndSales()
    {
        // Single throws unless exactly one market item has this name.
        var crystal = Summary("Market").GetProperty("Items").EnumerateArray().Single(item => item.GetProperty("Item").GetString() == "Frost Crystal");

        Assert.Equal(1180, crystal.GetProperty("Lowest").GetInt64());
        Assert.Equal(2, Summary("Market").GetProperty("Listings").GetArrayLength());
        Assert.Equal("Tamsin", Summary("Market").GetProperty("Sales")[0].GetProperty("Buyer").GetString());
    }

    [Fact]
    public void OpenWindowsMonstersLeftAndDisplayNames()
    {
        var names = GameNames.Load(Path.Combine(PlayedSession.Data, "names.json"));

        // Trade is the only window left open in the summary.
        Assert.Equal(["Trade"], Summary("Windows").EnumerateArray().Select(window => window.GetString()));
        Assert.Equal((3, 1), (Summary("MonstersLeft").GetProperty("All").GetInt32(), Summary("MonstersLeft").GetProperty("Bosses").GetInt32()));
        // The same key gives different names from the monster table and from the item table, so
        // the two lookups are kept apart.
        Assert.Equal(("霜狼", "霜狼卡片"), (names.Monster("Frost Wolf"), names.Item("Frost Wolf")));
    }
}
