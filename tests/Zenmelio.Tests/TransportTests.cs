/*
 * Tests for the LiteNetLib packet decoder and the capture file. Each test feeds hand-built
 * datagrams through one shared decoder and checks the messages and connection events it collects.
 * The cases cover ordered delivery with gaps, timeouts and sequence wraparound, fragment joining,
 * merged packets, connection resets, and reading a truncated capture. Every datagram carries the
 * same time and source, so time only moves forward through explicit Flush calls.
 */
using System.Net;
using Zenmelio.Capture;

namespace Zenmelio.Tests;

public class TransportTests
{
    /// <summary>
    /// The tests write this channel byte for ordered traffic, but decoded messages report it as
    /// ReliableOrdered on channel 0.
    /// </summary>
    private const byte ReliableOrderedChannel = 2;
    private static readonly DateTime Start = new(2026, 12, 1, 10, 0, 0);

    private readonly LiteNetLibDecoder _decoder = new();
    private readonly List<TransportMessage> _messages = [];
    private readonly List<ConnectionEvent> _events = [];

    [Fact]
    public void ReliableOrderedHoldsBehindAGapUntilItFillsAndDropsDuplicates()
    {
        Receive(Channeled(10, ReliableOrderedChannel, 10));
        Receive(Channeled(12, ReliableOrderedChannel, 12));
        Receive(Channeled(12, ReliableOrderedChannel, 12));
        // Sequence 12 waits behind the missing 11 and its copy is ignored, so only 10 is out.
        Assert.Equal([10], Payloads());

        // Filling 11 releases 11 and then the held 12; the repeated 11 and 10 are dropped because
        // they were already delivered.
        Receive(Channeled(11, ReliableOrderedChannel, 11));
        Receive(Channeled(11, ReliableOrderedChannel, 11));
        Receive(Channeled(10, ReliableOrderedChannel, 10));
        Assert.Equal([10, 11, 12], Payloads());
        Assert.All(_messages, message => Assert.Equal((Delivery.ReliableOrdered, (byte)0), (message.Delivery, message.Channel)));
    }

    [Fact]
    public void ReliableOrderedGivesUpOnAGapAfterItsTimeoutAndDropsTheLateFill()
    {
        Receive(Channeled(0, ReliableOrderedChannel, 0));
        Receive(Channeled(2, ReliableOrderedChannel, 2));

        // At 999 ms after the datagrams' time the gap is still waited on; at exactly one second it
        // is skipped.
        _decoder.Flush(Start.AddMilliseconds(999), _messages);
        Assert.Equal([0], Payloads());

        _decoder.Flush(Start.AddSeconds(1), _messages);
        Assert.Equal([0, 2], Payloads());
        // The released message keeps its receive time, not the flush time.
        Assert.Equal(Start, _messages[1].Time);

        // Sequence 1 arrives after its gap was given up, so it is dropped, while 3 follows on from
        // 2.
        Receive(Channeled(1, ReliableOrderedChannel, 1));
        Receive(Channeled(3, ReliableOrderedChannel, 3));
        Assert.Equal([0, 2, 3], Payloads());
    }

    [Fact]
    public void ReliableOrderedKeepsItsOrderAcrossTheSequenceWraparound()
    {
        // In this test 32767 comes right before 0, so 0 is held as a gap after 32766 until 32767
        // arrives.
        Receive(Channeled(32766, ReliableOrderedChannel, 1));
        Receive(Channeled(0, ReliableOrderedChannel, 3));
        Assert.Equal([1], Payloads());

        Receive(Channeled(32767, ReliableOrderedChannel, 2));
        Receive(Channeled(1, ReliableOrderedChannel, 4));
        Assert.Equal([1, 2, 3, 4], Payloads());
    }

    [Fact]
    public void FragmentsAreJoinedByPartIndexOnceAllHaveArrived()
    {
        // Parts 2 and 0 of fragment group 7 are held, and nothing is emitted until part 1
        // completes the set of three.
        Receive(Fragment(0, id: 7, part: 2, total: 3, 5, 6));
        Receive(Fragment(1, id: 7, part: 0, total: 3, 1, 2));
        Assert.Empty(_messages);

        Receive(Fragment(2, id: 7, part: 1, total: 3, 3, 4));
        Assert.Equal([1, 2, 3, 4, 5, 6], Assert.Single(_messages).Payload);
    }

