/*
 * Records a heal of Amount on TargetId, passing Time up to GameEvent.
 */
using System;

namespace Zenmelio.Game;

public sealed record Healed(DateTime Time, int TargetId, long Amount) : GameEvent(Time);
