/*
 * Byte-backed enum naming two party share modes.
 */
namespace Zenmelio.Game;

/// <summary>
/// Even is 0, so default(PartyShare) is Even.
/// </summary>
public enum PartyShare : byte { Even, EachTake }
