namespace Zenmelio.Game;

/// <summary>
/// What was learned of one boss: life, death, time of death and respawn
/// interval. Its state ages by itself (<see cref="State"/>): immediately
/// after a kill it merely <b>waits</b> ("respawn soon"); after the respawn
/// minutes it opens the respawn <b>window</b> (<see cref="WindowStartUtc"/>,
/// <see cref="WindowEndUtc"/>); once the window has passed it counts as
/// respawned; a boss seen alive after its kill is alive.
///
/// <para>WHERE it is known, <see cref="MapId"/> plus <see cref="Channel"/>
/// (and Instance).</para>
/// </summary>
public sealed class BossTimer
{
    public string BossId { get; set; } = "";
    public string BossName { get; set; } = "";
    public string Region { get; set; } = "";
    public int Channel { get; set; }
    public string Instance { get; set; } = "";
    public int? MapId { get; set; }
    public string Killer { get; set; } = "";

    /// <summary>When this report arrived from the member.</summary>
    public DateTime SeenUtc { get; set; }

    /// <summary>What was <i>known</i> of the kill on the boss's own machine: whether it was
    /// engaged there, whether the kill is unknown, and when the boss died.</summary>
    public bool KilledBySelf { get; set; }
    public bool KillUnknown { get; set; }
    public DateTime KilledUtc { get; set; }

    /// <summary>When this boss was last seen alive; null if never.
    /// Observation beats derivation: what is seen is authoritative.</summary>
    public DateTime? AliveUtc { get; set; }

    /// <summary>True while the boss was seen alive after its last kill.</summary>
    public bool Alive => AliveUtc > KilledUtc;

    public bool Shared { get; set; }

    /// <summary>Assumed respawn minutes (from the world map's respawn seconds,
    /// or if unknown for the boss 60): the boss-timer window is
    /// [<see cref="WindowStartUtc"/>, <see cref="WindowEndUtc"/>).</summary>
    public int RespawnMinutes { get; set; } = 60;
    public DateTime WindowStartUtc => KilledUtc.AddMinutes(RespawnMinutes);
    public DateTime WindowEndUtc => KilledUtc.AddMinutes(RespawnMinutes * 1.5);

    // The stone stands where it was <i>last</i> seen, and StoneGoneUtc is when it was seen gone.
    // A stone sighted still <i>after</i> the window is fact (see StoneAfterWindow).
    public float? StoneEast { get; set; }
    public float? StoneNorth { get; set; }
    public DateTime? StoneGoneUtc { get; set; }
    public bool StoneAfterWindow => SeenUtc > WindowEndUtc;

    /// <summary>Boss-timer state: only while nothing is observed does it soften
    /// (after the respawn minutes).</summary>
    public BossTimerState State(DateTime nowUtc)
        => Alive ? BossTimerState.Alive
        : nowUtc < WindowStartUtc ? BossTimerState.Waiting
        : nowUtc < WindowEndUtc ? BossTimerState.Window
        : BossTimerState.Respawned;
}
