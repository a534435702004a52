/*
 * Checks the wire reader, the value decoder and FishNetDecoder on hand-built bytes. A small schema
 * with two behaviours and two prefabs gives the decoder its types. Helpers write a packet body
 * with the chained Bytes writer, put a tick in front of it and hand it to the decoder as one
 * inbound reliable-ordered message on a fixed connection. xUnit makes a new ProtocolTests instance
 * for each test, so every test starts with an empty _decoder and first builds the spawns or links
 * it needs.
 */
using SpiritVale;
using Zenmelio.Capture;
using Zenmelio.Protocol;
using Record = Zenmelio.Protocol.Record;

namespace Zenmelio.Tests;

public class ProtocolTests
{
    private const string Connection = "127.0.0.1:7770#5000";
    private static readonly DateTime Start = new(2026, 12, 1, 10, 0, 0);

    /// <summary>
    /// Hero has four RPCs with hashes 1 to 4 and Mob has one; prefab 0 holds a Hero and prefab 1 a
    /// Mob as component 0. The argument shapes let a byte sequence fit one RPC or several.
    /// </summary>
    private static readonly GameSchema Schema = new("test",
    [
        new BehaviourShape
        {
            TypeName = "Hero",
            Rpcs =
            [
                Rpc(1, "Say", "observersRpc", Field("text", "String")),
                Rpc(2, "Hit", "targetRpc", Field("amount", "Int32")),
                Rpc(3, "Move", "observersRpc", Field("x", "Int32"), Field("y", "Int32")),
                Rpc(4, "Ask", "serverRpc", Field("amount", "Int32")),
            ],
        },
        new BehaviourShape { TypeName = "Mob", Rpcs = [Rpc(1, "Roar", "observersRpc", Field("text", "String"))] },
    ],
    [
        new PrefabLayout { PrefabId = 0, Name = "HeroPrefab", Components = [new PrefabComponent { Index = 0, TypeName = "Hero" }] },
        new PrefabLayout { PrefabId = 1, Name = "MobPrefab", Components = [new PrefabComponent { Index = 0, TypeName = "Mob" }] },
    ]);

    private readonly FishNetDecoder _decoder = new(Schema);

    [Fact]
    public void WireReaderReadsPackedIntegersAndNullStringsAndThrowsOnTruncation()
    {
        var reader = new WireReader([0xAC, 0x02, 0x01, 0x02, 0xFF, 0x01, 0x01, 0x00]);
        // The expected values follow base-128 groups: 0xAC 0x02 gives 0x2C + 2×128 = 300. The
        // signed reads match zigzag: 0x01 is -1, 0x02 is 1, and 0xFF 0x01 is 255, which maps to
        // -128.
        Assert.Equal(300UL, reader.VarU());
        Assert.Equal(-1L, reader.VarS());
        Assert.Equal(1L, reader.VarS());
        Assert.Equal(-128L, reader.VarS());
        // The last two bytes are read as strings; the test expects 0x01 to give null and 0x00 the
        // empty string.
        Assert.Null(reader.String());
        Assert.Equal("", reader.String());

        // Each reader here runs short: a string asking for more than the two bytes left, a
        // four-byte read from three bytes, and a packed integer whose continuation bits never end.
        // Count on a lone 0x03 must throw too.
        Assert.Throws<WireException>(() => new WireReader([0x0A, 0x61, 0x62]).String());
        Assert.Throws<WireException>(() => new WireReader([1, 2, 3]).U32());
        Assert.Throws<WireException>(() => new WireReader([0x80, 0x80]).VarU());
        Assert.Throws<WireException>(() => new WireReader([0x03]).Count());
    }

