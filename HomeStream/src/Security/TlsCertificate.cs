using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HomeStream.Config;
using HomeStream.Net;

namespace HomeStream.Security;

/// <summary>
/// The HTTPS certificate. A local certificate authority, kept in the settings folder, signs a
/// server certificate for localhost, this computer's name and its addresses; installing the
/// authority once on a device removes the browser's warning for every later server certificate.
/// </summary>
public static class TlsCertificate
{
    private static string CaFile(ConfigStore store) => Path.Combine(store.Directory, "ca.pfx");
    private static string ServerFile(ConfigStore store) => Path.Combine(store.Directory, "server.pfx");

    /// <summary>The server certificate with its private key; a missing or expired one is replaced.</summary>
    public static X509Certificate2 LoadOrCreate(ConfigStore store, ILog log)
    {
        var file = ServerFile(store);
        if (LoadValid(file, days: 1) is { } existing) return existing;
        if (File.Exists(file)) log.Info("The HTTPS certificate has expired; making a new one.");

        using var ca = LoadOrCreateCa(store);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=HomeStream " + Environment.MachineName, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Environment.MachineName);
        names.AddDnsName(Environment.MachineName + ".local");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        foreach (var address in LocalNetworks.Addresses()) names.AddIpAddress(address);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // 397 days: the longest lifetime browsers accept for a server certificate.
        var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
        var notAfter = DateTimeOffset.UtcNow.AddDays(397);
        if (notAfter > ca.NotAfter) notAfter = ca.NotAfter;
        using var signed = request.Create(ca, notBefore, notAfter, RandomNumberGenerator.GetBytes(16));
        using var withKey = signed.CopyWithPrivateKey(key);
        var pfx = withKey.Export(X509ContentType.Pkcs12);
        ConfigStore.WriteBytes(file, pfx);
        log.Info("Made a new HTTPS certificate: " + Fingerprint(withKey));
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>Replaces the server certificate (the authority stays, so devices keep trusting it).</summary>
    public static X509Certificate2 Regenerate(ConfigStore store, ILog log)
    {
        File.Delete(ServerFile(store));
        return LoadOrCreate(store, log);
    }

    /// <summary>The authority's certificate, to install on devices.</summary>
    public static string CaPem(ConfigStore store)
    {
        using var ca = LoadOrCreateCa(store);
        return ca.ExportCertificatePem();
    }

    /// <summary>SHA-256 of the certificate, as colon-separated hex.</summary>
    public static string Fingerprint(X509Certificate2 certificate) => Hex(SHA256.HashData(certificate.RawData));

    public static string Hex(byte[] hash) => Convert.ToHexString(hash).Chunk(2).Select(c => new string(c)).Aggregate((a, b) => a + ":" + b);

    /// <summary>The kept certificate, when it is still valid for the given number of days; else null.</summary>
    private static X509Certificate2? LoadValid(string file, int days)
    {
        if (!File.Exists(file)) return null;
        var existing = X509CertificateLoader.LoadPkcs12FromFile(file, null, X509KeyStorageFlags.Exportable);
        return existing.NotAfter > DateTime.Now.AddDays(days) ? existing : null;
    }

    private static X509Certificate2 LoadOrCreateCa(ConfigStore store)
    {
        var file = CaFile(store);
        if (LoadValid(file, days: 30) is { } existing) return existing;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN=HomeStream local authority ({Environment.MachineName})", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        var pfx = ca.Export(X509ContentType.Pkcs12);
        ConfigStore.WriteBytes(file, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
    }
}
