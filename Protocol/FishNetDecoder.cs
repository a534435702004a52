/*
 * Turns each captured transport message into NetEvent records, and keeps per-connection memory of
 * spawned objects, link ids and guessed links from one message to the next. Decode reads a tick
 * first. It then either adds a split fragment to a per-direction buffer until every part has
 * arrived, or walks the packet stream and hands each packet id to a handler that reads its fields
 * and appends events. Spawns register objects and their link ids, and despawns or re-spawns void
 * them. RPCs, sync changes and link calls look up their shapes in the GameSchema and fall back to
 * matching byte layouts when the spawn was not seen. Export and Import move one connection's
 * object and link state into and out of a DecoderMemory.
 */
using System.Buffers.Binary;
using System.Numerics;
using Zenmelio.Capture;

namespace Zenmelio.Protocol;

/// <summary>Reads FishNet packets (packet ids, variable-width integers, flags, passthroughs and the RPC envelope) into domain events.</summary>
public sealed class FishNetDecoder
{
    /// <summary>
    /// Ids below FirstLinkId are fixed packet kinds. Ids 6, 13, 16 and 19 have no constant, so they
    /// reach the unknown-id branch of DecodeStream, as does a split id met after the start of a
    /// message.
    /// </summary>
    private const ushort PacketAuthenticated = 1, PacketSplit = 2, PacketSpawn = 3, PacketDespawn = 4, PacketPredictedSpawnResult = 5;
    private const ushort PacketSyncType = 7, PacketServerRpc = 8, PacketObserversRpc = 9, PacketTargetRpc = 10;
    private const ushort PacketOwnershipChange = 11, PacketBroadcast = 12, PacketPingPong = 14, PacketReplicate = 15;
    private const ushort PacketDisconnect = 17, PacketTimingUpdate = 18, PacketStateUpdate = 20, PacketVersion = 21;
    /// <summary>
    /// Every id at or above this one is a link id, which a spawn maps to one RPC of one object
    /// component.
    /// </summary>
    private const ushort FirstLinkId = 22;
    /// <summary>
    /// This object id means no object, and ReadObjectId reads no trailing bool after it.
    /// </summary>
    private const int NullObjectId = ushort.MaxValue;

    /// <summary>
    /// The nested flag puts a byte and a behaviour reference before the object id. The scene flag
    /// swaps the prefab id for a 64-bit scene id.
    /// </summary>
    private const byte SpawnNested = 1 << 0, SpawnScene = 1 << 1;

    /// <summary>
    /// Each set bit adds a field: position is three floats, rotation is SpawnRotationBytes and
    /// scale is 12 bytes.
    /// </summary>
    private const byte TransformPosition = 1 << 0, TransformRotation = 1 << 1, TransformScale = 1 << 2;

    /// <summary>
    /// Keyed by TransportMessage.ConnectionKey; an entry is created by the first message that gets
    /// past the length check.
    /// </summary>
    private readonly Dictionary<string, ConnectionState> _connections = [];
    private readonly GameSchema _schema;

    /// <summary>Bytes the spawn packet spends on an object's rotation.</summary>
    public int SpawnRotationBytes { get; set; } = 8;

    public FishNetDecoder(GameSchema schema)
    {
        _schema = schema;
    }

    public GameSchema Schema
    {
        get
        {
            return _schema;
        }
    }

    /// <summary>Drops a connection's state.</summary>
    public void Reset(string connection)
    {
        // Removing an unknown key does nothing. After a reset, the next message on that connection
        // starts with empty objects, links and split buffers.
        _ = _connections.Remove(connection);
    }

    /// <summary>The connection's object and link state.</summary>
    /// <returns>null when the connection is unknown.</returns>
    public DecoderMemory? Export(string connection)
    {
        if (!_connections.TryGetValue(connection, out var state))
        {
            return null;
        }

        // Objects without a resolved prefab are left out, because only collection and prefab ids
        // are stored. Guessed links keep the behaviour, hash and method name so that Import can
        // find the same RPC again.
        return new DecoderMemory
        {
            Connection = connection,
            Objects = state.Objects.Values
                .Where(item => item.Prefab is not null)
                .Select(item => new DecoderMemory.ObjectEntry { Id = item.Id, CollectionId = item.Prefab!.CollectionId, PrefabId = item.Prefab.PrefabId })
                .ToList(),
            Links = state.Links
                .Select(entry => new DecoderMemory.LinkEntry { Id = entry.Key, ObjectId = entry.Value.ObjectId, Component = entry.Value.Component, Hash = entry.Value.Hash, Kind = (byte)entry.Value.Kind })
                .ToList(),
            Guessed = state.GuessedLinks
                .Select(entry => new DecoderMemory.GuessEntry { Id = entry.Key, Behaviour = entry.Value.Behaviour, Hash = entry.Value.Rpc.Hash, Method = entry.Value.Rpc.Name })
                .ToList(),
        };
    }