    [Fact]
    public void RecordWhoseLaterFieldCannotDecodeComesBackPartialWithTheLeadingFields()
    {
        var inner = new FieldShape { Name = "inner", TypeName = "Inner", Fields = [Field("y", "Int32"), Field("odd", "Unknown")] };
        var outer = new FieldShape { Name = "outer", TypeName = "Outer", Fields = [Field("x", "Int32"), inner, Field("z", "Int32")] };
        // The zigzag bytes give x = 1 and y = 2; the Unknown field after them then fails to
        // decode.
        var reader = new WireReader([0x02, 0x04, 0x06]);

        var values = ValueDecoder.DecodeAll([outer, Field("after", "Int32")], ref reader);

        // Decoding stops at the first failure, so z and the top-level after field are never read.
        // The result holds only outer, marked partial with the inner record it stopped in, and
        // each keeps the members read before the failure.
        Assert.False(values.Complete);
        var record = Assert.IsType<Record>(Assert.Single(values.Values).Value);
        Assert.True(record.Partial);
        Assert.Equal(["x", "inner"], record.Members.Select(member => member.Key));
        Assert.Equal(1, record["x"]);
        var nested = Assert.IsType<Record>(record["inner"]);
        Assert.True(nested.Partial);
        Assert.Equal(2, nested["y"]);
    }

    [Fact]
    public void IntegerReadsUnsignedAndShortIntegers()
    {
        // Four bytes for three fields: the UInt32 takes the packed 0x05, the Int16 takes the fixed
        // pair 0xFE 0xFF read little-endian as -2, and the SByte reads 0xFD as -3.
        var reader = new WireReader([0x05, 0xFE, 0xFF, 0xFD]);
        var values = ValueDecoder.DecodeAll([Field("u", "UInt32"), Field("s", "Int16"), Field("b", "SByte")], ref reader);

        Assert.Equal((5L, -2L, -3L), (values.Integer("u"), values.Integer("s"), values.Integer("b")));
    }

    [Fact]
    public void NullableWrapperUnwrapsItsValueAndItsFlagByteMeansNull()
    {
        var shape = new FieldShape { Name = "n", TypeName = "Nullable`1[[Int32]]", Nullable = true, Fields = [Field("Value", "Int32")] };
        // The first byte, 0x01, is the null flag, giving null and complete. Then 0x00 flags a
        // value, and 0x0E (zigzag 7) is unwrapped from the Value field, leaving no bytes.
        var reader = new WireReader([0x01, 0x00, 0x0E]);

        Assert.True(ValueDecoder.TryDecode(shape, ref reader, out var absent, out var complete) && complete);
        Assert.Null(absent);
        Assert.True(ValueDecoder.TryDecode(shape, ref reader, out var present, out _));
        Assert.Equal(7, present);
        Assert.Equal(0, reader.Remaining);
    }

    [Fact]
    public void SplitPartsJoinIntoOneStreamAndASplitOfAnotherTickResets()
    {
        // Packet id 2 carries split parts; a part at tick 10 yields nothing on its own.
        Assert.Empty(Decode(new Bytes().U16(2).VarS(2).U8(1), tick: 10));

        // A part at tick 11 starts over without the tick 10 part. Its completing part joins the
        // stream, which then reads as a single Authenticated for client 9, stamped with the
        // message's tick.
        Assert.Empty(Decode(new Bytes().U16(2).VarS(2).U8(1), tick: 11));
        var events = Decode(new Bytes().U16(2).VarS(2).U8(0).VarS(9), tick: 11);

        var authenticated = Assert.IsType<Authenticated>(Assert.Single(events));
        Assert.Equal((9, 11u), (authenticated.ClientId, authenticated.Tick));
    }

    [Fact]
    public void SpawnLinksRegisterIdsThatLaterCallsUse()
    {
        // Spawning object 5 from prefab 0 registers link 30 for it.
        Decode(Spawn(5, prefab: 0, linkId: 30));

        var call = SingleCall(Decode(Link(30, new Bytes().Str("hi"))));

        // The call resolves to the object spawned with the link, and ViaLink records that it came
        // through one.
        Assert.Equal((5, "Hero", "Say", true), (call.ObjectId, call.Behaviour, call.Name, call.ViaLink));
        Assert.Equal("hi", call.Arguments!.Text("text"));
    }