    [Fact]
    public void MergedPacketIsSplitIntoItsParts()
    {
        byte[] unreliable = [0, 9, 8];
        byte[] channeled = Channeled(0, ReliableOrderedChannel, 7);
        // After the leading byte, each part is prefixed by its length as two bytes, low byte
        // first. The trailing part claims 50 bytes but has one, and the test expects it to yield
        // no message.
        byte[] merged = [12, (byte)unreliable.Length, 0, .. unreliable, (byte)channeled.Length, 0, .. channeled, 50, 0, 1];

        Receive(merged);

        Assert.Equal([Delivery.Unreliable, Delivery.ReliableOrdered], _messages.Select(message => message.Delivery));
        Assert.Equal([9, 8], _messages[0].Payload);
        Assert.Equal([7], _messages[1].Payload);
    }

    [Fact]
    public void InboundConnectAcceptAndDisconnectReportTheConnectionAndRestartItsOrder()
    {
        // A single outbound byte raises no event; only inbound ones are reported.
        Receive([6], Direction.Outbound);
        Assert.Empty(_events);

        Receive(Channeled(5, ReliableOrderedChannel, 5));
        Receive([6]);
        Receive(Channeled(0, ReliableOrderedChannel, 0));
        Receive([7]);
        Receive(Channeled(0, ReliableOrderedChannel, 0));

        Assert.Equal([ConnectionChange.Accepted, ConnectionChange.Closed], _events.Select(change => change.Change));
        // The key is the endpoint, then '#', then the number passed with each datagram.
        Assert.All(_events, change => Assert.Equal("127.0.0.1:7770#5000", change.ConnectionKey));
        // Each accept and each close restarts ordered sequencing, so sequence 0 is delivered after
        // 5 and again after the close.
        Assert.Equal([5, 0, 0], Payloads());
    }

    [Fact]
    public void TruncatedCaptureFileYieldsTheWholeRecordsBeforeTheCut()
    {
        var path = Path.GetTempFileName();
        using (var writer = new CaptureFileWriter(path))
        {
            writer.Write(new ConnectionEvent(Start, "c", ConnectionChange.Accepted));
            writer.Write(new TransportMessage(Start, Direction.Inbound, "c", Delivery.ReliableOrdered, 0, [1, 2, 3, 4, 5, 6]));
        }

        var whole = File.ReadAllBytes(path);
        // Removing 3 or 15 bytes breaks the second record, and removing all but 20 bytes leaves
        // only the first. Each case must read back just the event.
        foreach (var cut in new[] { 3, 15, whole.Length - 20 })
        {
            File.WriteAllBytes(path, whole[..^cut]);
            var record = Assert.Single(CaptureFileWriter.Read(path));
            Assert.Equal(new ConnectionEvent(Start, "c", ConnectionChange.Accepted), record);
        }
    }

    [Fact]
    public void ReliableUnorderedDeliversLatePacketsOnceAndDropsDuplicates()
    {
        // Unordered reliable delivery emits each new sequence on arrival, whatever its order, and
        // skips the repeats of 5 and 3.
        foreach (var sequence in new byte[] { 5, 3, 5, 3, 4 })
        {
            Receive(Channeled(sequence, 0, sequence));
        }

        Assert.Equal([5, 3, 4], Payloads());
    }

    /// <summary>
    /// Every datagram gets the same time, endpoint and number, so all of them belong to one
    /// connection.
    /// </summary>
    private void Receive(byte[] packet, Direction direction = Direction.Inbound) =>
        _decoder.Decode(new Datagram(Start, direction, new IPEndPoint(IPAddress.Loopback, 7770), 5000, packet), _messages, _events);

    private IEnumerable<int> Payloads() => _messages.Select(message => (int)message.Payload.Single());

    /// <summary>
    /// Builds a channeled packet with the sequence written low byte first, then the channel, then a
    /// single payload byte.
    /// </summary>
    private static byte[] Channeled(int sequence, byte channel, byte payload) =>
        [1, (byte)sequence, (byte)(sequence >> 8), channel, payload];

    /// <summary>
    /// After the channel come the group id, the part index and the part count, each as two bytes
    /// low first, then the part's data.
    /// </summary>
    private static byte[] Fragment(int sequence, int id, int part, int total, params byte[] data) =>
        [0x81, (byte)sequence, 0, ReliableOrderedChannel, (byte)id, 0, (byte)part, 0, (byte)total, 0, .. data];
}
