using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Zenmelio.Game
{
    /// <summary>One participant, as the log names it (ids are per-session, not stable across logins).</summary>
    public sealed class ActorInfo
    {
        public string Name { get; set; } = "";
        /// <summary>Base archetype id (registry <c>class</c> block); present when the game announced it.</summary>
        public int? Archetype { get; set; }
        public bool IsSelf { get; set; }
        public bool InParty { get; set; }
        public bool IsMonster { get; set; }
        public string? MonsterId { get; set; }
    }

    /// <summary>
    /// One (attacker, skill) row of a kind's damage table, with its per-victim breakdown.
    /// <see cref="VictimIds"/> is the distinct target set; it is not serialised.
    /// </summary>
    public sealed class HitGroup
    {
        public MeterKind Kind { get; set; }
        public int ActorId { get; set; }
        public string SkillId { get; set; } = "";
        public long Total { get; set; }
        public int Hits { get; set; }
        public int Crits { get; set; }
        public long MaxHit { get; set; }
        public int Victims { get; set; }
        /// <summary>Victim-side prevented-hit counts.</summary>
        public int Dodges { get; set; }
        public int Blocks { get; set; }
        public int Misses { get; set; }
        /// <summary>Monster class id of the (first-seen) target; empty for non-NPC targets.</summary>
        public string Enemy { get; set; } = "";
        [JsonIgnore] internal HashSet<int>? VictimIds;
    }

    /// <summary>One death of a log's actor.</summary>
    public sealed record KillEntry(int ActorId, string MonsterId, DateTime Time);

    /// <summary>One attributed monster cast.</summary>
    public sealed record CastEntry(string MonsterId, string SkillId, DateTime Time, double CastSeconds);

    /// <summary>A status effect seen in a log, counted per actor.</summary>
    public sealed class StatusCount
    {
        public int ActorId { get; set; }
        public string StatusId { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>One hit leading into a death.</summary>
    public sealed record DeathHit(double SecondsBefore, string Attacker, string SkillId, long Amount, bool Critical, bool Killing);

    public sealed class DeathRecord
    {
        public int VictimId { get; set; }
        public string Victim { get; set; } = "";
        public bool VictimIsSelf { get; set; }
        public string Killer { get; set; } = "";
        public string KillerMonsterId { get; set; }
        public string SkillId { get; set; }
        public long Amount { get; set; }
        public DateTime Time { get; set; }
        public List<DeathHit> Hits { get; set; } = new();
    }

    /// <summary>One boss fight of a log. Damage is grouped by kind and actor in <see cref="Groups"/>;
    /// <see cref="Timeline"/> holds bucketed sums of the same per kind and actor.</summary>
    public sealed class FightRecord
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        [JsonIgnore] public TimeSpan Duration => End - Start;
        public Dictionary<int, ActorInfo> Actors { get; set; } = new();
        public List<HitGroup> Groups { get; set; } = new();
        /// <summary>Deaths of anyone in the log during this boss fight.</summary>
        public List<KillEntry> Kills { get; set; } = new();
        public Dictionary<MeterKind, Dictionary<int, List<long>>> Timeline { get; set; } = new();
        public List<DeathRecord> Deaths { get; set; } = new();
        public List<string> Bosses { get; set; } = new(); // monster ids
        /// <summary>Attributed monster casts of this boss fight.</summary>
        public List<CastEntry> Casts { get; set; } = new();
        /// <summary>Status counts of this boss fight.</summary>
        public List<StatusCount> Statuses { get; set; } = new();
        /// <summary>Instants a boss dropped back to full HP mid-fight.</summary>
        public List<string> BossResets { get; set; } = new();
        /// <summary>Each boss's lowest HP fraction reached.</summary>
        public Dictionary<string, double> BossLowest { get; set; } = new();
    }

    /// <summary>One zone visit = one game session. A session still open has <see cref="InProgress"/>.</summary>
    public sealed class SessionRecord
    {
        public string Id { get; set; } = "";
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>The zone(s) the game announced while this session was open.</summary>
        public List<string> Zones { get; set; } = new();
        public List<FightRecord> Fights { get; set; } = new();
        /// <summary>Player ability usages of the session, totals per ability.</summary>
        public List<CastTally> Casts { get; set; } = new();
        [JsonIgnore] public bool InProgress { get; set; }
    }

    /// <summary>One ability's usage tally across a session.</summary>
    public sealed class CastTally
    {
        public string SkillId { get; set; } = "";
        public string Name { get; set; } = "";
        public int Count { get; set; }
        public DateTime First { get; set; }
        public DateTime Last { get; set; }
    }
}
