using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using PacketDotNet;
using SharpPcap;

namespace Zenmelio.Capture;

/// <summary>
/// Captures the game's UDP traffic, offline and silently.
///
/// Packets are copied by Npcap as they cross the network stack, so the game keeps its own
/// sockets and protections. Nothing is written to the game's memory and nothing is injected.
///
/// The adapters deliver the whole machine's UDP traffic and not just the game's. Everything
/// is set aside until the game's ports are known and then discarded, so nobody else's packets
/// are ever decoded.
/// </summary>
public sealed class CaptureSession : IDisposable
{
    private static readonly TimeSpan PortRefresh = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(100);

    private readonly List<ICaptureDevice> _devices = [];
    private readonly BlockingCollection<Datagram> _queue = new(new ConcurrentQueue<Datagram>(), 100_000);
    private readonly LiteNetLibDecoder _decoder = new();
    private readonly object _portLock = new();
    private volatile IReadOnlySet<ushort> _gamePorts = new HashSet<ushort>();
    private Thread? _worker;
    private Timer? _portRefresh;
    private long _datagrams;
    private long _dropped;

    public event Action<TransportMessage>? Message;
    public event Action<ConnectionEvent>? Connection;
    public event Action<Exception>? Error;

    public long Datagrams => Interlocked.Read(ref _datagrams);
    public long Dropped => Interlocked.Read(ref _dropped);
    public IReadOnlySet<ushort> GamePorts => _gamePorts;
    public IReadOnlyList<string> Adapters => _devices.Select(device => device.Description ?? device.Name).ToArray();

    public void Start()
    {
        RefreshPorts(null);
        _portRefresh = new Timer(RefreshPorts, null, PortRefresh, PortRefresh);
        _worker = new Thread(Work) { IsBackground = true, Name = "Zenmelio capture decoder" };
        _worker.Start();

        foreach (var device in CaptureDeviceList.Instance)
        {
            try
            {
                device.Open(new DeviceConfiguration
                {
                    Mode = DeviceModes.None,
                    ReadTimeout = 50,
                    Snaplen = 65_536,
                    BufferSize = 8 * 1024 * 1024,
                });
                device.Filter = "udp";
                device.OnPacketArrival += OnPacketArrival;
                device.StartCapture();
                _devices.Add(device);
            }
            catch (Exception)
            {
                // An adapter that refuses to open is not worth failing the whole capture over.
                try { device.Close(); } catch { /* already closed */ }
            }
        }

        if (_devices.Count == 0)
        {
            throw new InvalidOperationException(
                "No network adapter could be opened for capture. Is Npcap installed?");
        }
    }

    private void RefreshPorts(object? _)
    {
        try
        {
            var ports = Zenmelio.Capture.GamePorts.UdpPortsOf(Zenmelio.Capture.GamePorts.GameProcessIds());
            lock (_portLock)
            {
                _gamePorts = ports;
                ReleasePending(ports);
            }
        }
        catch (Exception exception)
        {
            Error?.Invoke(exception);
        }
    }

    private static HashSet<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .ToHashSet();

    private readonly List<Datagram> _pending = [];
    private volatile HashSet<IPAddress> _localAddresses = LocalAddresses();
    private DateTime _localAddressesAt = DateTime.Now;
    private const int MaxPending = 5_000;
    private static readonly TimeSpan PendingKeep = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan UrgentRefreshGap = TimeSpan.FromMilliseconds(250);
    private DateTime _lastUrgentRefresh;

    /// <summary>
    /// Keeps traffic until the game's ports are known, releasing whatever belongs to the game
    /// and forgetting the rest. This is what keeps the capture down to one program.
    /// </summary>
    private void ReleasePending(IReadOnlySet<ushort> ports)
    {
        if (_pending.Count == 0) return;
        var cutoff = DateTime.Now - PendingKeep;

        foreach (var datagram in _pending)
        {
            if (datagram.Time < cutoff) continue;
            if (!ports.Contains(datagram.LocalPort)) continue;
            Interlocked.Increment(ref _datagrams);
            if (!_queue.TryAdd(datagram)) Interlocked.Increment(ref _dropped);
        }
        _pending.RemoveAll(datagram => datagram.Time < cutoff || ports.Contains(datagram.LocalPort));
    }

