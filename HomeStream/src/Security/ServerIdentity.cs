using System.Security.Cryptography;
using HomeStream.Config;

namespace HomeStream.Security;

/// <summary>
/// The server's long-lived P-256 key. The Player app learns its fingerprint from the pairing QR
/// code and then checks every hello's proof against it.
/// </summary>
public sealed class ServerIdentity
{
    public ECDsa Key { get; }
    /// <summary>SubjectPublicKeyInfo bytes.</summary>
    public byte[] PublicKey { get; }
    /// <summary>SHA-256 of <see cref="PublicKey"/>, as colon-separated hex.</summary>
    public string Fingerprint { get; }

    private ServerIdentity(ECDsa key)
    {
        Key = key;
        PublicKey = key.ExportSubjectPublicKeyInfo();
        Fingerprint = TlsCertificate.Hex(SHA256.HashData(PublicKey));
    }

    /// <summary>The key kept in identity.pem in the settings folder, made on first use.</summary>
    public static ServerIdentity LoadOrCreate(ConfigStore store)
    {
        var file = Path.Combine(store.Directory, "identity.pem");
        var key = ECDsa.Create();
        if (File.Exists(file))
        {
            key.ImportFromPem(File.ReadAllText(file));
            return new ServerIdentity(key);
        }
        key.GenerateKey(ECCurve.NamedCurves.nistP256);
        ConfigStore.WriteText(file, key.ExportPkcs8PrivateKeyPem());
        return new ServerIdentity(key);
    }
}
