/*
 * Byte-backed tower run states; None is value zero and the default.
 */
namespace Zenmelio.Game;

public enum TowerState : byte
{
    None,
    Accept,
    InRun,
    Ending,
    Finished,
}