    public void Import(DecoderMemory memory)
    {
        if (_connections.ContainsKey(memory.Connection))
        {
            // A live capture decodes from its own beginning and knows better than a blob would.
            return;
        }

        var state = _connections[memory.Connection] = new ConnectionState();
        foreach (var stored in memory.Objects)
        {
            // Dropped, not substituted: a prefab the schema no longer names has no layout to read with.
            if (_schema.Prefab(stored.CollectionId, stored.PrefabId) is { } prefab)
            {
                state.Objects[stored.Id] = new NetObject(stored.Id, prefab);
            }
        }

        foreach (var stored in memory.Links)
        {
            // Links are restored even when their object was dropped. A call through such a link
            // then finds no object, and EmitRpc infers the RPC on a placeholder.
            state.Links[stored.Id] = new Link(stored.ObjectId, stored.Component, stored.Hash, (RpcKind)stored.Kind);
            if (state.Objects.TryGetValue(stored.ObjectId, out var owner))
            {
                owner.LinkIds.Add(stored.Id);
            }
        }

        foreach (var guess in memory.Guessed)
        {
            // A guess comes back only when the behaviour still has an RPC matching both the hash
            // and the name.
            if (_schema.Behaviour(guess.Behaviour)?.Rpcs.FirstOrDefault(rpc => rpc.Hash == guess.Hash && rpc.Name == guess.Method) is { } rpc)
            {
                state.GuessedLinks[guess.Id] = new GuessedLink(guess.Behaviour, rpc);
            }
        }
    }

    public void Decode(TransportMessage message, List<NetEvent> events)
    {
        // Four bytes or fewer can hold at most the tick, so nothing is decoded and no connection
        // state is created.
        if (message.Payload.Length <= 4)
        {
            return;
        }

        if (!_connections.TryGetValue(message.ConnectionKey, out var state))
        {
            _connections[message.ConnectionKey] = state = new ConnectionState();
        }

        var context = new Context(message, state, events);
        var reader = new WireReader(message.Payload);

        try
        {
            context.Tick = reader.U32();

            // Peeks before consuming: a split message has the split id right after the tick. Any
            // other id is left in place for DecodeStream to read.
            if (reader.Remaining >= 2 && BinaryPrimitives.ReadUInt16LittleEndian(reader.Rest) == PacketSplit)
            {
                _ = reader.U16();
                DecodeSplit(ref reader, context);
                return;
            }

            // Reliability decides whether RPC, link and replicate packets carry a byte count.
            // Without one, a call ends only where its arguments end.
            DecodeStream(ref reader, context, Reliable(message.Delivery));
        }
        catch (Exception decodeException) when (decodeException is WireException or OverflowException)
        {
            // Only reader and overflow errors are caught. Events added for earlier packets of the
            // same message stay in the list, and the Undecoded event reports the tick and the last
            // packet id reached.
            events.Add(new Undecoded(message.Time, message.Direction, message.ConnectionKey, context.Tick, context.PacketId, decodeException.Message));
        }
    }

    private static bool Reliable(Delivery delivery)
    {
        return delivery is Delivery.ReliableUnordered or Delivery.ReliableOrdered or Delivery.ReliableSequenced;
    }

