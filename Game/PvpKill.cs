namespace Zenmelio.Game;

/// A PvP kill, either involving the local player or announced to the channel.
public sealed record PvpKill(DateTime Time, string Killer, string Victim, string SkillId,
                              bool ByYou, bool OfYou, bool InChannel)
{
    public bool Mine => ByYou || OfYou;
}
