namespace Zenmelio.Game;

/// <summary>
/// A game window opened or closed.
/// </summary>
public sealed record GameUiChanged(DateTime Time, GameUi Ui, bool Open) : GameEvent(Time);
