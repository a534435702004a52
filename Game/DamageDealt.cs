/*
 * Records one hit of damage between two object ids, passing its Time up to the GameEvent base
 * record.
 */
using System;

namespace Zenmelio.Game;

public sealed record DamageDealt(
    DateTime Time,
    int AttackerId,
    int TargetId,
    string SkillId,
    long Amount,
    HitResult Hit,
    DamageKind Kind,
    int Element,
    int Hits,
    CombatSide AttackerSide,
    bool BySummon,
    bool ByClone) : GameEvent(Time);
