/*
 * Timestamped base record that DamageDealt and Healed extend by passing Time up.
 */
using System;

namespace Zenmelio.Game;

public abstract record GameEvent(DateTime Time);
