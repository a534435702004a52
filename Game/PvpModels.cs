namespace Zenmelio.Game;

/// One played PvP match.
public sealed class PvpRecord
{
    public DateTime Ended { get; set; }

    /// The match mode.
    public int Mode { get; set; }

    /// True for a win, false for a loss, null for a draw.
    public bool? Won { get; set; }

    public int Ours { get; set; }

    public int Theirs { get; set; }

    public long Gold { get; set; }

    public int Tokens { get; set; }

    public string MatchId { get; set; } = "";

    /// The local character.
    public string Self { get; set; } = "";

    /// The names on the local player's side.
    public List<string> OurTeam { get; set; } = [];

    public List<PvpStat> Stats { get; set; } = [];

    public List<PvpKill> Kills { get; set; } = [];
}

/// The PvP match history and channel kills, kept as one document.
public sealed class PvpHistory
{
    public List<PvpRecord> Matches { get; set; } = [];

    public List<PvpKill> ChannelKills { get; set; } = [];
}