    private void DecodeSplit(ref WireReader reader, Context context)
    {
        // The number of fragments the whole message was cut into.
        var count = reader.Count();

        // A split of a different tick resets the buffer - a dropped split must not merge into the next message.
        var assembly = context.Direction == Direction.Inbound ? context.State.InboundSplit : context.State.OutboundSplit;
        // Example: two of three fragments for tick 100 arrive, then a fragment for tick 101 comes
        // in; the partial buffer is cleared and counting starts again at zero.
        if (assembly.Tick != context.Tick || assembly.Expected != count)
        {
            assembly.Buffer.SetLength(0);
            assembly.Received = 0;
            assembly.Tick = context.Tick;
            assembly.Expected = count;
        }

        // No fragment index is read, so fragments are joined in the order they arrive.
        assembly.Buffer.Write(reader.Rest);
        assembly.Received++;
        // With a count of 3, the first two fragments return here and the third decodes the joined
        // bytes.
        if (assembly.Received < count)
        {
            return;
        }

        var payload = assembly.Buffer.ToArray();
        assembly.Buffer.SetLength(0);
        assembly.Received = 0;
        // Setting Expected back to -1 ensures the next split always resets, even when it has the
        // same tick and count.
        assembly.Expected = -1;
        var all = new WireReader(payload);
        // The joined stream is read as reliable, whatever delivery its fragments used.
        DecodeStream(ref all, context, reliable: true);
    }

    private void DecodeStream(ref WireReader reader, Context context, bool reliable)
    {
        // Each pass reads a two-byte id and then its handler. A single trailing byte is ignored.
        while (reader.Remaining >= 2)
        {
            var id = reader.U16();
            context.PacketId = id;
            if (id >= FirstLinkId)
            {
                // A false result means the call's end is unknown, so the remaining bytes cannot be
                // aligned and the message stops.
                if (!DecodeLink(ref reader, context, id, reliable))
                {
                    return;
                }

                continue;
            }

            switch (id)
            {
                case PacketSpawn:
                    DecodeSpawn(ref reader, context);
                    break;
                case PacketDespawn:
                    DecodeDespawn(ref reader, context);
                    break;
                case PacketSyncType:
                    DecodeSyncType(ref reader, context);
                    break;
                case PacketServerRpc or PacketObserversRpc or PacketTargetRpc:
                    if (!DecodeRpc(ref reader, context, (RpcKind)id, reliable))
                    {
                        return;
                    }

                    break;
                case PacketAuthenticated:
                    // The signed variable-width value is cast with overflow checking, and an
                    // out-of-range value ends the message through the catch in Decode.
                    context.Add(new Authenticated(context.Time, context.Direction, context.Connection, context.Tick, checked((int)reader.VarS())));
                    break;
                case PacketOwnershipChange:
                    var ownershipObject = ReadObjectId(ref reader);
                    context.Add(new OwnershipChanged(context.Time, context.Direction, context.Connection, context.Tick, ownershipObject, checked((int)reader.VarS())));
                    break;
                case PacketBroadcast:

                    // A custom message's index and payload are the game's; skipping to the packet's count keeps the stream aligned.
                    _ = reader.U16();
                    reader.Skip(reader.Count());
                    break;
                case PacketPingPong or PacketTimingUpdate:
                    // These packets carry one four-byte value, which is read and dropped.
                    reader.U32();
                    break;
                case PacketPredictedSpawnResult:
                    reader.Bool();
                    _ = reader.VarS();
                    _ = reader.VarS();
                    break;
                case PacketVersion:
                    // The two directions differ: inbound carries a bool and outbound carries a
                    // string.
                    if (context.Direction == Direction.Inbound)
                    {
                        _ = reader.Bool();
                    }
                    else
                    {
                        _ = reader.String();
                    }

                    break;
                case PacketStateUpdate:
                    reader.U32();
                    // A four-byte value, then a block whose four-byte length comes first, both
                    // skipped.
                    reader.Skip(checked((int)reader.U32()));
                    break;
                case PacketReplicate:
                    _ = ReadBehaviourRef(ref reader);
                    // Unreliable replicate data has no byte count, so its end cannot be found and
                    // the message stops.
                    if (!reliable)
                    {
                        return;
                    }

                    reader.Skip(reader.Count());
                    break;
                case PacketDisconnect:
                    return;
                default:
                    // An unknown id gives no length to skip by, so the rest of the message is
                    // abandoned after one event.
                    context.Add(new Undecoded(context.Time, context.Direction, context.Connection, context.Tick, id, "unknown packet id"));
                    return;
            }
        }
    }

