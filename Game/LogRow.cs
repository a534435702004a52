/*
 * One actor's summary row of totals and counts, with a derived crit rate.
 */
namespace Zenmelio.Game
{
    /// <summary>
    /// CritRate is 0 when Hits is zero; 3 crits over 12 hits gives 0.25.
    /// </summary>
    public sealed record LogRow(int ActorId, ActorInfo Actor, long Total, double PerSecond, double Share,
        int Hits, int Crits, int Kills, int Targets) { public double CritRate => Hits == 0 ? 0 : (double)Crits / Hits; }
}
