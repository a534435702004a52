namespace Zenmelio.Game;

/// One enemy cast bar observed locally.
public sealed record EnemyCast(
    int CasterId,
    string Name,
    int? Archetype,
    string SkillId,
    DateTime Started,
    DateTime Ends,
    bool Instant);
