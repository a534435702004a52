/*
 * Byte-backed enums for loot, hits, damage, status, guard and market messages, each defaulting to
 * its first member.
 */
namespace Zenmelio.Game;

public enum LootRarity : byte { Common, Rare, Unique, Legendary }

public enum HitResult : byte { Normal, Critical, Miss, Blocked, Dodged }

public enum DamageKind : byte { Melee, Magic, Ranged, Status, True, }

public enum StatusKind : byte { Stance, Buff, Debuff }

public enum GuardState : byte { Present, Expiring, Missing }

public enum MarketMessage : byte { Search, Stall, Overview }
