namespace Zenmelio.Game;

/// <summary>One boss summoned with a lure, as kept in the summon log.</summary>
public sealed class BossSummon
{
    public DateTime Time { get; set; }

    public int? MapId { get; set; }

    public int? Channel { get; set; }

    /// <summary>Whether this client threw the lure itself.</summary>
    public bool Mine { get; set; }

    public bool Appeared { get; set; }

    public DateTime? KilledAt { get; set; }

    /// <summary>The boss went out of view before it was killed.</summary>
    public bool Lost { get; set; }

    public int Round { get; set; }

    public string BossId { get; set; } = "";

    public string Summoner { get; set; } = "";

    public int Items { get; set; } = 1;
}
