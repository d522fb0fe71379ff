using System.Net;
using rpGUARD.Models;

namespace rpGUARD.Security;

/// <summary>
/// CIDR deny/allow, evaluated with the allow-list always winning. Loading a region's
/// published address ranges into DenyCidrs makes it behave like a geo filter.
/// </summary>
public sealed class GeoService
{
    private readonly List<(IPAddress Net, int Bits)> _allow = [];
    private readonly List<(IPAddress Net, int Bits)> _deny = [];
    private readonly GeoConfig _cfg;

    public GeoService(GeoConfig cfg)
    {
        _cfg = cfg;
        // Entries that fail to parse are dropped without notice, so a typo in a deny range simply
        // blocks nothing.
        foreach (var c in cfg.AllowCidrs) if (TryParseCidr(c, out var n)) _allow.Add(n);
        foreach (var c in cfg.DenyCidrs) if (TryParseCidr(c, out var n)) _deny.Add(n);
    }

    public bool IsBlocked(IPAddress ip)
    {
        // Allow entries are checked first, so an address in both lists always passes.
        foreach (var (net, bits) in _allow) if (InNetwork(ip, net, bits)) return false;
        foreach (var (net, bits) in _deny) if (InNetwork(ip, net, bits)) return true;
        return false;
    }

    public static bool TryParseCidr(string cidr, out (IPAddress Net, int Bits) result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(cidr)) return false;
        var parts = cidr.Split('/', StringSplitOptions.TrimEntries);
        // Anything after a second slash is ignored; only the address part and the first prefix
        // length are used.
        if (!IPAddress.TryParse(parts[0], out var net) || net is null) return false;
        var maxBits = net.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 128 : 32;
        int bits;
        // A bare address without a prefix length becomes a single-host range, /32 or /128.
        if (parts.Length == 1) bits = maxBits;
        else if (!int.TryParse(parts[1], out bits)) return false;
        if (bits < 0 || bits > maxBits) return false;
        result = (net, bits);
        return true;
    }

    private static bool InNetwork(IPAddress ip, IPAddress net, int bits)
    {
        // A dual-mode listener reports IPv4 clients as IPv4-mapped IPv6 addresses; those compare
        // as the IPv4 address they hold. Other mixes of families never match.
        if (ip.IsIPv4MappedToIPv6 && net.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) ip = ip.MapToIPv4();
        if (ip.AddressFamily != net.AddressFamily) return false;
        var a = ip.GetAddressBytes();
        var b = net.GetAddressBytes();
        if (a.Length != b.Length) return false;

        var fullBytes = bits / 8;
        var remainder = bits % 8;
        for (var i = 0; i < fullBytes; i++)
            if (a[i] != b[i]) return false;
        if (remainder > 0 && fullBytes < a.Length)
        {
            // For example /20 compares two whole bytes and then the top 4 bits of the third byte,
            // using the mask 0xF0.
            var mask = (byte)(0xFF << (8 - remainder));
            if ((a[fullBytes] & mask) != (b[fullBytes] & mask)) return false;
        }
        return true;
    }
}
