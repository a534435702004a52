/*
 * Byte-backed entity, rank and side classifications, whose default values are Unknown, Normal and
 * Player.
 */
namespace Zenmelio.Game;

public enum EntityKind : byte
{
    Unknown,
    Player,
    Clone,
    Monster,
    Loot,
    SkillObject,
    Gravestone,
    SceneObject,
}

public enum MonsterRank : byte
{
    Normal,
    MiniBoss,
    Boss,
    Pet,
}

public enum CombatSide : byte
{
    Player,
    Enemy,
    None,
}
