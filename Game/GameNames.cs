/*
 * Resolves display names for skills, statuses, monsters, maps, items and other kinds from two JSON
 * tables, each nested as kind, then id, then name. Every public lookup ends in Lookup, and Skill
 * and Item check special cases first. Reverse lookups by English item name use an index that is
 * built on first use and then reused.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmelio.Game;

/// <summary>Display names by kind and id, read from a JSON file. The localized table wins over the
/// English one, and an id with no name in either shows as itself.</summary>
public sealed class GameNames
{
    private readonly Dictionary<string, Dictionary<string, string>> _names;
    private readonly Dictionary<string, Dictionary<string, string>> _english;
    /// <summary>
    /// Maps an English item name to the first id that carries it; built on the first ItemByName
    /// call and kept afterwards.
    /// </summary>
    private Dictionary<string, string>? _itemIds;

    /// <summary>
    /// Has no tables, so every lookup returns the id itself, apart from Skill's fixed basic-attack
    /// label.
    /// </summary>
    public static readonly GameNames Empty = new(
        new Dictionary<string, Dictionary<string, string>>(),
        new Dictionary<string, Dictionary<string, string>>());

    private GameNames(Dictionary<string, Dictionary<string, string>> names,
        Dictionary<string, Dictionary<string, string>> english)
    {
        _names = names;
        _english = english;
    }

    public static GameNames Load(string path)
    {
        using var stream = File.OpenRead(path);
        // A JSON null literal deserializes to null and is rejected here; a missing section below
        // becomes an empty table instead.
        var file = JsonSerializer.Deserialize<NamesFile>(stream) ?? throw new InvalidDataException(path + " is empty");
        return new GameNames(file.Names ?? new Dictionary<string, Dictionary<string, string>>(),
            file.English ?? new Dictionary<string, Dictionary<string, string>>());
    }

    /// <summary>
    /// For example, kind "maps" and id "7" with no entry in either table returns "7".
    /// </summary>
    private string Lookup(string kind, string id)
    {
        if (_names.TryGetValue(kind, out var names) && names.TryGetValue(id, out var name))
            return name;
        if (_english.TryGetValue(kind, out var english) && english.TryGetValue(id, out var englishName))
            return englishName;
        return id;
    }

    public string Skill(string id) => id is "Basic Attack" or "BasicAttack" ? "普通攻擊" : Lookup("skills", id);

    public string Status(string id) => Lookup("statuses", id);

    public string Monster(string id) => Lookup("monsters", id);

    public string Map(int id) => Lookup("maps", id.ToString());

    public string Archetype(int id) => Lookup("archetypes", id.ToString());

    public string Element(int id) => Lookup("elements", id.ToString());

    /// <summary>A card with no name of its own is named after its monster.</summary>
    public string Item(string id)
    {
        // Card naming applies only when the localized items table lacks the id, its English name
        // ends in " Card", and the localized monsters table has the same id; that monster name
        // then gets a card suffix.
        if (!(_names.TryGetValue("items", out var names) && names.ContainsKey(id))
            && _english.TryGetValue("items", out var english) && english.TryGetValue(id, out var englishName)
            && englishName.EndsWith(" Card")
            && _names.TryGetValue("monsters", out var monsters) && monsters.TryGetValue(id, out var monster))
            return monster + "卡片";
        return Lookup("items", id);
    }

    public string Stat(int type) => Lookup("stats", type.ToString());

    /// <summary>Looks an item up by its English display name, falling back to treating it as an id.</summary>
    public string ItemByName(string shown)
    {
        // When several ids share one English name, only the first in enumeration order is kept.
        _itemIds ??= (_english.GetValueOrDefault("items") ?? new Dictionary<string, string>())
            .GroupBy(item => item.Value)
            .ToDictionary(group => group.Key, group => group.First().Key);
        return _itemIds.TryGetValue(shown, out var id) ? Item(id) : Item(shown);
    }

    /// <summary>
    /// Strips the "Lure " prefix from English item ids, so "Lure X" yields "X", and keeps it only
    /// if X is a monster id in either table.
    /// </summary>
    public IEnumerable<string> LuredBosses() =>
        (_english.GetValueOrDefault("items") ?? new Dictionary<string, string>()).Keys
            .Where(id => id.StartsWith("Lure ", StringComparison.Ordinal))
            .Select(id => id.Substring("Lure ".Length))
            .Where(boss => (_english.GetValueOrDefault("monsters")?.ContainsKey(boss) ?? false)
                || (_names.GetValueOrDefault("monsters")?.ContainsKey(boss) ?? false));

    /// <summary>
    /// Yields one pair per distinct English item name: that name and the display name of its first
    /// id.
    /// </summary>
    public IEnumerable<(string, string)> Items() =>
        (_english.GetValueOrDefault("items") ?? new Dictionary<string, string>())
            .GroupBy(item => item.Value)
            .Select(group => (group.Key, Item(group.First().Key)));

    private sealed class NamesFile
    {
        [JsonPropertyName("names")]
        public Dictionary<string, Dictionary<string, string>>? Names { get; init; }

        [JsonPropertyName("english")]
        public Dictionary<string, Dictionary<string, string>>? English { get; init; }
    }
}