    private void DecodeSpawn(ref WireReader reader, Context context)
    {
        // Outbound spawns are skipped as a whole by their 16-bit length.
        if (context.Direction == Direction.Outbound)
        {
            reader.Skip(reader.U16());
            return;
        }

        var flags = reader.U8();
        if ((flags & SpawnNested) != 0)
        {
            reader.U8();
            _ = ReadBehaviourRef(ref reader);
        }

        var objectId = checked((int)reader.VarS());
        var collectionId = reader.U16();
        reader.VarS(); // InitializeOrder
        var owner = checked((int)reader.VarS());
        var transformFlags = reader.U8();
        Vector3? position = null;
        if ((transformFlags & TransformPosition) != 0)
        {
            position = new Vector3(reader.F32(), reader.F32(), reader.F32());
        }

        if ((transformFlags & TransformRotation) != 0)
        {
            // The rotation's width is a setting, not part of the packet.
            reader.Skip(SpawnRotationBytes);
        }

        if ((transformFlags & TransformScale) != 0)
        {
            reader.Skip(12);
        }

        // A scene object carries a scene id and no prefab id, so it gets no prefab below, and its
        // RPCs go through inference in EmitRpc.
        ulong? scene = null;
        int? prefabId = null;
        if ((flags & SpawnScene) != 0)
        {
            scene = reader.U64();
        }
        else
        {
            prefabId = checked((int)reader.VarS());
        }

        // A block with a 32-bit length is skipped unread.
        reader.Skip(checked((int)reader.U32()));
        // The link block (16-bit length) and the sync block (32-bit length) are each read through
        // their own reader. A misread inside either one cannot shift the outer stream.
        var links = reader.Take(reader.U16());
        var values = reader.Take(checked((int)reader.U32()));

        var prefab = prefabId is int prefabIndex ? _schema.Prefab(collectionId, prefabIndex) : null;
        var state = context.State;
        // An existing object with the same id is dropped first, together with its links, before
        // the new one is registered.
        state.RemoveObject(objectId);
        var net = new NetObject(objectId, prefab);
        state.Objects[objectId] = net;

        // Links travel per component index, because the id is dynamic and the component it resolves to is not.
        var linkReader = new WireReader(links);
        // Each group is a component index byte and a 16-bit count, hence three bytes at least.
        // Each entry is six bytes: link id, hash and kind.
        while (linkReader.Remaining >= 3)
        {
            var component = linkReader.U8();
            var linkCount = linkReader.U16();
            for (var i = 0; i < linkCount; i++)
            {
                var id = linkReader.U16();
                var linkHash = linkReader.U16();
                var kind = (RpcKind)linkReader.U16();
                state.Links[id] = new Link(objectId, component, linkHash, kind);
                // A registered id replaces any earlier guess and clears its failure count.
                _ = state.GuessedLinks.Remove(id);
                _ = state.LinkGuessFailures.Remove(id);
                net.LinkIds.Add(id);
            }
        }

        var syncValues = new List<SyncValue>();
        var syncReader = new WireReader(values);
        // Each group starts with a component byte and a count byte.
        while (syncReader.Remaining >= 2)
        {
            var component = syncReader.U8();
            var count = syncReader.U8();
            // Reading stops at the first group that could not be read fully, because the width of
            // what follows is unknown.
            if (!ReadSyncEntries(ref syncReader, net, component, count, syncValues))
            {
                break;
            }
        }

        // The event carries the resolved prefab, which may be null, alongside the raw prefab id
        // and scene id.
        context.Add(new ObjectSpawned(context.Time, context.Direction, context.Connection, context.Tick, objectId, owner, prefab, prefabId, scene, syncValues, position));
    }

    private static void DecodeDespawn(ref WireReader reader, Context context)
    {
        int objectId;
        // Inbound despawns use a plain variable-width id plus a type byte. Outbound ones use the
        // object-id form with its trailing bool.
        if (context.Direction == Direction.Inbound)
        {
            objectId = checked((int)reader.VarS());
            reader.U8(); // DespawnType
        }
        else
        {
            objectId = ReadObjectId(ref reader);
        }

        context.State.RemoveObject(objectId);
        context.Add(new ObjectDespawned(context.Time, context.Direction, context.Connection, context.Tick, objectId));
    }

    private void DecodeSyncType(ref WireReader reader, Context context)
    {
        var (objectId, component) = ReadBehaviourRef(ref reader);
        // The length-prefixed data bounds the entries, so an int.MaxValue count reads until the
        // data runs out or an entry fails.
        var data = reader.Take(checked((int)reader.U32()));
        var syncReader = new WireReader(data);
        context.State.Objects.TryGetValue(objectId, out var net);
        var values = new List<SyncValue>();
        // An unknown object gets a prefab-less placeholder that is not stored in the connection
        // state.
        _ = ReadSyncEntries(ref syncReader, net ?? new NetObject(objectId, null), component, int.MaxValue, values);
        foreach (var value in values)
        {
            context.Add(new SyncChanged(context.Time, context.Direction, context.Connection, context.Tick, value));
        }
    }

