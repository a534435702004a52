/*
 * Holds one captured payload; ConnectionKey joins the remote endpoint and local port.
 */
using System.Net;

namespace Zenmelio.Capture;

public readonly record struct Datagram(DateTime Time, Direction Direction, IPEndPoint Remote, ushort LocalPort, byte[] Payload)
{
    public string ConnectionKey => $"{Remote}#{LocalPort}";
}
