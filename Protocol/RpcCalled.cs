/*
 * Records one captured remote call, with its resolved shape and decoded arguments when known.
 */
using Zenmelio.Capture;

namespace Zenmelio.Protocol;

public sealed record RpcCalled(DateTime Time, Direction Direction, string? Connection, uint Tick,
    int ObjectId, byte Component, string? Behaviour, RpcKind Kind, int Hash,
    RpcShape? Rpc, DecodedValues? Arguments, bool ViaLink) : NetEvent(Time, Direction, Connection, Tick)
{
    /// <summary>
    /// With no resolved shape, this falls back to behaviour and hash: Behaviour null and Hash 42
    /// give "?#42".
    /// </summary>
    public string Name => Rpc?.Name ?? $"{Behaviour ?? "?"}#{Hash}";
}