    /// <returns>whether the list was fully read.</returns>
    private bool ReadSyncEntries(ref WireReader reader, NetObject target, byte component, int count, List<SyncValue> values)
    {
        // The component index maps to a type name only through a resolved prefab.
        var componentType = target.Prefab?.ComponentType(component);
        var behaviour = _schema.Behaviour(componentType);
        for (var i = 0; i < count && reader.Remaining > 0; i++)
        {
            var index = reader.U8();
            var field = behaviour?.Sync(index);
            if (field is null)
            {
                // An unknown field index is recorded with no field, and reading stops because the
                // value's width is unknown.
                values.Add(new SyncValue(target.Id, component, componentType, index, null, null, false));
                return false;
            }

            var ok = ValueDecoder.TryDecode(field.Value, ref reader, out var value, out var exact);
            values.Add(new SyncValue(target.Id, component, componentType, index, field, value, exact));
            // An inexact decode stops reading too, since the bytes after it may not be aligned.
            if (!ok || !exact)
            {
                return false;
            }
        }

        return true;
    }

    private bool DecodeRpc(ref WireReader reader, Context context, RpcKind kind, bool reliable)
    {
        var (objectId, component) = ReadBehaviourRef(ref reader);
        // Reliable calls are bounded by their count, so their bytes go to a separate reader and
        // the outer stream goes on even when the arguments fail.
        if (reliable)
        {
            var all = new WireReader(reader.Take(reader.Count()));
            // The RPC hash is a single byte here.
            int boundedHash = all.U8();
            _ = EmitRpc(ref all, context, objectId, component, kind, boundedHash, false, bounded: true);
            return true;
        }

        // Unreliable calls have no count, so whether the stream goes on depends on the arguments
        // decoding completely.
        int hash = reader.U8();
        return EmitRpc(ref reader, context, objectId, component, kind, hash, false, bounded: false);
    }

    private bool DecodeLink(ref WireReader reader, Context context, ushort linkId, bool reliable)
    {
        // Link ids are expected only inbound; an outbound one ends the message.
        if (context.Direction == Direction.Outbound)
        {
            context.Add(new Undecoded(context.Time, context.Direction, context.Connection, context.Tick, linkId, "link id from the client"));
            return false;
        }

        if (!context.State.Links.TryGetValue(linkId, out var link))
        {
            // The id was never registered by a spawn this decoder saw.
            var callReader = reliable ? new WireReader(reader.Take(reader.Count())) : reader;
            var decoded = DecodeUnregisteredLink(ref callReader, context, linkId, bounded: reliable);
            if (!reliable)
            {
                reader = callReader;
            }

            // A reliable call always lets the stream go on, because its count has already consumed
            // it.
            return reliable || decoded;
        }

        if (reliable)
        {
            // The packet's length bounds the call either way.
            var all = new WireReader(reader.Take(reader.Count()));
            _ = EmitRpc(ref all, context, link.ObjectId, link.Component, link.Kind, link.Hash, viaLink: true, bounded: true);
            return true;
        }

        return EmitRpc(ref reader, context, link.ObjectId, link.Component, link.Kind, link.Hash, viaLink: true, bounded: false);
    }

