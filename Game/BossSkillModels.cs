/*
 * Records for a boss's casts, its per-skill cooldown state, and a view that bundles both.
 */
namespace Zenmelio.Game;

/// <summary>BOSS 一次施放的技能與其起訖時間。</summary>
public sealed record BossCast(string SkillId, DateTime Started, DateTime Ends);

/// <summary>
/// ReadyIn example: last cast at 10:00:00 with a 30 s cooldown gives 10 at 10:00:20, and gives 0
/// from 10:00:30 onward.
/// </summary>
public sealed record BossSkillState(string SkillId, DateTime? LastCast, double? Cooldown, bool Estimated)
{
    /// <summary>距技能再次可用的秒數（缺施放時間或冷卻時回 0）。</summary>
    public double ReadyIn(DateTime now) => LastCast is { } c && Cooldown is { } cd ? Math.Max(0, (c.AddSeconds(cd) - now).TotalSeconds) : 0;
}
public sealed record BossView(int BossId, string MonsterId, int TargetId, IReadOnlyList<BossCast> Casts, IReadOnlyList<BossSkillState> Skills);
