namespace Zenmelio.Capture;

/// <summary>
/// ReliableOrdered channels wait for the missing packet, so a loss can never surface as text
/// that later changes. Everything is bounded because a stream that never delivers a sequence
/// must not hold the rest of the connection hostage.
/// </summary>
internal sealed class ChannelOrder(Delivery delivery)
{
    /// <summary>LiteNetLib's reliable sequences, and the wraparound window it uses.</summary>
    public const int SequenceModulo = 32768;
    public const int Window = 64;
    public static readonly TimeSpan GapTimeout = TimeSpan.FromSeconds(1);

    private readonly SortedDictionary<int, (LiteNetLibDecoder.ChannelPayload Payload, DateTime Time)> _held = new();
    private readonly Queue<ushort> _seenOrder = new();
    private readonly HashSet<ushort> _seen = [];
    private int? _expected;
    private int? _latest;
    private DateTime _waitingSince;

    public void Receive(ushort sequence, LiteNetLibDecoder.ChannelPayload payload, DateTime time,
        Action<LiteNetLibDecoder.ChannelPayload, DateTime> deliver)
    {
        switch (delivery)
        {
            case Delivery.ReliableUnordered:
                if (!Remember(sequence)) return;
                deliver(payload, time);
                break;
            default:
                if (_latest is { } latest && Relative(sequence, latest) <= 0) return;
                _latest = sequence;
                deliver(payload, time);
                break;
            case Delivery.ReliableOrdered:
                ReceiveOrdered(sequence, payload, time, deliver);
                break;
        }
    }

    private void ReceiveOrdered(ushort sequence, LiteNetLibDecoder.ChannelPayload payload, DateTime time,
        Action<LiteNetLibDecoder.ChannelPayload, DateTime> deliver)
    {
        _expected ??= sequence;
        var offset = Relative(sequence, _expected.Value);

        if (offset < 0) return; // Delivered already.
        if (offset >= Window)
        {
            // The gap has clearly lasted, so the stream skips it rather than holding memory.
            _held.Clear();
            _expected = sequence;
            offset = 0;
        }

        if (offset > 0)
        {
            if (_held.Count == 0) _waitingSince = time;
            _held.TryAdd(sequence, (payload, time));
        }
        else
        {
            deliver(payload, time);
            _expected = (sequence + 1) % SequenceModulo;
            Release(deliver, time);
        }
    }

    /// <summary>
    /// Releases what has waited behind a gap that is unlikely to fill: the sent copies of a
    /// lost packet are themselves probably gone, so waiting longer only adds lag.
    /// </summary>
    public void Flush(DateTime now, Action<LiteNetLibDecoder.ChannelPayload, DateTime> deliver)
    {
        if (delivery != Delivery.ReliableOrdered || _held.Count == 0 || _expected is null) return;
        if (now - _waitingSince < GapTimeout) return;

        _expected = EarliestHeld();
        Release(deliver, now);
    }

    private void Release(Action<LiteNetLibDecoder.ChannelPayload, DateTime> deliver, DateTime now)
    {
        while (_expected is { } next && _held.Remove(next, out var held))
        {
            deliver(held.Payload, held.Time);
            _expected = (next + 1) % SequenceModulo;
        }

        // Held messages behind a skipped gap are dropped rather than delivered late and out of order.
        foreach (var key in _held.Keys.Where(key => Relative((ushort)key, _expected!.Value) < 0).ToList())
        {
            _held.Remove(key);
        }

        if (_held.Count > 0) _waitingSince = now;
    }

    private int EarliestHeld()
    {
        var expected = _expected!.Value;
        return _held.Keys.MinBy(key => Relative((ushort)key, expected));
    }

    private bool Remember(ushort sequence)
    {
        if (!_seen.Add(sequence)) return false;
        _seenOrder.Enqueue(sequence);
        while (_seenOrder.Count > 128) _seen.Remove(_seenOrder.Dequeue());
        return true;
    }

    /// <summary>The signed distance from <paramref name="reference"/> across the wraparound.</summary>
    public static int Relative(ushort sequence, int reference)
    {
        var distance = (sequence - reference + SequenceModulo) % SequenceModulo;
        return distance <= SequenceModulo / 2 ? distance : distance - SequenceModulo;
    }
}
