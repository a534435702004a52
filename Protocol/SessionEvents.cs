using Zenmelio.Capture;

namespace Zenmelio.Protocol;

public sealed record Authenticated(DateTime Time, Direction Direction, string? Connection, uint Tick, int ClientId)
    : NetEvent(Time, Direction, Connection, Tick);

public sealed record OwnershipChanged(DateTime Time, Direction Direction, string? Connection, uint Tick,
    int ObjectId, int Owner) : NetEvent(Time, Direction, Connection, Tick);

/// <summary>A packet we couldn't decode (unknown schema, malformed framing). Kept rather than dropped.</summary>
public sealed record Undecoded(DateTime Time, Direction Direction, string? Connection, uint Tick,
    ushort PacketId, string Reason) : NetEvent(Time, Direction, Connection, Tick);
