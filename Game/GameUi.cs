/*
 * Byte-backed UI kinds; Trade is value zero and the default.
 */
namespace Zenmelio.Game;

public enum GameUi : byte { Trade, GuildStorage, ChatRoom, Other }