    /// <summary>A link id no spawn registered: the RPC's own byte layout decides which method it was, and a guess the packet's length accepts is kept for the id.</summary>
    /// <param name="bounded">whether the reader holds exactly this call's bytes.</param>
    private bool DecodeUnregisteredLink(ref WireReader reader, Context context, ushort linkId, bool bounded)
    {
        var state = context.State;
        if (!state.GuessedLinks.TryGetValue(linkId, out var guess))
        {
            if (DumpUnknown && _unknownDumped++ < UnknownLimit)
            {
                var showing = reader;
                Console.Error.WriteLine($"LINK {context.Time:HH:mm:ss.fff} {linkId} bounded={bounded} {Convert.ToHexString(showing.Take(Math.Min(showing.Remaining, 160)))}");
            }

            // Unbounded calls are never guessed, because bytes past the call cannot be told from
            // it. After MaxLinkGuesses failed guesses (32), an id is no longer tried.
            if (!bounded || state.LinkGuessFailures.GetValueOrDefault(linkId) >= MaxLinkGuesses)
            {
                context.Add(new Undecoded(context.Time, context.Direction, context.Connection, context.Tick, linkId, "link not registered"));
                return false;
            }

            // The reader is passed by value, so probing consumes nothing here.
            guess = GuessLink(reader, state.LinkGuessFailures.GetValueOrDefault(linkId));
            if (guess is null)
            {
                // Each failure raises the count, for example from 0 to 1. From then on GuessLink
                // may settle a two-way tie by OnceOnlyTwins.
                state.LinkGuessFailures[linkId] = state.LinkGuessFailures.GetValueOrDefault(linkId) + 1;
                context.Add(new Undecoded(context.Time, context.Direction, context.Connection, context.Tick, linkId, "link not registered"));
                // True because the call was bounded, so the stream stays aligned even though
                // nothing was decoded.
                return true;
            }

            state.GuessedLinks[linkId] = guess;
        }

        var values = ValueDecoder.DecodeAll(guess.Rpc.Arguments, ref reader);
        // Guessed calls are reported as target RPCs when the shape allows that kind, and as
        // observers RPCs otherwise.
        var kind = guess.Rpc.Is(RpcKind.TargetRpc) ? RpcKind.TargetRpc : RpcKind.ObserversRpc;
        // A negated link id as the object id and byte.MaxValue as the component mark the call as
        // guessed, with no real object. The final true marks it as a link call.
        context.Add(new RpcCalled(context.Time, context.Direction, context.Connection, context.Tick, -linkId, byte.MaxValue, guess.Behaviour, kind, guess.Rpc.Hash, guess.Rpc, values, true));
        return values.Complete;
    }

    /// <summary>Whichever observers or target RPC, by name, reads exactly the bytes behind its argument types.  A single fit is taken; of two fitting twins the kept one is taken once the id has failed before.</summary>
    private GuessedLink? GuessLink(WireReader reader, int earlierTries)
    {
        // Empty arguments cannot single out any method.
        if (reader.Remaining == 0)
        {
            return null;
        }

        var candidates = new Dictionary<string, GuessedLink>();
        foreach (var behaviour in _schema.Behaviours)
        {
            foreach (var rpc in behaviour.Rpcs)
            {
                // An RPC without arguments cannot consume the non-empty bytes. A name that already
                // fits keeps the first behaviour that had it.
                if (rpc.Arguments.Count == 0 || candidates.ContainsKey(rpc.Name))
                {
                    continue;
                }

                // Server RPCs name the callee on the client, so their ids say nothing about it.
                if (!rpc.Is(RpcKind.ObserversRpc) && !rpc.Is(RpcKind.TargetRpc))
                {
                    continue;
                }

                // Each probe starts from the same copy, so every candidate is tested against the
                // whole call.
                var probe = reader;
                if (ValueDecoder.DecodeAll(rpc.Arguments, ref probe).Complete && probe.Remaining == 0)
                {
                    candidates[rpc.Name] = new GuessedLink(behaviour.TypeName, rpc);
                }
            }
        }

        if (DumpUnknown && candidates.Count != 1 && _unknownDumped++ < UnknownLimit)
        {
            Console.Error.WriteLine("FITS " + string.Join(",", candidates.Keys));
        }

        if (candidates.Count == 1)
        {
            return candidates.Values.First();
        }

        // Example: Death_C and ApplyDamage_C both fit. On an id with no failures, null is returned
        // and a failure is counted. On the next bounded call for that id, ApplyDamage_C is
        // returned.
        if (candidates.Count == 2 && earlierTries > 0)
        {
            foreach (var (suppressed, preferred) in OnceOnlyTwins)
            {
                if (candidates.ContainsKey(suppressed) && candidates.TryGetValue(preferred, out var kept))
                {
                    return kept;
                }
            }
        }

        return null;
    }

