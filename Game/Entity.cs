namespace Zenmelio.Game;

using System.Numerics;

public sealed class Entity(int id)
{
    public int Id { get; } = id;
    public EntityKind Kind { get; internal set; }
    public DateTime SpawnedAt { get; internal set; }
    public string? Name { get; internal set; }

    /// <summary>The server's monster the actor represents.</summary>
    public string? MonsterId { get; internal set; }
    public int? Level { get; internal set; }
    public MonsterRank? Rank { get; internal set; }
    public CombatSide? Side { get; internal set; }
    public int? Archetype { get; internal set; }

    /// <summary>The spawn's owner id; -1 for nobody.</summary>
    public int Owner { get; internal set; } = -1;

    /// <summary>Whose minion this is — only minions carry it.</summary>
    public int? SummonerId { get; internal set; }
    public int? PartyId { get; internal set; }
    public string? GuildName { get; internal set; }
    public long? Health { get; internal set; }
    public long? MaxHealth { get; internal set; }
    public long? Mana { get; internal set; }
    public long? MaxMana { get; internal set; }
    public long? Barrier { get; internal set; }
    public double? MoveSpeed { get; internal set; }
    public int? JobLevel { get; internal set; }

    public Vector3? Position { get; internal set; }
    public double? Facing { get; internal set; }

    public bool IsSelf { get; internal set; }

    /// <summary>The character this loot drop is bound to; <c>null</c> when the server did not bind it.</summary>
    public string? LootOwner { get; internal set; }
    public int? LootParty { get; internal set; }

    public DateTime LastSeen { get; internal set; }

    public bool IsBoss => Rank == MonsterRank.Boss;

    /// <summary>A boss or an elite.</summary>
    public bool IsBossLike => Rank is MonsterRank.Boss or MonsterRank.MiniBoss;
    public override string ToString() => $"{Kind} #{Id} {Name ?? MonsterId ?? "?"}";
}
