using System.Net;
using System.Net.Sockets;
using HomeStream.Net;

namespace HomeStream.Dlna;

/// <summary>SSDP: answers M-SEARCH and sends alive, so the library finds the server
/// by itself. Sockets are per local interface, IP_MULTICAST_IF is the right one.</summary>
public sealed class Ssdp : IAsyncDisposable
{
    private const int Port = 1900;
    /// <summary>The SSDP multicast group; HOMESTREAM_SSDP_GROUP points it at another address, such as loopback for tests and tries.</summary>
    private static readonly IPAddress Group = IPAddress.Parse(Environment.GetEnvironmentVariable("HOMESTREAM_SSDP_GROUP") ?? "239.255.255.250");
    /// <summary>
    /// Order matters: Types[1] is the MediaServer type used to answer searches for any MediaServer
    /// version.
    /// </summary>
    public static readonly string[] Types =
    {
        "upnp:rootdevice", "urn:schemas-upnp-org:device:MediaServer:1",
        "urn:schemas-upnp-org:service:ContentDirectory:1",
        "urn:schemas-upnp-org:service:ConnectionManager:1",
    };

    private readonly string _uuid;
    private readonly int _httpPort;
    private readonly NetworkGuard _guard;
    private readonly ILog _log;
    private readonly string _serverHeader;

    private UdpClient? _listener;
    private CancellationTokenSource? _cts;
    private Task? _receive, _announce;

    public Ssdp(string uuid, int httpPort, NetworkGuard guard, ILog log)
    {
        _uuid = uuid; _httpPort = httpPort; _guard = guard; _log = log;
        _serverHeader = $"{(OperatingSystem.IsWindows() ? "Windows" : (OperatingSystem.IsMacOS() ? "macOS" : "Linux"))}/1.0 UPnP/1.0 HomeStream/1.0";
    }

