/*
 * Turns captured LiteNetLib datagrams into transport messages and connection events. Decode reads
 * each packet's kind from its first byte and unpacks merged packets only one level deep. Channeled
 * packets go to state kept per connection and direction, where a channel order releases payloads
 * and fragments are reassembled before Emit adds them to the output. Accept, disconnect and
 * shutdown packets drop both directions' state. Flush hands a time to every channel order,
 * delivers what they release, and discards fragment builds started more than ten seconds earlier.
 */
using System.Buffers.Binary;
using System.Linq;

namespace Zenmelio.Capture;

public sealed class LiteNetLibDecoder
{
    private const byte KindUnreliable = 0;
    private const byte KindChanneled = 1;
    private const byte KindConnectAccept = 6;
    private const byte KindDisconnect = 7;
    private const byte KindMerged = 12;
    private const byte KindShutdownOk = 13;
    private const int ChanneledHeaderSize = 4;
    private const int FragmentHeaderSize = 6;

    /// <summary>
    /// Keyed by connection key and direction, so each side keeps its own channel orders and
    /// fragment builds. DecodeChanneled creates entries on first use and Reset removes them.
    /// </summary>
    private readonly Dictionary<(string Connection, Direction Direction), DirectionState> _states = [];

    public void Decode(Datagram datagram, ICollection<TransportMessage> messages, ICollection<ConnectionEvent> events)
    {
        // The top-level call starts at depth 0, the only depth at which merged packets are
        // unpacked.
        DecodePacket(datagram, datagram.Payload, messages, events, 0);
    }

    public void Flush(DateTime now, ICollection<TransportMessage> messages)
    {
        foreach (var ((connection, direction), state) in _states)
        {
            // Released payloads go through Emit, so fragmented ones are still reassembled before
            // they are added.
            state.Flush(now, (channel, payload, time) => Emit(state, connection, direction, channel, payload, time, messages));
        }
    }

    private void DecodePacket(
        Datagram datagram,
        ReadOnlySpan<byte> packet,
        ICollection<TransportMessage> messages,
        ICollection<ConnectionEvent> events,
        int depth)
    {
        if (packet.Length == 0)
        {
            return;
        }

        // The low five bits hold the kind and the top bit marks fragmentation. For example, a
        // first byte of 0x81 gives kind 1 (channeled), and 0x81 & 0x80 is non-zero, so the packet
        // is fragmented.
        byte kind = (byte)(packet[0] & 0x1F);
        bool fragmented = (packet[0] & 0x80) != 0;
        switch (kind)
        {
            case KindUnreliable:
                // A one-byte unreliable packet has no payload and is dropped. Otherwise every byte
                // after the header is emitted on channel 0.
                if (packet.Length > 1)
                {
                    messages.Add(new TransportMessage(
                        datagram.Time, datagram.Direction, datagram.ConnectionKey,
                        Delivery.Unreliable, 0, packet[1..].ToArray()));
                }

                break;

            case KindChanneled:
                DecodeChanneled(datagram, packet, fragmented, messages);
                break;

            case KindMerged:
                // A merged packet nested inside another merged packet is ignored, which bounds the
                // recursion.
                if (depth != 0)
                {
                    break;
                }

                int offset = 1;
                // Each sub-packet is a 16-bit little-endian length followed by that many bytes.
                // For example, 0C 03 00 a b c yields one 3-byte sub-packet at offset 3. A zero
                // length or a length running past the end stops the loop, and the remaining bytes
                // are dropped.
                while (offset + 2 <= packet.Length)
                {
                    int size = BinaryPrimitives.ReadUInt16LittleEndian(packet[offset..]);
                    offset += 2;
                    if (size == 0 || offset + size > packet.Length)
                    {
                        break;
                    }

                    DecodePacket(datagram, packet.Slice(offset, size), messages, events, depth + 1);
                    offset += size;
                }

                break;

            case KindConnectAccept:
                // Only an inbound accept resets state and raises Accepted; outbound accepts are
                // skipped.
                if (datagram.Direction == Direction.Inbound)
                {
                    Reset(datagram.ConnectionKey);
                    events.Add(new ConnectionEvent(datagram.Time, datagram.ConnectionKey, ConnectionChange.Accepted));
                }

                break;

            case KindDisconnect:
            case KindShutdownOk:
                // These packets drop both directions' state whatever their own direction, so later
                // packets get new channel orders and fragment builds.
                Reset(datagram.ConnectionKey);
                events.Add(new ConnectionEvent(datagram.Time, datagram.ConnectionKey, ConnectionChange.Closed));
                break;
        }
    }

