/*
 * Game event recording that some count of a consumable item was used.
 */
namespace Zenmelio.Game;

public sealed record ConsumableUsed(DateTime Time, string ItemId, int Count) : GameEvent(Time);
