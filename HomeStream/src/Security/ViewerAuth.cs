/*
 * Runs a challenge-response sign-in for viewer apps. Hello stores a one-shot server nonce tied to
 * the client's nonce and signs both with the server identity key, so the app can check which
 * server it is talking to. LoginAsync consumes that nonce and verifies the password. It then takes
 * the device key either from an approved device already on file or from a QR pairing proof (an
 * HMAC keyed with the pairing secret), and checks the device's signature over the nonces and
 * device id. Every rejection after the nonce is consumed goes through Fail and FailAsync, which
 * record the failure and delay the answer. A successful pairing replaces any device with the same
 * id and deletes the pairing.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HomeStream.Config;

namespace HomeStream.Security;

/// <summary>
/// Sign-in for viewer apps. Every login proves two things: the password (something you know) and a
/// signature over a fresh nonce with the key the device generated at pairing (something you have).
/// </summary>
public sealed class ViewerAuth(AuthService auth, ServerIdentity identity, ILog log)
{
    private readonly AuthService _auth = auth;
    private readonly ServerIdentity _identity = identity;
    private readonly ILog _log = log;
    public const string HelloLabel = "HomeStream viewer hello v1";
    public const string LoginLabel = "HomeStream viewer login v1";
    public const string PairingLabel = "HomeStream viewer pairing v1";
    /// <summary>
    /// A login must arrive within 60 seconds of its Hello, or its nonce counts as expired.
    /// </summary>
    private static readonly TimeSpan NonceLifetime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Passed to CreateSession as the lifetime of the session token issued on success.
    /// </summary>
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(24);

    /// <summary>nonce → (client's nonce, expiry). One-shot, so a signature cannot be replayed.</summary>
    private readonly ConcurrentDictionary<string, (byte[] ClientNonce, DateTimeOffset Expires)> _nonces = new();

    public ServerIdentity Identity => _identity;

    public sealed record HelloResult(string ServerNonce, string IdentityKey, string Proof, string ServerId);

    public HelloResult Hello(string clientNonce)
    {
        var client = DecodeNonce(clientNonce) ?? throw new InvalidOperationException("Invalid client nonce.");
        // Expired nonces are swept on each Hello; a login that never arrives leaves its entry
        // until a later Hello removes it.
        foreach (var (key, v) in _nonces)
        {
            if (v.Expires < DateTimeOffset.UtcNow) _nonces.TryRemove(key, out _);
        }

        // The cap is checked after the sweep, so only unexpired entries count: a 2001st pending
        // sign-in is refused.
        if (_nonces.Count > 2000) throw new InvalidOperationException("Too many sign-ins in progress. Try again in a minute.");

        var server = RandomNumberGenerator.GetBytes(32);
        var id = Base64Url.Encode(server);
        // The key is the base64url form of the server nonce, which the client sends back as
        // ServerNonce.
        _nonces[id] = (client, DateTimeOffset.UtcNow + NonceLifetime);
        // The hello proof covers label, client nonce, then server nonce; login signs server before
        // client under another label, so one signature cannot pass as the other.
        var proof = _identity.Key.SignData(
            Concat(Encoding.ASCII.GetBytes(HelloLabel), client, server),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new HelloResult(id, Convert.ToBase64String(_identity.PublicKey), Convert.ToBase64String(proof), _identity.Fingerprint);
    }

    public sealed record LoginRequest(string ServerNonce, string ClientNonce, string DeviceId, string Password, string Signature, PairingProof? Pairing);

    /// <summary>The QR-code half of pairing: authenticates the public key introduced by the QR.</summary>
    public sealed record PairingProof(string PairingId, string Proof, string PublicKey, string DeviceName);

    public async Task<LoginResult> LoginAsync(LoginRequest r, string ip, string? userAgent)
    {
        var config = _auth.Config();
        if (!config.HasUser)
            return new LoginResult(LoginOutcome.NotSetUp, "HomeStream is not set up yet: choose a password in HomeStream Settings.");

        var locked = _auth.LockedFor(config);
        if (locked > 0)
            return new LoginResult(LoginOutcome.LockedOut,
                $"Too many failed attempts. Sign-in is locked for {Math.Ceiling(locked / 60.0)} more minute(s).",
                RetryAfterSeconds: locked);

        // TryRemove consumes the nonce before any other check, so every attempt, failed or not,
        // uses it up; this rejection does not go through Fail, so no failure is registered.
        if (r.ServerNonce is null || !_nonces.TryRemove(r.ServerNonce, out var pending) || pending.Expires < DateTimeOffset.UtcNow)
            return new LoginResult(LoginOutcome.Invalid, "The sign-in took too long. Try again.");

        var client = DecodeNonce(r.ClientNonce);
        var server = DecodeNonce(r.ServerNonce);
        if (client is null || server is null || !CryptographicOperations.FixedTimeEquals(client, pending.ClientNonce))
            return await Fail("nonce mismatch");

        // A null device id becomes empty and fails the 8 to 64 character check.
        var deviceId = r.DeviceId ?? "";
        if (deviceId.Length < 8 || deviceId.Length > 64 ||
            !deviceId.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return await Fail("bad device id");

        // Password first (its expensive half is awaited, so it does not hold a request worker), in the
        // same order every time: wrong password and unknown device answer identically.
        var passwordOk = await Task.Run(() => PasswordHasher.Verify(r.Password ?? "", config.User.PasswordHash));

        // The device must sign exactly these bytes in this order: label, server nonce, client
        // nonce, then the UTF-8 device id.
        var signed = Concat(
            Encoding.ASCII.GetBytes(LoginLabel),
            server,
            client,
            Encoding.UTF8.GetBytes(deviceId));

        var existing = _auth.Devices.Devices.FirstOrDefault(d => d.Kind == DeviceKind.Viewer && d.Id == deviceId);

        ViewerPairing? pairing = null;
        string publicKey;
        if (r.Pairing is { } proof)
        {
            pairing = _auth.Devices.Pairings.FirstOrDefault(p => p.Id == proof.PairingId);
            if (pairing is null || pairing.Expires < DateTimeOffset.UtcNow) return await Fail("unknown or expired pairing code");
            // Only a client that read the secret from the QR code can compute this HMAC, and it
            // binds that secret to this login's nonces and device id.
            var wanted = HMACSHA256.HashData(
                Base64Url.Decode(pairing.Secret),
                Concat(Encoding.ASCII.GetBytes(PairingLabel), server, client, Encoding.UTF8.GetBytes(deviceId)));
            byte[] given;
            // Malformed base64 becomes an empty array, which FixedTimeEquals rejects because its
            // length differs from the 32-byte HMAC.
            try { given = Convert.FromBase64String(proof.Proof ?? ""); }
            catch (FormatException) { given = []; }
            if (!CryptographicOperations.FixedTimeEquals(wanted, given)) return await Fail("wrong pairing proof");
            publicKey = proof.PublicKey ?? "";
            // Re-pairing with the same key is allowed, but a different key cannot take over a
            // viewer id that is already registered.
            if (existing is not null && existing.PublicKey != publicKey) return await Fail("device id already used by another key");
        }
        else
        {
            // Without a pairing proof, the device must be approved and have a stored key; a
            // blocked device only gets its own log reason, and the reply is the same.
            if (existing is null || existing.Status != DeviceStatus.Approved || string.IsNullOrEmpty(existing.PublicKey))
                return await Fail(existing?.Status == DeviceStatus.Blocked ? "blocked device" : "unknown device");
            publicKey = existing.PublicKey;
        }

        // Both checks answer through Fail with one generic message, so the reply does not show
        // whether the key or the password was wrong.
        if (!VerifyDeviceSignature(publicKey, signed, r.Signature)) return await Fail("wrong device signature");
        if (!passwordOk) return await Fail("wrong password");

        // IP failures are cleared only after every check has passed.
        _auth.ClearIpFailures(ip);
        if (pairing is not null)
        {
            // The name sent with the pairing is preferred; if it is missing or cleans to nothing,
            // a name is derived from the user agent.
            var name = Clean(r.Pairing!.DeviceName) ?? DeviceNames.FromUserAgent(userAgent);
            // One pairing pairs one device; a device with the same id is replaced.
            _auth.Update(list =>
            {
                list.Pairings.RemoveAll(p => p.Id == pairing.Id);
                list.Devices.RemoveAll(d => d.Id == deviceId);
                list.Devices.Add(new Device
                {
                    Id = deviceId, Kind = DeviceKind.Viewer, Status = DeviceStatus.Approved, Name = name,
                    PublicKey = publicKey, Ip = ip,
                    UserAgent = userAgent?.Length > 300 ? userAgent[..300] : userAgent,
                    Approved = DateTimeOffset.UtcNow,
                });
            });
            _log.Info($"HomeStream Player '{name}' ({ip}) paired by QR code.");
        }

        // Find is expected to succeed here: the device is either the approved one found above or
        // the one just added.
        var device = _auth.Devices.Find(deviceId)!;
        _log.Info($"App signed in: '{device.Name}' ({ip}).");
        return new LoginResult(
            LoginOutcome.Ok, "Signed in.",
            SessionToken: _auth.CreateSession(deviceId, config, TokenLifetime), DeviceName: device.Name);

        // Captures ip and config; the specific reason goes only to the log, while the caller gets
        // FailAsync's generic result.
        Task<LoginResult> Fail(string why)
        {
            _log.Warn($"Failed app sign-in from {ip}: {why}.");
            return FailAsync(ip, config);
        }
    }

    private async Task<LoginResult> FailAsync(string ip, ServerConfig config)
    {
        // The delay returned by RegisterFailure is awaited before answering, and the lock is read
        // afterwards, so a failure that starts a lockout already reports it.
        await Task.Delay(_auth.RegisterFailure(ip, config));
        var locked = _auth.LockedFor(config);
        return locked > 0
            ? new LoginResult(LoginOutcome.LockedOut, $"Too many failed attempts. Sign-in is locked for {Math.Ceiling(locked / 60.0)} minute(s).", RetryAfterSeconds: locked)
            : new LoginResult(LoginOutcome.Invalid, "Sign-in failed: wrong password, or this device is not (or no longer) paired. Scan a new QR code if needed.");
    }

    /// <summary>Creates the single QR-code pairing allowed at a time, replacing any previous one.</summary>
    public static ViewerPairing CreatePairing(ConfigStore store, int minutes)
    {
        // The lifetime is clamped, so 0 minutes becomes 1 and 120 becomes 60.
        var pairing = new ViewerPairing
        {
            Id = Hashing.NewToken(9),
            Secret = Base64Url.Encode(RandomNumberGenerator.GetBytes(32)),
            Expires = DateTimeOffset.UtcNow.AddMinutes(Math.Clamp(minutes, 1, 60)),
        };
        store.UpdateDevices(d =>
        {
            d.Pairings.Clear();
            d.Pairings.Add(pairing);   // only the newest QR code works
        });
        return pairing;
    }

    /// <summary>
    /// Removes the pairing only if its id still matches; if a newer pairing has replaced it,
    /// nothing changes.
    /// </summary>
    public static void CancelPairing(ConfigStore store, string id) => store.UpdateDevices(d => d.Pairings.RemoveAll(p => p.Id == id));

    private static bool VerifyDeviceSignature(string publicKeyB64, byte[] data, string? signatureB64)
    {
        // Bad base64, an unreadable key or a bad signature returns false instead of throwing; only
        // 256-bit EC keys such as P-256 are accepted.
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);
            if (ec.KeySize != 256) return false;
            return ec.VerifyData(data, Convert.FromBase64String(signatureB64 ?? ""), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException) { return false; }
    }

    private static byte[]? DecodeNonce(string? b64)
    {
        try
        {
            var bytes = Base64Url.Decode(b64 ?? "");
            // Only exactly 32 decoded bytes count as a nonce; any other length or bad encoding
            // gives null.
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    private static byte[] Concat(params byte[][] parts)
    {
        // For example, parts of 26, 32 and 32 bytes give a 90-byte array, with the second part
        // starting at offset 26.
        var all = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var part in parts)
        {
            part.CopyTo(all, at);
            at += part.Length;
        }

        return all;
    }

    private static string? Clean(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Control characters are removed, the result is trimmed and cut to 60 characters; a name
        // made only of control characters becomes null.
        var cleaned = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return cleaned.Length == 0 ? null : cleaned[..Math.Min(60, cleaned.Length)];
    }
}
