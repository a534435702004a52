namespace Zenmelio.Game;

/// <summary>
/// How many monsters are standing in the field, and how many of them are bosses
/// </summary>
public static class MonsterTally
{
    /// <summary>
    /// A summoned monster, or one fighting on the player's side, is not a monster somebody will kill
    /// </summary>
    public static bool Counts(Entity entity) =>
        entity.Kind == EntityKind.Monster && entity.SummonerId is null && entity.Side != CombatSide.Player;

    /// <returns>The monsters standing in the field, and how many of them are bosses</returns>
    public static (int All, int Bosses) Left(World world)
    {
        var all = 0;
        var bosses = 0;
        foreach (var entity in world.Entities.Values)
        {
            if (!Counts(entity)) continue;
            if (entity.Health is 0) continue;   // down and away - left the field, does not stand in it
            all++;
            if (entity.IsBoss) bosses++;
        }
        return (all, bosses);
    }
}
