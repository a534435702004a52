/*
 * Immutable records for decoded network messages: a shared base carrying time, direction,
 * connection and tick, plus spawn and despawn events identified by object id.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Zenmelio.Capture;

namespace Zenmelio.Protocol;

/// <summary>One decoded message.</summary>
public abstract record NetEvent(DateTime Time, Direction Direction, string Connection, uint Tick);

/// <summary>
/// PrefabId and SceneId may each be absent, and Position defaults to null when not given.
/// </summary>
public sealed record ObjectSpawned(
    DateTime Time,
    Direction Direction,
    string Connection,
    uint Tick,
    int ObjectId,
    int Owner,
    PrefabLayout Prefab,
    int? PrefabId,
    ulong? SceneId,
    IReadOnlyList<SyncValue> InitialValues,
    Vector3? Position = null) : NetEvent(Time, Direction, Connection, Tick);

public sealed record ObjectDespawned(
    DateTime Time,
    Direction Direction,
    string Connection,
    uint Tick,
    int ObjectId) : NetEvent(Time, Direction, Connection, Tick);
