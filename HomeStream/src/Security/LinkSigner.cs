using System.Security.Cryptography;
using System.Text;

namespace HomeStream.Security;

/// <summary>
/// Signs the special HLS file URLs. A signed link names the item, so a device only
/// fetches pieces of the stream it was actually allowed to start — not every file on
/// the share.
/// </summary>
public sealed class LinkSigner
{
    private readonly byte[] _key;

    public LinkSigner(byte[] key) => _key = key;

    public string Create(string itemId, string deviceId, DateTimeOffset expires)
    {
        var exp = expires.ToUnixTimeSeconds();
        return $"{itemId}.{deviceId}.{exp}.{Sign(itemId, deviceId, exp)}";
    }

    public (string ItemId, string DeviceId)? Validate(string token)
    {
        // Exactly four dot-separated parts are expected, so the ids must not contain dots.
        var parts = token.Split('.');
        if (parts.Length != 4 || !long.TryParse(parts[2], out var exp)) return null;
        // A link stays valid through its expiry second.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp) return null;
        return Hashing.FixedEquals(Sign(parts[0], parts[1], exp), parts[3]) ? (parts[0], parts[1]) : null;
    }

    private string Sign(string itemId, string deviceId, long exp) =>
        Base64Url.Encode(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"homestream-link|{itemId}|{deviceId}|{exp}")).AsSpan(0, 18));
}

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        var padded = text.Trim().Replace('-', '+').Replace('_', '/');
        // A length with remainder 1 cannot be valid, so it is left unpadded and the decode throws.
        padded = (padded.Length % 4) switch { 2 => padded + "==", 3 => padded + "=", _ => padded };
        return Convert.FromBase64String(padded);
    }
}