    [Fact]
    public void UnregisteredLinkIsGuessedFromTheOneRpcItsBytesFitAndTheGuessIsKept()
    {
        // Link 40 was never registered. A lone packed 7 is decoded as Hit's one Int32, and the
        // guessed call gets object id -40, the negated link id.
        var first = SingleCall(Decode(Link(40, new Bytes().VarS(7))));
        Assert.Equal((-40, "Hit", RpcKind.TargetRpc, 7L), (first.ObjectId, first.Name, first.Kind, first.Arguments!.Integer("amount")));

        // These bytes alone would fit Move; the id keeps its guess.
        var later = SingleCall(Decode(Link(40, new Bytes().VarS(2).VarS(2))));
        Assert.Equal(("Hit", 2L), (later.Name, later.Arguments!.Integer("amount")));

        // A string fits both Say and Roar, so link 41 stays undecoded, reported under the link id
        // as its packet id.
        var ambiguous = Assert.IsType<Undecoded>(Assert.Single(Decode(Link(41, new Bytes().Str("hi")))));
        Assert.Equal((41, "link not registered"), (ambiguous.PacketId, ambiguous.Reason));
    }

    [Fact]
    public void UndecodablePacketsAreKeptAsUndecodedAfterTheEventsBeforeThem()
    {
        // Packet 1 reads as an Authenticated for client 3 and is kept ahead of packet 6. Packet 6
        // has an unknown id, so it and its three trailing bytes come out as an Undecoded event
        // rather than being dropped.
        var events = Decode(new Bytes().U16(1).VarS(3).U16(6).U8(1, 2, 3));
        Assert.IsType<Authenticated>(events[0]);
        var unknown = Assert.IsType<Undecoded>(events[1]);
        Assert.Equal((6, "unknown packet id"), (unknown.PacketId, unknown.Reason));

        // Packet 11 with object 5 and one more byte stops short of its owner.
        var truncated = Assert.IsType<Undecoded>(Assert.Single(Decode(new Bytes().U16(11).VarS(5).U8(1))));
        Assert.Equal(11, truncated.PacketId);

        // A length past the int range cannot be skipped either.
        var oversized = Assert.IsType<Undecoded>(Assert.Single(Decode(new Bytes().U16(20).U32(0).U32(uint.MaxValue))));
        Assert.Equal(20, oversized.PacketId);
    }

    [Fact]
    public void ReplacingOrDespawningAnObjectVoidsOnlyTheLinksStillPointingAtIt()
    {
        // Spawning object 5 again without links voids link 30, so a call through it stays
        // undecoded.
        Decode(Spawn(5, prefab: 0, linkId: 30));
        Decode(Spawn(5, prefab: 0));
        Assert.IsType<Undecoded>(Assert.Single(Decode(Link(30, new Bytes().Str("hi")))));

        // Link 31 moves from object 6 to object 7. Despawning 6 (packet 4) leaves the link alone,
        // and it resolves to object 7's Mob as Roar.
        Decode(Spawn(6, prefab: 0, linkId: 31));
        Decode(Spawn(7, prefab: 1, linkId: 31));
        Decode(new Bytes().U16(4).VarS(6).U8(0));
        var call = SingleCall(Decode(Link(31, new Bytes().Str("hi"))));
        Assert.Equal((7, "Roar"), (call.ObjectId, call.Name));
    }

    [Fact]
    public void OwnershipChangeAndAuthenticatedAreReadInOneStream()
    {
        // One stream holds packet 1 for client 7, then packet 11 giving object 5 to owner 2; both
        // events come out in that order.
        var events = Decode(new Bytes().U16(1).VarS(7).U16(11).VarS(5).U8(1).VarS(2));

        Assert.Equal(7, Assert.IsType<Authenticated>(events[0]).ClientId);
        var ownership = Assert.IsType<OwnershipChanged>(events[1]);
        Assert.Equal((5, 2), (ownership.ObjectId, ownership.Owner));
    }

    [Fact]
    public void ExportedMemoryImportedAfterARestartKeepsObjectsLinksAndGuesses()
    {
        Decode(Spawn(5, prefab: 0, linkId: 30));
        Decode(Link(40, new Bytes().VarS(7)));
        // Export returns the decoder's memory for the one connection the helper always uses.
        var memory = _decoder.Export(Connection)!;

        var restarted = new FishNetDecoder(Schema);
        restarted.Import(memory);
        // An empty memory for the same connection imported afterwards must not wipe what the first
        // import restored, as the calls below show.
        restarted.Import(new DecoderMemory { Connection = Connection });

        // A direct RPC to object 5 by hash 1 resolves through the restored spawn. Link 30 resolves
        // through the restored link, and link 40 keeps its Hit guess even for bytes that fit Move.
        var direct = SingleCall(Decode(Rpc(5, 1, new Bytes().Str("hi")), decoder: restarted));
        Assert.Equal(("Hero", "Say"), (direct.Behaviour, direct.Name));
        var linked = SingleCall(Decode(Link(30, new Bytes().Str("hi")), decoder: restarted));
        Assert.Equal((5, "Say"), (linked.ObjectId, linked.Name));
        Assert.Equal("Hit", SingleCall(Decode(Link(40, new Bytes().VarS(2).VarS(2)), decoder: restarted)).Name);
    }

