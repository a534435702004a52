/*
 * Byte-backed meter kind and scope enums, each defaulting to its first member.
 */
namespace Zenmelio.Game;

public enum MeterKind : byte { Damage, Healing, Taken }

public enum MeterScope : byte { Everyone, Party }
