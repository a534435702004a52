namespace Zenmelio.Game;

/// <summary>
/// The player's experience, level or coins changed. All five values are included on
/// every change.
/// </summary>
public sealed record ExpCoinsChanged(
    DateTime Time,
    long Exp,
    int Level,
    long JobExp,
    int JobLevel,
    long Coins
) : GameEvent(Time);