    /// <summary>
    /// Call once. A set _cts is what makes DisposeAsync send byebye and stop the loops.
    /// </summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();
        // One socket listens to all interfaces, every NIC is not necessary.
        _listener = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress has to be set before Bind so other SSDP listeners on this host can share
        // port 1900.
        _listener.Client.SetSocketOption(SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress, true);
        _listener.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        // The group is joined per local address so searches from every network reach this one
        // socket. A failed interface is logged and the rest still join.
        foreach (var ip in LocalIPv4())
        {
            try { _listener.JoinMulticastGroup(Group, ip); }
            catch (SocketException ex) { _log.Warn($"DLNA discovery: cannot join the multicast group on {ip}: {ex.Message}"); }
        }
        _receive = Task.Run(() => ReceiveLoop(_cts.Token));
        _announce = Task.Run(() => AnnounceLoop(_cts.Token));
    }

    /// <summary>IPv4 addresses of the local networks.</summary>
    private static IEnumerable<IPAddress> LocalIPv4() => LocalNetworks.Current()
        .Select(n => n.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct();

    /// <summary>The address with which we will answer — the one on the same network
    /// as the searcher.</summary>
    public static IPAddress? LocalAddressFor(IPAddress remote)
    {
        remote = IpNetwork.Normalize(remote);
        var nets = LocalNetworks.Current().Where(n => n.Address.AddressFamily == AddressFamily.InterNetwork).ToList();
        // Prefers the local network that contains the searcher, otherwise the first local IPv4
        // network.
        return nets.FirstOrDefault(n => n.Contains(remote)).Address ?? nets.FirstOrDefault().Address;
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult msg;
            try { msg = await _listener!.ReceiveAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            // ICMP-unreachable from a reply we sent goes as an exception of the next
            // ReceiveAsync — that is normal, we keep going, otherwise discovery dies.
            catch (SocketException) { continue; }
            try
            {
                // Packets from addresses the guard rejects are dropped before any parsing.
                if (!_guard.IsAllowed(msg.RemoteEndPoint.Address)) continue;
                // ASCII decoding turns non-ASCII bytes into '?'.
                var text = System.Text.Encoding.ASCII.GetString(msg.Buffer);
                if (!text.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase)) continue;
                if (Header(text, "ST") is not { } st) continue;

                // ssdp:all gets five replies (four types plus the uuid). An exact type or our uuid
                // is echoed. Any MediaServer version is answered as version 1. Anything else gets
                // no reply.
                IEnumerable<string> targets = st == "ssdp:all"
                    ? Types.Append("uuid:" + _uuid)
                    : Types.Contains(st) || st == "uuid:" + _uuid ? new[] { st }
                    : st.StartsWith("urn:schemas-upnp-org:device:MediaServer:") ? new[] { Types[1] }
                    : Array.Empty<string>();
                var local = LocalAddressFor(msg.RemoteEndPoint.Address);
                if (local == null) continue;

                // MX seconds random delay before answering (spec requirement).
                var mx = int.TryParse(Header(text, "MX"), out var m) ? Math.Clamp(m, 1, 5) : 1;
                // Each answer waits in its own task, so one search's delay never holds up the
                // searches that arrive after it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // MX is clamped to 1–5, and the delay runs from 50 ms up to, but not including,
                        // mx*400 ms: MX 3 gives 50–1199 ms. A missing or non-numeric MX counts as 1,
                        // giving 50–399 ms.
                        await Task.Delay(Random.Shared.Next(50, mx * 400), ct);

                        // Bound to the address on the searcher's network, so the reply leaves from the
                        // same address that LOCATION names.
                        using var reply = new UdpClient(new IPEndPoint(local, 0));
                        foreach (var st2 in targets)
                        {
                            // The uuid target uses the bare uuid as USN; every other target is uuid::type.
                            var usn = st2.StartsWith("uuid:") ? st2 : $"uuid:{_uuid}::{st2}";
                            // max-age 1800 s is 30 minutes, three times the 10-minute announce interval,
                            // so an entry is refreshed before it expires.
                            var response =
                                "HTTP/1.1 200 OK\r\n" +
                                "CACHE-CONTROL: max-age=1800\r\n" +
                                $"DATE: {DateTime.UtcNow:R}\r\nEXT:\r\n" +
                                $"LOCATION: http://{local}:{_httpPort}/dlna/description.xml\r\n" +
                                $"SERVER: {_serverHeader}\r\n" +
                                $"ST: {st2}\r\nUSN: {usn}\r\n\r\n";
                            var bytes = System.Text.Encoding.ASCII.GetBytes(response);
                            await reply.SendAsync(bytes, msg.RemoteEndPoint, ct);
                        }
                    }
                    catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException) { }
                });
            }
            // One bad packet or a failed answer doesn't kill discovery forever —
            // we keep listening.
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The first alive goes out at once, then every 10 minutes until cancelled.
    /// </summary>
    private async Task AnnounceLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Notify("ssdp:alive");
            try { await Task.Delay(TimeSpan.FromMinutes(10), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task Notify(string nts)
    {
        foreach (var ip in LocalIPv4())
        {
            try
            {
                using var udp = new UdpClient(new IPEndPoint(ip, 0));
                // A TTL of 2 lets announcements cross at most one router.
                udp.Client.SetSocketOption(SocketOptionLevel.IP,
                    SocketOptionName.MulticastTimeToLive, 2);
                // Binding picks only the source address; IP_MULTICAST_IF makes the NOTIFY leave on
                // this interface, the network that LOCATION names.
                udp.Client.SetSocketOption(SocketOptionLevel.IP,
                    SocketOptionName.MulticastInterface, ip.GetAddressBytes());
                // Five NOTIFY messages go out per interface, each with LOCATION on that
                // interface's address.
                foreach (var st in Types.Append("uuid:" + _uuid))
                {
                    var usn = st.StartsWith("uuid:") ? st : $"uuid:{_uuid}::{st}";
                    var msg =
                        "NOTIFY * HTTP/1.1\r\n" +
                        "HOST: 239.255.255.250:1900\r\nCACHE-CONTROL: max-age=1800\r\n" +
                        $"LOCATION: http://{ip}:{_httpPort}/dlna/description.xml\r\n" +
                        $"NT: {st}\r\nNTS: {nts}\r\nSERVER: {_serverHeader}\r\n" +
                        $"USN: {usn}\r\n\r\n";
                    await udp.SendAsync(System.Text.Encoding.ASCII.GetBytes(msg),
                        new IPEndPoint(Group, Port));
                }
            }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// The first matching line wins. The name is compared case-insensitively, and the value is
    /// trimmed and stripped of surrounding quotes, so MAN: "ssdp:discover" yields ssdp:discover.
    /// Only CRLF splits lines; null when the header is absent.
    /// </summary>
    private static string? Header(string message, string name)
    {
        foreach (var line in message.Split("\r\n"))
        {
            var i = line.IndexOf(':');
            if (i > 0 && line[..i].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(i + 1)..].Trim().Trim('"');
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Does nothing if Start never ran.
        if (_cts == null) return;
        // byebye while the sockets are still open — the library removes us itself.
        try { await Notify("ssdp:byebye"); } catch { }
        // Cancelling and then disposing the listener ends a pending ReceiveAsync; only after that
        // are the loop tasks awaited.
        _cts.Cancel();
        _listener?.Dispose();
        try { if (_receive != null) await _receive; } catch { }
        try { if (_announce != null) await _announce; } catch { }
        _cts.Dispose();
    }
}
