/*
 * Holds one synchronized field value of an object's component, plus the event that carries a
 * change to it.
 */
namespace Zenmelio.Protocol;

public sealed record SyncValue(int ObjectId, byte Component, string? Behaviour,
    int Index, SyncShape? Field, object? Value, bool Complete)
{
    /// <summary>
    /// An unresolved field is named from its index: Behaviour null and Index 3 give "?.sync3".
    /// </summary>
    public string Name => Field?.Name ?? $"{Behaviour ?? "?"}.sync{Index}";
}

public sealed record SyncChanged(DateTime Time, Zenmelio.Capture.Direction Direction, string? Connection, uint Tick,
    SyncValue Value) : NetEvent(Time, Direction, Connection, Tick);
