namespace Zenmelio.Game;

// ---- events. One per observation worth a timeline row. ---------------------------------

/// <summary>A skill entering or leaving the actionbar, as the client recorded it.</summary>
public sealed record SkillDisplayChanged(
  DateTime Time, int TargetId, string SkillId, int Level, bool Shown) : GameEvent(Time);

/// <summary>A status (a buff or a debuff) of the player's own, applied or removed.</summary>
public sealed record OwnStatusChanged(DateTime Time, string StatusId, int Level, bool Applied) : GameEvent(Time);

/// <summary>A party's seating changed.</summary>
/// <remarks>Carries the party rather than a diff of it because what the row needs to say
/// is who is in it now.</remarks>
public sealed record PartyUpdated(DateTime Time, PartyInfo Party) : GameEvent(Time);

/// <summary>The player crossed a world-portal connection (a dungeon instance's mouth,
/// say).</summary>
public sealed record MapEntered(DateTime Time, string Connection) : GameEvent(Time);

/// <summary>One map is being left for another, and which map is coming.</summary>
/// <param name="MapId">The map id the client was switching to.</param>
public sealed record MapSwitched(DateTime Time, int MapId) : GameEvent(Time);

/// <summary>The player's own runtime id, with the name it goes by.</summary>
public sealed record SelfIdentified(DateTime Time, int ObjectId, string Name) : GameEvent(Time);

/// <summary>An entity entered the scope, or its record changed.</summary>
public sealed record EntityUpdated(DateTime Time, Entity Entity) : GameEvent(Time);

/// <summary>An entity left the scope.</summary>
/// <remarks>Carries its last record, not just its id.</remarks>
public sealed record EntityLeft(DateTime Time, Entity Entity) : GameEvent(Time);
