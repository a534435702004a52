/*
 * Holds per-boss skill timings read from JSON with a top-level "bosses" array. The constructor
 * builds a monster id to skill id lookup that Skill reads from. DistinctSkills merges the skills
 * of all bosses.
 */
using System.Text.Json.Serialization;

namespace Zenmelio.Game;

/// <summary>BOSS 技能編目的一筆：施放時間與冷卻。</summary>
public sealed record BossSkillInfo(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("castTime")] double CastTime,
    [property: JsonPropertyName("cooldown")] double Cooldown,
    [property: JsonPropertyName("common")] bool Common = false);

public sealed record BossInfo(
    [property: JsonPropertyName("monsterId")] string MonsterId,
    [property: JsonPropertyName("skills")] IReadOnlyList<BossSkillInfo> Skills);

public sealed class BossSkillCatalog
{
    /// <summary>
    /// A single shared instance with no bosses.
    /// </summary>
    public static readonly BossSkillCatalog Empty = new([]);
    private readonly Dictionary<string, Dictionary<string, BossSkillInfo>> _byBoss;

    public BossSkillCatalog(IReadOnlyList<BossInfo> bosses)
    {
        Bosses = bosses;
        // ToDictionary throws on a repeated MonsterId. A repeated skill id within one boss keeps
        // its first entry.
        _byBoss = bosses.ToDictionary(b => b.MonsterId,
            b => b.Skills.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First()));
    }

    public IReadOnlyList<BossInfo> Bosses { get; }

    /// <summary>
    /// Returns null when either the boss or the skill is unknown.
    /// </summary>
    public BossSkillInfo? Skill(string monsterId, string skillId) =>
        _byBoss.TryGetValue(monsterId, out var skills) ? skills.GetValueOrDefault(skillId) : null;

    /// <summary>跨 BOSS 合併的技能集合：Common 優先，再依 id。</summary>
    public IReadOnlyList<BossSkillInfo> DistinctSkills() =>
        Bosses.SelectMany(b => b.Skills).GroupBy(s => s.Id).Select(g => g.First())
            .OrderByDescending(s => s.Common).ThenBy(s => s.Id, StringComparer.Ordinal).ToList();

    public static BossSkillCatalog Load(string path)
    {
        // File.OpenRead throws if the path cannot be opened.
        using var stream = File.OpenRead(path);
        var file = System.Text.Json.JsonSerializer.Deserialize<CatalogFile>(stream);
        // A JSON null or a missing "bosses" key yields an empty catalog.
        return new BossSkillCatalog(file?.Bosses ?? []);
    }

    private sealed class CatalogFile
    {
        [JsonPropertyName("bosses")] public List<BossInfo>? Bosses { get; init; }
    }
}
