using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HomeStream.Net;

/// <summary>
/// An address with its prefix length, such as 192.168.1.20/24. The address is kept as given (for
/// an interface, its own address); Contains compares only the prefix bits.
/// </summary>
public readonly record struct IpNetwork(IPAddress Address, int PrefixLength)
{
    /// <summary>Reads a.b.c.d/n, an IPv6 prefix, or a bare address (a network of one).</summary>
    public static bool TryParse(string? text, out IpNetwork network)
    {
        network = default;
        var parts = (text ?? "").Trim().Split('/');
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address)) return false;
        address = Normalize(address);
        var max = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = max;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > max)) return false;
        network = new IpNetwork(address, prefix);
        return true;
    }

    /// <summary>An IPv4 address seen through an IPv6 socket (::ffff:a.b.c.d) becomes plain IPv4.</summary>
    public static IPAddress Normalize(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    public bool Contains(IPAddress? other)
    {
        if (Address is null || other is null) return false;
        other = Normalize(other);
        if (other.AddressFamily != Address.AddressFamily) return false;
        var a = Address.GetAddressBytes();
        var b = other.GetAddressBytes();
        var bits = PrefixLength;
        for (var i = 0; i < a.Length && bits > 0; i++, bits -= 8)
        {
            var mask = bits >= 8 ? 0xFF : 0xFF << (8 - bits) & 0xFF;
            if ((a[i] & mask) != (b[i] & mask)) return false;
        }
        return true;
    }

    public override string ToString() => $"{Address}/{PrefixLength}";
}

/// <summary>The networks and addresses of this computer's interfaces.</summary>
public static class LocalNetworks
{
    /// <summary>The networks of the interfaces that are up, loopback included.</summary>
    public static List<IpNetwork> Current() =>
        UpInterfaces()
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Select(u => new IpNetwork(IpNetwork.Normalize(u.Address), u.PrefixLength))
            .ToList();

    /// <summary>The addresses this server advertises: the up interfaces' own, loopback and link-local IPv6 left out, IPv4 first.</summary>
    public static List<IPAddress> Addresses() =>
        UpInterfaces()
            .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Select(u => IpNetwork.Normalize(u.Address))
            .Where(a => !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal)
            .Distinct()
            .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
            .ToList();

    /// <summary>Linux reports its loopback interface as Unknown rather than Up, so loopback always counts.</summary>
    private static IEnumerable<NetworkInterface> UpInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(i =>
            i.OperationalStatus == OperationalStatus.Up || i.NetworkInterfaceType == NetworkInterfaceType.Loopback);
}
