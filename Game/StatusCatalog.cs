/*
 * Loads icon lookup tables for status codes, skill IDs and class archetypes from a JSON file, and
 * answers lookups by key, returning null for absent keys. Load reads the file into private DTO
 * classes and converts their optional sections, turning any missing section into an empty table.
 * Empty is a catalog with no entries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmelio.Game;

public sealed record StatusInfo(string Icon, bool Debuff, int MaxStacks);

/// <summary>
/// 狀態代號、技能 ID 與職業的圖示對照表。
/// </summary>
public sealed class StatusCatalog
{
    private readonly Dictionary<string, StatusInfo> _statuses;
    private readonly Dictionary<string, string> _skillIcons;
    private readonly Dictionary<string, string> _classIcons;

    private sealed class CatalogFile
    {
        [JsonPropertyName("statuses")]
        public Dictionary<string, StatusEntry>? Statuses { get; init; }

        [JsonPropertyName("skillIcons")]
        public Dictionary<string, string>? SkillIcons { get; init; }

        [JsonPropertyName("classIcons")]
        public Dictionary<string, string>? ClassIcons { get; init; }
    }

    private sealed class StatusEntry
    {
        [JsonPropertyName("icon")]
        public string? Icon { get; init; }

        [JsonPropertyName("debuff")]
        public bool Debuff { get; init; }

        [JsonPropertyName("maxStacks")]
        public int MaxStacks { get; init; }
    }

    private StatusCatalog(
        Dictionary<string, StatusInfo> statuses,
        Dictionary<string, string> skillIcons,
        Dictionary<string, string>? classIcons = null)
    {
        _statuses = statuses;
        _skillIcons = skillIcons;
        // Tables are stored as given. A missing class table becomes empty, so ClassIcon lookups
        // still work.
        _classIcons = classIcons ?? [];
    }

    public static readonly StatusCatalog Empty = new([], []);

    public static StatusCatalog Load(string path)
    {
        // Errors from opening or parsing the file are not caught here and propagate to the caller.
        using var stream = File.OpenRead(path);
        var file = JsonSerializer.Deserialize<CatalogFile>(stream);
        return new StatusCatalog(
            (file?.Statuses ?? []).ToDictionary(
                entry => entry.Key,
                entry => new StatusInfo(entry.Value.Icon!, entry.Value.Debuff, entry.Value.MaxStacks)),
            file?.SkillIcons ?? [],
            file?.ClassIcons);
    }

    public StatusInfo? Status(string id) => _statuses.GetValueOrDefault(id);

    public string? SkillIcon(string id) => _skillIcons.GetValueOrDefault(id);

    /// <summary>
    /// The archetype number is looked up as its decimal text, so 3 uses key "3". A null archetype
    /// gives null.
    /// </summary>
    public string? ClassIcon(int? archetype) => archetype is { } type
        ? _classIcons.GetValueOrDefault(type.ToString())
        : null;

    public IEnumerable<string> StatusIds => _statuses.Keys;
}
