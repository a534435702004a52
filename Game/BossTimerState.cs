/*
 * Byte-backed boss timer states; Waiting is value zero and the default.
 */
namespace Zenmelio.Game;

public enum BossTimerState : byte
{
    Waiting,
    Window,
    Respawned,
    Alive,
}
