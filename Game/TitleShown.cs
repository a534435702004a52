namespace Zenmelio.Game;

/// <summary>
/// The game has shown the player their title.
/// </summary>
public sealed record TitleShown(
    DateTime Time,
    string Title
) : GameEvent(Time);