    /// <summary>
    /// Traffic seen before the game's ports can be named is held briefly rather than discarded,
    /// because the decoder's ordering and streams need to have seen a connection's handshake.
    /// </summary>
    private void HoldUnknown(Datagram datagram)
    {
        lock (_portLock)
        {
            if (_pending.Count >= MaxPending) _pending.RemoveAt(0);
            _pending.Add(datagram);

            // The first packets of a game instance are never UDP, so correcting a decoder's
            // state has to wait for a game packet. Asking again here means the ports are known
            // by the time the first one arrives instead of up to two seconds later.
            var now = DateTime.Now;
            if (now - _lastUrgentRefresh < UrgentRefreshGap)
            {
                return;
            }
            _lastUrgentRefresh = now;
        }

        ThreadPool.QueueUserWorkItem(RefreshPorts);
    }

    private void OnPacketArrival(object sender, PacketCapture capture)
    {
        var raw = capture.GetPacket();
        Packet packet;
        try
        {
            packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
        }
        catch
        {
            return;
        }

        var udp = packet.Extract<UdpPacket>();
        if (udp is null) return;
        var ip = packet.Extract<IPPacket>();
        if (ip is null) return;

        var time = raw.Timeval.Date.ToLocalTime();
        var payload = udp.PayloadData ?? [];

        HashSet<IPAddress> local;
        lock (_portLock)
        {
            var ports = _gamePorts;

            Datagram? known =
                ports.Contains(udp.DestinationPort) ? new Datagram(time, Direction.Inbound, new IPEndPoint(ip.SourceAddress, udp.SourcePort), udp.DestinationPort, payload) :
                ports.Contains(udp.SourcePort) ? new Datagram(time, Direction.Outbound, new IPEndPoint(ip.DestinationAddress, udp.DestinationPort), udp.SourcePort, payload) :
                null;

            if (known is { } datagram)
            {
                Interlocked.Increment(ref _datagrams);
                if (!_queue.TryAdd(datagram)) Interlocked.Increment(ref _dropped);
                return;
            }

            if (time - _localAddressesAt > TimeSpan.FromSeconds(30))
            {
                _localAddresses = LocalAddresses();
                _localAddressesAt = time;
            }
            local = _localAddresses;
        }

        if (local.Contains(ip.DestinationAddress))
        {
            HoldUnknown(new Datagram(time, Direction.Inbound, new IPEndPoint(ip.SourceAddress, udp.SourcePort), udp.DestinationPort, payload));
        }
        else if (local.Contains(ip.SourceAddress))
        {
            HoldUnknown(new Datagram(time, Direction.Outbound, new IPEndPoint(ip.DestinationAddress, udp.DestinationPort), udp.SourcePort, payload));
        }
        // Anything not addressed to or from this machine is none of ours, so it is dropped
        // here rather than passed on.
    }

    private void Work()
    {
        var messages = new List<TransportMessage>();
        var changes = new List<ConnectionEvent>();
        var lastFlush = DateTime.Now;

        while (!_queue.IsCompleted)
        {
            if (_queue.TryTake(out var datagram, FlushInterval))
            {
                _decoder.Decode(datagram, messages, changes);
            }

            var now = DateTime.Now;
            if (now - lastFlush >= FlushInterval)
            {
                _decoder.Flush(now, messages);
                lastFlush = now;
            }

            foreach (var change in changes)
            {
                Raise(() => Connection?.Invoke(change));
            }
            foreach (var message in messages)
            {
                Raise(() => Message?.Invoke(message));
            }
            changes.Clear();
            messages.Clear();
        }
    }

    private void Raise(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Error?.Invoke(exception);
        }
    }

    public void Dispose()
    {
        _portRefresh?.Dispose();
        foreach (var device in _devices)
        {
            try
            {
                device.OnPacketArrival -= OnPacketArrival;
                device.StopCapture();
                device.Close();
            }
            catch
            {
                // Best effort while shutting down.
            }
        }
        _devices.Clear();
        _queue.CompleteAdding();
        _worker?.Join(TimeSpan.FromSeconds(2));
    }
}
