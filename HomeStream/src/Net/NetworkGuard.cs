using System.Net;
using HomeStream.Config;

namespace HomeStream.Net;

/// <summary>
/// Tracks on which networks we agreed to serve a request, from the server's settings.
///
/// Loopback is always allowed, and so are the user's own explicitly listed networks.
/// Beyond that, <c>LocalNetworkOnly</c> decides: when on, only the networks this
/// computer is attached to itself; when off, any private address range.
/// On by default.
/// </summary>
public sealed class NetworkGuard
{
    // private address ranges, used by Check() when serving isn't limited to the local
    // networks, and by IsPrivate()
    private static readonly IpNetwork[] PrivateNetworks =
    [
        Net("10.0.0.0/8"), Net("172.16.0.0/12"), Net("192.168.0.0/16"),
        Net("100.64.0.0/10"), Net("169.254.0.0/16"),
        Net("fc00::/7"), Net("fe80::/10"),
    ];

    /// <summary>
    /// Replaced as a whole by Update, never mutated, so readers always see a LocalOnly flag and its
    /// matching Extra list together. The starting value is local-only with no extra networks.
    /// </summary>
    private volatile Settings _settings = new(true, []);

    public void Update(ServerConfig config)
    {
        var extra = new List<IpNetwork>();
        foreach (var entry in config.ExtraNetworks)
        {
            // Entries that fail to parse are dropped without error, so one bad entry never blocks
            // the rest.
            if (IpNetwork.TryParse(entry, out var n)) extra.Add(n);
        }

        _settings = new Settings(config.LocalNetworkOnly, extra.ToArray());
    }

    public bool IsAllowed(IPAddress remote) => Check(remote) is null;

    /// <summary>
    /// Returns null when the address is allowed, otherwise a short human-readable
    /// reason the request was refused.
    /// </summary>
    public string? Check(IPAddress? remote)
    {
        if (remote is null) return "unknown address";
        var ip = IpNetwork.Normalize(remote);
        if (IPAddress.IsLoopback(ip)) return null;

        // Read once so a single call uses one settings object even if Update runs at the same
        // time.
        var state = _settings;
        if (state.Extra.Any(n => n.Contains(ip))) return null;
        if (state.LocalOnly)
        {
            return LocalNetworks.Current().Any(n => n.Contains(ip))
                ? null
                : "not on this computer's local network";
        }
        return PrivateNetworks.Any(n => n.Contains(ip)) ? null : "internet address";
    }

    /// <summary>is this address in a private address range, or loopback</summary>
    public static bool IsPrivate(IPAddress ip)
        => IPAddress.IsLoopback(ip) || PrivateNetworks.Any(n => n.Contains(IpNetwork.Normalize(ip)));

    /// <summary>
    /// Only used for the fixed ranges above, so a malformed literal throws while the type
    /// initializes.
    /// </summary>
    private static IpNetwork Net(string s)
        => IpNetwork.TryParse(s, out var n) ? n : throw new ArgumentException(s);

    private sealed record Settings(bool LocalOnly, IpNetwork[] Extra);
}
