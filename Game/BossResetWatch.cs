/*
 * Detects boss resets from health alone by remembering, per entity id, the lowest health fraction
 * seen and reporting the monster id once a boss that fell to WornTo or below climbs back to BackAt
 * or above. A map change clears every record, and this happens before the throttle check, so it
 * applies even on calls that skip the scan. Scans run at most once per second.
 */
namespace Zenmelio.Game;

/// <summary>
/// 從血量離開低點彈回滿本身找重設，不靠任何判定事件。掃描是一秒一掃。
/// 判定錨定「挨打後見過的最低血量」，不看當下血量。
/// </summary>
public sealed class BossResetWatch
{
    public const double WornTo = 0.9;     // 掉到這個比例以下打過才有資格
    public const double BackAt = 0.995;   // 從那歸到（幾乎）滿才算重設
    private readonly Dictionary<int, double> _lowest = new();
    /// <summary>
    /// Starts at the default DateTime, so the first call always scans.
    /// </summary>
    private DateTime _next;
    private int? _map;

    /// <summary>掃目前 world 裡重設的 BOSS MonsterId 清單（同一輪不會重複回傳）。</summary>
    public List<string> Check(DateTime time, World world, Func<Entity, bool> isBoss, Action<string, double>? seen = null)
    {
        var resets = new List<string>();
        if (world.MapId != _map)
        {
            _map = world.MapId;
            _lowest.Clear(); // 換圖後重新記錄最低血量
        }
        if (time < _next) return resets;
        _next = time.AddSeconds(1);
        foreach (var e in world.Entities.Values)
        {
            // Skips non-monsters, summoned monsters and anything isBoss rejects.
            if (e.Kind != EntityKind.Monster || e.SummonerId != null || !isBoss(e)) continue;
            if (e.Health is not { } h || e.MaxHealth is not { } m || m <= 0) continue;
            // Dropping the record on death means a respawned boss starts tracking afresh.
            if (h <= 0) { _lowest.Remove(e.Id); continue; } // 死了不算
            var pct = (double)h / m;
            if (e.MonsterId is { } monsterId) seen?.Invoke(monsterId, pct);
            // The first sighting only seeds the low, so a boss first seen at full health must drop
            // before it can count. Example: low 0.85 and now 0.996 gives 0.85 ≤ 0.9 and 0.996 ≥
            // 0.995, so the id is reported and the low becomes 0.996. That keeps the same drop
            // from being reported again, even when MonsterId is null and nothing is added.
            if (!_lowest.TryGetValue(e.Id, out var low)) _lowest[e.Id] = pct;
            else if (pct < low) _lowest[e.Id] = pct;
            else if (low <= WornTo && pct >= BackAt) { if (e.MonsterId is { } resetId) resets.Add(resetId); _lowest[e.Id] = pct; } // 從目前血量重新起算
        }
        return resets;
    }
}
