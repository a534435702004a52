/*
 * Defines immutable records for combat events: deaths, cast start and end, skill triggers, and
 * status changes on a target. Every event record passes its timestamp to the GameEvent base.
 */
using System;
using System.Collections.Generic;

namespace Zenmelio.Game;

public sealed record Died(
    DateTime Time, int TargetId, int KillerId, string SkillId, long Amount) : GameEvent(Time);

public sealed record CastStarted(
    DateTime Time, int CasterId, string SkillId, int Level,
    double CastSeconds, double CooldownSeconds, int TargetId) : GameEvent(Time);

public sealed record CastEnded(
    DateTime Time, int CasterId, CastOutcome Outcome) : GameEvent(Time);

public sealed record SkillTriggered(
    DateTime Time, int CasterId, string SkillId, bool Toggle) : GameEvent(Time);

/// <summary>
/// Not an event itself and carries no timestamp; it is one entry in StatusesShown.Applied.
/// </summary>
public sealed record StatusDisplay(
    string StatusId, double DurationSeconds, int Stacks, int Level);

/// <summary>
/// Reports both applied and removed statuses for one target in a single event, with removed
/// statuses given by id only.
/// </summary>
public sealed record StatusesShown(
    DateTime Time, int TargetId,
    IReadOnlyList<StatusDisplay> Applied,
    IReadOnlyList<string> Removed) : GameEvent(Time);
