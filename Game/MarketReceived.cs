namespace Zenmelio.Game;

/// <summary>
/// A markup block from the market channel, with its JSON still encoded.
/// </summary>
public sealed record MarketReceived(
    DateTime Time,
    MarketMessage Kind,
    string Json) : GameEvent(Time);
