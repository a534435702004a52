using System;

namespace Zenmelio.Capture;

/// <summary>Whether a connection was accepted or closed.</summary>
public enum ConnectionChange : byte { Accepted, Closed }

/// <summary>
/// One connection being accepted or closed. It carries a stable
/// <see cref="ConnectionKey"/> string and never a reference to the live
/// connection.
/// </summary>
/// <param name="Time">Timestamp of the change.</param>
/// <param name="ConnectionKey">Stable key for the connection's life, so every
/// change event of one connection carries the same key.</param>
/// <param name="Change">Whether the connection was accepted or closed.</param>
public sealed record ConnectionEvent(DateTime Time, string ConnectionKey, ConnectionChange Change);
