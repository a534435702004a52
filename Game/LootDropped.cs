/*
 * Game event for a dropped loot object, with its rarity, chance and optional owner or party.
 */
namespace Zenmelio.Game;

public sealed record LootDropped(DateTime Time, int ObjectId, string Name, string SpriteId,
    LootRarity Rarity, double Chance, int Type, string? OwnerId = null, int? OwnerParty = null) : GameEvent(Time);
