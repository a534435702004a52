/*
 * Game event marking, by its timestamp alone, that the player moved.
 */
namespace Zenmelio.Game;

public sealed record PlayerMoved(DateTime Time) : GameEvent(Time);
