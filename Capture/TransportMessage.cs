namespace Zenmelio.Capture;

/// <summary>
/// A message delivered by LiteNetLib on one channel and delivery method, reassembled from fragments.
/// </summary>
public sealed record TransportMessage(
    DateTime Time,
    Direction Direction,
    string ConnectionKey,
    Delivery Delivery,
    byte Channel,
    byte[] Payload);
