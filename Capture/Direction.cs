namespace Zenmelio.Capture;

/// <summary>Which side a datagram was travelling on.</summary>
public enum Direction : byte { Inbound, Outbound }

/// <summary>The delivery contract a datagram was sent with.</summary>
public enum Delivery : byte
{
    ReliableUnordered  = 0b_0000,
    Sequenced          = 0b_0001,
    ReliableOrdered    = 0b_0010,
    ReliableSequenced  = 0b_0011,
    Unreliable         = 0b_1111_1111,
}
