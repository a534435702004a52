/*
 * Holds the schema for one game build's networked types, loaded from JSON: behaviours with their
 * RPCs and synced values, and prefabs with their numbered components. GameSchema.Load reads
 * rpc-build.json and prefab-layouts.json from a directory. It indexes behaviours by type name and
 * prefabs by collection and prefab id, keeping the first of any duplicates. Each BehaviourShape
 * builds its hash and index lookup tables on first use, and SyncShape caches a FieldShape view of
 * its own settings. Callers look up a behaviour, then an RPC by wire hash or a sync value by
 * index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Zenmelio.Protocol;

/// <summary>
/// Codec and Fields stay null when the JSON omits them; Fields nests child shapes, so parameters
/// form a tree.
/// </summary>
public sealed class FieldShape
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("typeName")]
    public string TypeName { get; init; } = "";

    [JsonPropertyName("codec")]
    public string Codec { get; init; }

    [JsonPropertyName("fields")]
    public List<FieldShape> Fields { get; init; }

    [JsonPropertyName("nullable")]
    public bool Nullable { get; init; }

    [JsonPropertyName("repeated")]
    public bool Repeated { get; init; }

    [JsonPropertyName("prefix")]
    public bool Prefix { get; init; }

    [JsonPropertyName("dictionaryKey")]
    public string? DictionaryKey { get; init; }
}

public sealed class RpcShape
{
    /// <summary>
    /// BehaviourShape.Rpc keys its lookup on this value.
    /// </summary>
    [JsonPropertyName("wireHash")]
    public int Hash { get; init; }

    [JsonPropertyName("methodName")]
    public string Name { get; init; } = "";

    [JsonPropertyName("packetKind")]
    public string PacketKind { get; init; } = "";

    [JsonPropertyName("parameters")]
    public List<FieldShape> Parameters { get; init; }

    /// <summary>
    /// Never null: an absent parameters list yields a new empty list on each read.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<FieldShape> Arguments => Parameters ?? new List<FieldShape>();

    /// <summary>
    /// Compares against exact lowercase strings, so a PacketKind of "ServerRpc" does not match
    /// RpcKind.ServerRpc; any other RpcKind value gives false.
    /// </summary>
    public bool Is(RpcKind kind) => kind switch
    {
        RpcKind.ServerRpc => PacketKind == "serverRpc",
        RpcKind.ObserversRpc => PacketKind == "observersRpc",
        RpcKind.TargetRpc => PacketKind == "targetRpc",
        _ => false,
    };
}

public sealed class SyncShape
{
    [JsonPropertyName("index")]
    public int Index { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("typeName")]
    public string TypeName { get; init; } = "";

    [JsonPropertyName("codec")]
    public string Codec { get; init; }

    [JsonPropertyName("fields")]
    public List<FieldShape> Fields { get; init; }

    [JsonPropertyName("nullable")]
    public bool Nullable { get; init; }

    [JsonPropertyName("repeated")]
    public bool Repeated { get; init; }

    [JsonPropertyName("prefix")]
    public bool Prefix { get; init; }

    /// <summary>
    /// Built on first read and cached in _value; the Fields list is shared by reference with this
    /// shape, not copied.
    /// </summary>
    [JsonIgnore]
    public FieldShape Value => _value ??= new FieldShape
    {
        Name = Name, TypeName = TypeName, Codec = Codec, Fields = Fields,
        Nullable = Nullable, Repeated = Repeated, Prefix = Prefix,
    };

    private FieldShape? _value;
}

public sealed class BehaviourShape
{
    [JsonPropertyName("typeName")]
    public string TypeName { get; init; } = "";

    [JsonPropertyName("rpcs")]
    public List<RpcShape> Rpcs { get; init; } = new();

    [JsonPropertyName("syncTypes")]
    public List<SyncShape> SyncTypes { get; init; }

    // Built on first lookup, not at deserialize.
    public RpcShape? Rpc(int hash) =>
        (_byHash ??= Rpcs.GroupBy(rpc => rpc.Hash).ToDictionary(g => g.Key, g => g.First()))
            .GetValueOrDefault(hash);

    /// <summary>
    /// A null SyncTypes or an unknown index gives null; duplicate Index values make the first
    /// lookup throw ArgumentException instead of keeping one.
    /// </summary>
    public SyncShape? Sync(int index) =>
        (_byIndex ??= (SyncTypes ?? new()).ToDictionary(sync => sync.Index))
            .GetValueOrDefault(index);

    /// <summary>
    /// When several RPCs share a hash, the first in Rpcs order wins; changes to Rpcs after the
    /// first lookup are not seen.
    /// </summary>
    private Dictionary<int, RpcShape>? _byHash;
    private Dictionary<int, SyncShape>? _byIndex;
}

public sealed class PrefabComponent
{
    [JsonPropertyName("index")]
    public int Index { get; init; }

    [JsonPropertyName("typeName")]
    public string TypeName { get; init; } = "";
}

public sealed class PrefabLayout
{
    [JsonPropertyName("collectionId")]
    public int CollectionId { get; init; }

    [JsonPropertyName("prefabId")]
    public int PrefabId { get; init; }

    [JsonPropertyName("prefabName")]
    public string Name { get; init; } = "";

    [JsonPropertyName("components")]
    public List<PrefabComponent> Components { get; init; } = new();

    /// <summary>
    /// Linear scan by Index; returns null when no component matches.
    /// </summary>
    public string? ComponentType(int index) =>
        Components.FirstOrDefault(component => component.Index == index)?.TypeName;
}

public sealed class GameSchema
{
    public string BuildFingerprint { get; }

    public GameSchema(
        string buildFingerprint,
        IEnumerable<BehaviourShape> behaviours,
        IEnumerable<PrefabLayout> prefabs)
    {
        BuildFingerprint = buildFingerprint;
        // Later behaviours with a repeated type name, and later prefabs with a repeated
        // (CollectionId, PrefabId) pair, are dropped.
        _behaviours = behaviours.GroupBy(behaviour => behaviour.TypeName)
            .ToDictionary(group => group.Key, group => group.First());
        _prefabs = prefabs.GroupBy(prefab => (prefab.CollectionId, prefab.PrefabId))
            .ToDictionary(group => group.Key, group => group.First());
    }

    private readonly Dictionary<string, BehaviourShape> _behaviours;
    private readonly Dictionary<(int, int), PrefabLayout> _prefabs;

    /// <summary>
    /// A null or unknown type name gives null rather than throwing.
    /// </summary>
    public BehaviourShape? Behaviour(string? typeName) =>
        typeName is null ? null : _behaviours.GetValueOrDefault(typeName);

    public PrefabLayout? Prefab(int collectionId, int prefabId) =>
        _prefabs.GetValueOrDefault((collectionId, prefabId));

    public IEnumerable<BehaviourShape> Behaviours => _behaviours.Values;

    public IReadOnlyCollection<PrefabLayout> Prefabs => _prefabs.Values;

    /// <summary>
    /// A missing file makes File.OpenRead throw, and a file holding JSON null throws
    /// InvalidDataException.
    /// </summary>
    public static GameSchema Load(string directory)
    {
        using var rpcStream = File.OpenRead(Path.Combine(directory, "rpc-build.json"));
        var build = System.Text.Json.JsonSerializer.Deserialize<RpcBuildFile>(rpcStream)
            ?? throw new InvalidDataException("rpc-build.json is empty");
        using var prefabStream = File.OpenRead(Path.Combine(directory, "prefab-layouts.json"));
        var layouts = System.Text.Json.JsonSerializer.Deserialize<PrefabFile>(prefabStream)
            ?? throw new InvalidDataException("prefab-layouts.json is empty");
        // Absent wireMap, behaviours or prefabs keys fall back to the empty defaults below, giving
        // an empty schema with an empty fingerprint.
        return new GameSchema(build.WireMap.BuildFingerprint, build.WireMap.Behaviours, layouts.Prefabs);
    }

    private sealed class RpcBuildFile
    {
        [JsonPropertyName("wireMap")] public WireMapFile WireMap { get; init; } = new();
    }

    private sealed class WireMapFile
    {
        [JsonPropertyName("buildFingerprint")] public string BuildFingerprint { get; init; } = "";
        [JsonPropertyName("behaviours")] public List<BehaviourShape> Behaviours { get; init; } = new();
    }

    private sealed class PrefabFile
    {
        [JsonPropertyName("prefabs")] public List<PrefabLayout> Prefabs { get; init; } = new();
    }
}
