// A stand-in for the SpiritVale game and its server, not the game: it binds the game's UDP port on
// loopback and plays a session file, both directions leaving through one raw socket, so that a
// capture sees the game's port talking with a server's port. Needs root, as capture does.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using SpiritVale;
using Zenmelio.Capture;
using Zenmelio.Protocol;

const ushort ServerPort = 7770;

string session = "stubs/session.json";
double wait = 5;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--wait" && i + 1 < args.Length)
    {
        wait = double.Parse(args[++i], CultureInfo.InvariantCulture);
    }
    else if (args[i].StartsWith("--", StringComparison.Ordinal))
    {
        Console.Error.WriteLine("usage: SpiritVale [session.json] [--wait SECONDS]");
        return 2;
    }
    else
    {
        session = args[i];
    }
}

var datagrams = new SessionEncoder(GameSchema.Load(Path.Combine(AppContext.BaseDirectory, "data"))).Encode(session);

using var game = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
game.Bind(new IPEndPoint(IPAddress.Loopback, 0));
var gamePort = (ushort)((IPEndPoint)game.LocalEndPoint!).Port;

Socket raw;
try
{
    raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
}
catch (SocketException error)
{
    Console.Error.WriteLine($"SpiritVale: a raw socket needs root ({error.Message})");
    return 1;
}

Console.WriteLine($"SpiritVale: game port {gamePort}, server port {ServerPort}, {datagrams.Count} datagrams from {session} in {wait:0.#} s");
Thread.Sleep(TimeSpan.FromSeconds(wait));

var clock = Stopwatch.StartNew();
using (raw)
{
    foreach (var (at, direction, payload) in datagrams)
    {
        var delay = TimeSpan.FromSeconds(at) - clock.Elapsed;
        if (delay > TimeSpan.Zero)
        {
            Thread.Sleep(delay);
        }

        // The UDP header is written here: source port, destination port, length, checksum 0 (none).
        var (from, to) = direction == Direction.Inbound ? (ServerPort, gamePort) : (gamePort, ServerPort);
        var datagram = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt16BigEndian(datagram, from);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(2), to);
        BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(4), (ushort)datagram.Length);
        payload.CopyTo(datagram, 8);
        raw.SendTo(datagram, new IPEndPoint(IPAddress.Loopback, 0));
    }
}

Console.WriteLine($"SpiritVale: session played in {clock.Elapsed.TotalSeconds:0.0} s");
return 0;
