/*
 * Game event carrying a loaded character's levels, experience, attributes and raw record.
 */
using Zenmelio.Protocol;

namespace Zenmelio.Game;

public sealed record CharacterLoaded(DateTime Time, int? Level, long? Exp, int? JobLevel, long? JobExp,
    IReadOnlyList<int> Attributes, Record Data) : GameEvent(Time);
