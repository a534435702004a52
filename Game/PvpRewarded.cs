namespace Zenmelio.Game;

/// <summary>
/// One finished PVP encounter and the rewards it reported.
/// </summary>
public sealed record PvpRewarded(
    DateTime Time,
    long Gold,
    int Tokens,
    int Disposition,
    bool Forfeited
) : GameEvent(Time);
