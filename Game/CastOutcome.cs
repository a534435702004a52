/*
 * Byte-backed enum naming three ways a cast can end.
 */
namespace Zenmelio.Game;

/// <summary>
/// Completed is 0, so default(CastOutcome) is Completed.
/// </summary>
public enum CastOutcome : byte { Completed, Cancelled, Interrupted }