    private void DecodeChanneled(Datagram datagram, ReadOnlySpan<byte> packet, bool fragmented,
        ICollection<TransportMessage> messages)
    {
        // The header is the kind byte, a 16-bit sequence and a channel byte. Fragmented packets
        // add three 16-bit fields (id, part, total), so their header is 4 + 6 = 10 bytes. Shorter
        // packets are dropped.
        int headerSize = ChanneledHeaderSize + (fragmented ? FragmentHeaderSize : 0);
        if (packet.Length < headerSize)
        {
            return;
        }

        ushort sequence = BinaryPrimitives.ReadUInt16LittleEndian(packet[1..]);
        byte channel = packet[3];
        Fragment? fragment = fragmented
            ? new Fragment(
                BinaryPrimitives.ReadUInt16LittleEndian(packet[4..]),
                BinaryPrimitives.ReadUInt16LittleEndian(packet[6..]),
                BinaryPrimitives.ReadUInt16LittleEndian(packet[8..]))
            : null;
        var payload = new ChannelPayload(packet[headerSize..].ToArray(), fragment);

        var key = (datagram.ConnectionKey, datagram.Direction);
        if (!_states.TryGetValue(key, out var state))
        {
            _states[key] = state = new DirectionState();
        }

        // The channel order takes the sequence number and calls back with each payload it
        // releases, together with that payload's time, and Emit then adds it.
        state.Channel(channel).Receive(sequence, payload, datagram.Time,
            (result, time) => Emit(state, datagram.ConnectionKey, datagram.Direction, channel, result, time, messages));
    }

    private static void Emit(DirectionState state, string connection, Direction direction, byte channel,
        ChannelPayload payload, DateTime time, ICollection<TransportMessage> messages)
    {
        // A fragmented payload yields nothing until every part has arrived, because Assemble
        // returns null until then.
        byte[]? assembled = payload.Fragment is { } fragment
            ? state.Assemble(channel, fragment, payload.Data, time)
            : payload.Data;

        // The channel byte packs the delivery method in its low two bits and the channel number
        // above them. For example, 0x0B gives delivery 3 and channel 2.
        if (assembled is { Length: > 0 })
        {
            messages.Add(new TransportMessage(time, direction, connection,
                (Delivery)(channel & 3), (byte)(channel >> 2), assembled));
        }
    }

    private void Reset(string connection)
    {
        _states.Remove((connection, Direction.Outbound));
        _states.Remove((connection, Direction.Inbound));
    }

    internal readonly record struct Fragment(ushort Id, ushort Part, ushort Total);

    internal readonly record struct ChannelPayload(byte[] Data, Fragment? Fragment);

    private sealed class DirectionState
    {
        /// <summary>
        /// Channel orders are keyed by channel byte. In-progress fragment builds are keyed by
        /// channel and fragment id.
        /// </summary>
        private readonly Dictionary<byte, ChannelOrder> _channels = [];
        private readonly Dictionary<(byte Channel, ushort Id), FragmentBuild> _fragments = [];

        private static readonly TimeSpan FragmentTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// This caps the number of waiting builds. When the cap is reached, the build that started
        /// earliest is evicted to make room.
        /// </summary>
        private const int MaxPendingFragments = 64;

        public ChannelOrder Channel(byte channel)
        {
            if (!_channels.TryGetValue(channel, out var order))
            {
                _channels[channel] = order = new ChannelOrder((Delivery)(channel & 3));
            }

            return order;
        }

        public void Flush(DateTime now, Action<byte, ChannelPayload, DateTime> deliver)
        {
            foreach (var (channel, order) in _channels)
            {
                order.Flush(now, (payload, time) => deliver(channel, payload, time));
            }

            // Keys of expired builds are collected into a list before any are removed.
            foreach (var key in _fragments.Where(entry => now - entry.Value.Started > FragmentTimeout).Select(entry => entry.Key).ToList())
            {
                _fragments.Remove(key);
            }
        }

        public byte[]? Assemble(byte channel, Fragment fragment, byte[] data, DateTime time)
        {
            // Rejecting a zero total or an out-of-range part keeps the Parts indexing in bounds.
            if (fragment.Total == 0 || fragment.Part >= fragment.Total)
            {
                return null;
            }

            var key = (channel, fragment.Id);
            // A build restarts when none exists or when the incoming total differs from the
            // existing build's, which discards the parts collected so far.
            if (!_fragments.TryGetValue(key, out var build) || build.Parts.Length != fragment.Total)
            {
                if (_fragments.Count >= MaxPendingFragments)
                {
                    _fragments.Remove(_fragments.MinBy(entry => entry.Value.Started).Key);
                }

                _fragments[key] = build = new FragmentBuild(new byte[fragment.Total][], time);
            }

            // A repeated part is ignored, so Received counts distinct parts only. For example,
            // with Total 3 and arrivals 0, 0, 2, 1, Received reaches 3 only when part 1 arrives.
            if (build.Parts[fragment.Part] is null)
            {
                build.Parts[fragment.Part] = data;
                build.Received++;
            }

            if (build.Received < build.Parts.Length)
            {
                return null;
            }

            // A complete build is removed, and its parts are joined in index order, not arrival
            // order.
            _fragments.Remove(key);
            byte[] assembled = new byte[build.Parts.Sum(part => part.Length)];
            int offset = 0;
            foreach (byte[] part in build.Parts)
            {
                part.CopyTo(assembled, offset);
                offset += part.Length;
            }

            return assembled;
        }
    }

    /// <summary>
    /// Holds one slot per part, the time the first part arrived (used for timeout and eviction) and
    /// the count of filled slots.
    /// </summary>
    private sealed class FragmentBuild(byte[][] parts, DateTime started)
    {
        public byte[][] Parts { get; } = parts;
        public DateTime Started { get; } = started;
        public int Received { get; set; }
    }
}