    private bool EmitRpc(ref WireReader reader, Context context, int objectId, byte component, RpcKind kind, int hash, bool viaLink, bool bounded)
    {
        context.State.Objects.TryGetValue(objectId, out var net);
        var prefab = net?.Prefab;
        var componentType = prefab?.ComponentType(component);
        RpcShape? shape;
        // With a known prefab, the hash lookup is taken as it stands; the kind is checked only
        // during inference.
        if (prefab is not null)
        {
            shape = _schema.Behaviour(componentType)?.Rpc(hash);
        }
        else
        {
            // The spawn was not seen, so the RPC has to be inferred from the candidates.
            net ??= context.State.Objects[objectId] = new NetObject(objectId, null);
            (componentType, shape) = InferRpc(ref reader, net, component, kind, hash, bounded);
        }

        if (shape is not null && DumpRpc is not null && shape.Name == DumpRpc)
        {
            // Static counter: at most three dumps per process, shared by all decoder instances.
            if (_dumped++ < 3)
            {
                var showing = reader;
                Console.Error.WriteLine($"RAW {shape.Name}: {Convert.ToHexString(showing.Take(showing.Remaining))}");
            }
        }

        if (shape is null && DumpUnknown && _unknownDumped++ < UnknownLimit)
        {
            var showing = reader;
            Console.Error.WriteLine($"RPC? {context.Time:HH:mm:ss.fff} obj {objectId} prefab {net?.Prefab?.Name} comp {component} {componentType} hash {hash} bounded={bounded} {Convert.ToHexString(showing.Take(Math.Min(showing.Remaining, 160)))}");
        }

        // An unknown shape gives empty, incomplete values. The method then returns false, and an
        // unbounded caller stops reading the message.
        var values = shape is null ? new DecodedValues([], false) : ValueDecoder.DecodeAll(shape.Arguments, ref reader);
        context.Add(new RpcCalled(context.Time, context.Direction, context.Connection, context.Tick, objectId, component, componentType, kind, hash, shape, values, viaLink));
        return values.Complete;
    }

    /// <summary>Whichever RPC of the candidate prefabs' behaviours matches the hash and kind (and, when bounded, reads the bytes exactly).  A single match narrows the object to the prefabs sharing it.</summary>
    private (string? behaviour, RpcShape? shape) InferRpc(ref WireReader reader, NetObject target, byte component, RpcKind kind, int hash, bool bounded)
    {
        // Starts from every schema prefab until earlier inferences have narrowed the object.
        IReadOnlyCollection<PrefabLayout> candidates = target.Candidates ?? _schema.Prefabs;
        var matches = new List<(string behaviour, RpcShape shape)>();
        // Different prefabs may share a component type at this index, so each type is checked
        // once.
        foreach (var componentType in candidates.Select(prefab => prefab.ComponentType(component)).OfType<string>().Distinct())
        {
            if (_schema.Behaviour(componentType)?.Rpc(hash) is { } rpc && rpc.Is(kind))
            {
                if (bounded)
                {
                    var probe = reader;
                    if (!ValueDecoder.DecodeAll(rpc.Arguments, ref probe).Complete || probe.Remaining != 0)
                    {
                        continue;
                    }
                }

                matches.Add((componentType, rpc));
            }
        }

        // Where two or more match, the only one that reads the rest exactly is taken.
        if (matches.Count > 1 && !bounded)
        {
            // Unbounded reads cannot require an exact fit, because later packets follow the call.
            // A match that ends exactly at the message end is still preferred when it is the only
            // one; shapes without arguments never count.
            var consumed = new List<(string behaviour, RpcShape shape)>();
            foreach (var match in matches)
            {
                if (match.shape.Arguments.Count == 0)
                {
                    continue;
                }

                var probe = reader;
                if (ValueDecoder.DecodeAll(match.shape.Arguments, ref probe).Complete && probe.Remaining == 0)
                {
                    consumed.Add(match);
                }
            }

            if (consumed.Count == 1)
            {
                matches = consumed;
            }
        }

        // No match, or an unresolved tie, leaves the RPC unknown and the object not narrowed.
        if (matches.Count != 1)
        {
            return (null, null);
        }

        var (behaviour, shape) = matches[0];
        // Keeps only the prefabs whose component at this index is the matched behaviour. Narrow
        // ignores an empty result.
        target.Narrow(candidates.Where(prefab => prefab.ComponentType(component) == behaviour));
        return (behaviour, shape);
    }

    private static int ReadObjectId(ref WireReader reader)
    {
        var objectId = checked((int)reader.VarS());
        if (objectId != NullObjectId)
        {
            _ = reader.Bool();
        }

        return objectId;
    }

    private static (int objectId, byte component) ReadBehaviourRef(ref WireReader reader)
    {
        // Tuple elements are evaluated left to right, so the object id is read before the
        // component byte.
        return (ReadObjectId(ref reader), reader.U8());
    }

