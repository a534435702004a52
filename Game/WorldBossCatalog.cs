using System.Text.Json;

namespace Zenmelio.Game;

/// <summary>
/// The catalog's world bosses — <b>roamers</b>, each on one map, known to any
/// part of the world by the catalog alone (no recorded report required): the
/// world maps whose bosses the catalog lists, and their respawn seconds
/// (rounded to minutes, at least 1).
///
/// Every other boss is <b>local</b>: known only to who reported it.
/// </summary>
public sealed class WorldBossCatalog
{
    // Display name → (map id, respawn minutes).
    private readonly Dictionary<string, (int Map, int Minutes)> _bosses = new();

    public static readonly WorldBossCatalog Empty = new();

    public bool Known => _bosses.Count > 0;

    public static WorldBossCatalog Load(string file)
    {
        var catalog = new WorldBossCatalog();
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        foreach (var entry in doc.RootElement.EnumerateArray())
        {
            var map = entry.GetProperty("mapId").GetInt32();
            var minutes = Math.Max(1, (int)Math.Round(entry.GetProperty("respawnSeconds").GetDouble() / 60.0));
            foreach (var boss in entry.GetProperty("bosses").EnumerateArray())
            {
                var name = boss.GetString();
                if (!string.IsNullOrEmpty(name))
                    catalog._bosses.TryAdd(name, (map, minutes));
            }
        }
        return catalog;
    }

    /// <summary>The boss is listed here: a world boss, known by the catalog
    /// alone (no recorded report required).</summary>
    public bool IsWorldBoss(string bossId) => _bosses.ContainsKey(bossId);

    /// <summary>The boss's world map per the catalog, or null.</summary>
    public int? MapOf(string bossId) => _bosses.TryGetValue(bossId, out var b) ? b.Map : null;

    /// <summary>The boss's respawn minutes per the catalog (60 by default).</summary>
    public int RespawnMinutes(string bossId) => _bosses.TryGetValue(bossId, out var b) ? b.Minutes : 60;

    /// <summary>All world bosses, by display name.</summary>
    public IEnumerable<string> Bosses => _bosses.Keys;

    /// <summary>
    /// World bosses grouped per map, maps in ascending order.
    /// </summary>
    public IEnumerable<(int Map, List<string> Bosses)> Maps
        => _bosses.GroupBy(b => b.Value.Map).OrderBy(m => m.Key)
                  .Select(m => (m.Key, m.Select(b => b.Key).ToList()));
}
