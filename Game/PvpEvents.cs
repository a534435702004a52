namespace Zenmelio.Game;

public sealed record PvpMatchInfo(
    string MatchId, int Mode, int State, int RoundsToWin, int RoundsA, int RoundsB,
    int ScoreToWin, int ScoreA, int ScoreB, DateTime? TimerEnd,
    IReadOnlyList<int> PointOwners,
    IReadOnlyList<string> TeamA, IReadOnlyList<string> TeamB, IReadOnlyList<PvpStat> Stats, int ReadyCount);

/// <summary>A chat channel list update -- carries the player's pve and pvp channel numbers.</summary>
public sealed record ChannelListed(DateTime Time, int? Channel, int? PvpChannel) : GameEvent(Time);

/// <summary>The live pvp channel flag fired -- the player's channel flipped to pvp.</summary>
public sealed record PvpChannelFlagged(DateTime Time) : GameEvent(Time);

/// <summary>A pvp match was found and its stage is tracked.</summary>
public sealed record PvpMatchUpdated(DateTime Time, PvpMatchInfo Match) : GameEvent(Time);

/// <summary>A pvp queue / role / death signal from the game stream.</summary>
public sealed record PvpSessionChanged(DateTime Time, int State, int Mode, int Team, bool Dead) : GameEvent(Time);
