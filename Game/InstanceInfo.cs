namespace Zenmelio.Game;

/// <summary>
/// The instance the player is currently in: its id, channel, region and map.
/// </summary>
public sealed record InstanceInfo(
    DateTime Time,
    string InstanceId,
    int? Channel,
    string Region,
    int? MapId) : GameEvent(Time);
