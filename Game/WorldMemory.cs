/*
 * Holds a snapshot of tracked entities and the current party with a save time and connection
 * details. It is a plain mutable container with no logic, and its lists start empty so callers can
 * append at once.
 */
using System;
using System.Collections.Generic;

namespace Zenmelio.Game;

public sealed class WorldMemory
{
    public sealed class EntityEntry
    {
        public int Id { get; set; }

        /// <summary>
        /// Starts at -1 rather than 0, so an entry never given an owner is not read as owner zero.
        /// </summary>
        public int Owner { get; set; } = -1;

        public EntityKind Kind { get; set; }

        public string Name { get; set; }

        public string MonsterId { get; set; }

        /// <summary>
        /// These nullable values stay null until set, so an absent value differs from zero.
        /// </summary>
        public int? Level { get; set; }

        public MonsterRank? Rank { get; set; }

        public CombatSide? Side { get; set; }

        public int? Archetype { get; set; }

        public int? SummonerId { get; set; }

        public int? PartyId { get; set; }

        public string GuildName { get; set; }

        public long? MaxHealth { get; set; }

        public long? MaxMana { get; set; }
    }

    public sealed class PartyEntry
    {
        public int PartyId { get; set; }

        public string LeaderId { get; set; }

        public List<PartyMember> Members { get; set; } = new List<PartyMember>();
    }

    public DateTime Saved { get; set; }

    public string Connection { get; set; } = "";

    public int? ClientId { get; set; }

    public int? SelfId { get; set; }

    /// <summary>
    /// Null until assigned, unlike the lists, which are never null by default.
    /// </summary>
    public PartyEntry Party { get; set; }

    public List<EntityEntry> Entities { get; set; } = new List<EntityEntry>();
}