    /// <summary>
    /// Puts the tick in front of the body as four bytes and decodes the result as one message into
    /// a fresh event list; the decoder defaults to the test's own.
    /// </summary>
    private List<NetEvent> Decode(Bytes body, uint tick = 1, FishNetDecoder? decoder = null)
    {
        var events = new List<NetEvent>();
        var payload = new Bytes().U32(tick).Raw(body).ToArray();
        (decoder ?? _decoder).Decode(new TransportMessage(Start, Direction.Inbound, Connection, Delivery.ReliableOrdered, 0, payload), events);
        return events;
    }

    private static RpcCalled SingleCall(List<NetEvent> events) => Assert.IsType<RpcCalled>(Assert.Single(events));

    /// <summary>
    /// Writes a spawn packet (id 3) for an object and prefab. Given a link id, its link section
    /// registers that id as an ObserversRpc link. The section's byte length goes in front of it and
    /// is zero when there are no links.
    /// </summary>
    private static Bytes Spawn(int objectId, int prefab, ushort? linkId = null)
    {
        var links = linkId is { } id ? new Bytes().U8(0).U16(1).U16(id).U16(1).U16((int)RpcKind.ObserversRpc) : new Bytes();
        return new Bytes().U16(3).U8(0).VarS(objectId).U16(0).VarS(0).VarS(1).U8(0).VarS(prefab)
            .U32(0).U16(links.Length).Raw(links).U32(0);
    }

    /// <summary>
    /// Packet 9: an RPC addressed to an object, with its hash byte and arguments behind a packed
    /// length. This overload builds bytes; the overload taking names builds a schema shape.
    /// </summary>
    private static Bytes Rpc(int objectId, int hash, Bytes args) =>
        new Bytes().U16(9).VarS(objectId).U8(1).U8(0).Counted(new Bytes().U8(hash).Raw(args));

    /// <summary>
    /// A link call starts with the link id itself where a packet id would be, followed by the
    /// counted arguments.
    /// </summary>
    private static Bytes Link(ushort id, Bytes args) => new Bytes().U16(id).Counted(args);

    private static RpcShape Rpc(int hash, string name, string kind, params FieldShape[] parameters) =>
        new() { Hash = hash, Name = name, PacketKind = kind, Parameters = [.. parameters] };

    private static FieldShape Field(string name, string typeName) => new() { Name = name, TypeName = typeName };

    /// <summary>The stand-in game's wire writer, chained.</summary>
    private sealed class Bytes
    {
        /// <summary>
        /// Every method writes into this one writer and returns the same Bytes, so calls chain;
        /// Length counts what has been written so far.
        /// </summary>
        private readonly WireWriter _writer = new();

        public int Length => _writer.Length;

        public Bytes U8(params int[] values)
        {
            foreach (var value in values)
            {
                // Each value is cast to a byte, so values above 255 keep only their low eight
                // bits.
                _writer.U8((byte)value);
            }

            return this;
        }

        public Bytes U16(int value)
        {
            _writer.U16((ushort)value);
            return this;
        }

        public Bytes U32(uint value)
        {
            _writer.U32(value);
            return this;
        }

        public Bytes VarS(long value)
        {
            _writer.VarS(value);
            return this;
        }

        public Bytes Str(string text)
        {
            _writer.String(text);
            return this;
        }

        public Bytes Raw(Bytes other) => Raw(other.ToArray());

        public Bytes Raw(byte[] bytes)
        {
            _writer.Raw(bytes);
            return this;
        }

        /// <summary>
        /// Writes the inner bytes' length as a packed signed integer in front of them.
        /// </summary>
        public Bytes Counted(Bytes inner) => VarS(inner.Length).Raw(inner);

        public byte[] ToArray() => _writer.ToArray();
    }
}