    // Twins whose byte layouts coincide exactly, with the one to keep.
    private static readonly Dictionary<string, string> OnceOnlyTwins = new() { ["Death_C"] = "ApplyDamage_C" };

    /// <summary>ZENMELIO_DUMP_RPC= prints the raw arguments of the first packets carrying that method.</summary>
    private static readonly string? DumpRpc = Environment.GetEnvironmentVariable("ZENMELIO_DUMP_RPC");

    /// <summary>
    /// Enabled only when the variable is exactly "1".
    /// </summary>
    private static readonly bool DumpUnknown = Environment.GetEnvironmentVariable("ZENMELIO_DUMP_UNKNOWN") == "1";
    private static int _dumped;

    private static int _unknownDumped;

    /// <summary>How many undecodable packets are shown.</summary>
    private const int UnknownLimit = 400;

    /// <summary>Bounded guesses per id.</summary>
    private const int MaxLinkGuesses = 32;

    /// <summary>
    /// One per connection key; it holds everything the decoder remembers between messages.
    /// </summary>
    private sealed class ConnectionState
    {
        public Dictionary<int, NetObject> Objects { get; } = [];

        public Dictionary<ushort, Link> Links { get; } = [];

        public Dictionary<ushort, GuessedLink> GuessedLinks { get; } = [];

        public Dictionary<ushort, int> LinkGuessFailures { get; } = [];

        public SplitState InboundSplit { get; } = new();

        public SplitState OutboundSplit { get; } = new();

        /// <summary>A despawn or a spawn replacing the id must void the links that pointed at it, or a packet for the reused id would call methods on the wrong object.</summary>
        public void RemoveObject(int objectId)
        {
            // An id that is not registered leaves the links untouched.
            if (!Objects.Remove(objectId, out var removed))
            {
                return;
            }

            foreach (var linkId in removed.LinkIds)
            {
                // Only links still pointing at this object are removed, because a later spawn may
                // have rebound the same link id to another object.
                if (Links.TryGetValue(linkId, out var link) && link.ObjectId == objectId)
                {
                    _ = Links.Remove(linkId);
                }
            }
        }
    }

    /// <summary>
    /// Prefab is null until a spawn resolves it or Narrow settles it. Candidates is null until the
    /// first inference narrows it.
    /// </summary>
    private sealed class NetObject(int id, PrefabLayout? prefab)
    {
        public int Id { get; } = id;

        public PrefabLayout? Prefab { get; private set; } = prefab;

        public IReadOnlyList<PrefabLayout>? Candidates { get; private set; }

        public List<ushort> LinkIds { get; } = [];

        /// <summary>Keeps the consistent candidates, unless there are none; settles the prefab when they all share one component layout.</summary>
        public void Narrow(IEnumerable<PrefabLayout> consistent)
        {
            // Materialised because the sequence is both counted and compared.
            var remaining = consistent.ToList();
            if (remaining.Count == 0)
            {
                return;
            }

            Candidates = remaining;
            // Layouts are compared by their joined component type names. Example: two prefabs that
            // both read A|B settle on the first one, because either one resolves every component
            // index the same way.
            if (remaining.Select(prefab => string.Join('|', prefab.Components.Select(component => component.TypeName))).Distinct().Count() == 1)
            {
                Prefab = remaining[0];
            }
        }
    }

    private sealed record Link(int ObjectId, byte Component, int Hash, RpcKind Kind);

    private sealed record GuessedLink(string Behaviour, RpcShape Rpc);

    private sealed class SplitState
    {
        public uint Tick { get; set; }

        public int Received { get; set; }

        /// <summary>
        /// -1 means no split is in progress, so the next fragment always resets the buffer.
        /// </summary>
        public int Expected { get; set; } = -1;

        public MemoryStream Buffer { get; } = new();
    }

    /// <summary>
    /// Holds the message-wide values, plus a tick and packet id that change as decoding goes on, so
    /// that an Undecoded event reports where it stopped.
    /// </summary>
    private sealed class Context(TransportMessage message, ConnectionState state, List<NetEvent> events)
    {
        public DateTime Time { get; } = message.Time;

        public Direction Direction { get; } = message.Direction;

        public string Connection { get; } = message.ConnectionKey;

        public ConnectionState State { get; } = state;

        public uint Tick { get; set; }

        public ushort PacketId { get; set; }

        public void Add(NetEvent netEvent)
        {
            events.Add(netEvent);
        }
    }
}
