/*
 * Plays the device side of the player app's sign-in. Each instance makes one P-256 key, a random
 * device id and a random 32-byte client nonce. Login signs the server nonce together with these
 * values. When a pairing is given, Login also adds an HMAC proof made with the pairing secret and
 * the public key the server should register. Callers first get a server nonce from
 * ViewerAuth.Hello and then pass it to Login.
 */
using System.Security.Cryptography;
using System.Text;
using HomeStream.Security;

namespace HomeStream.Tests;

/// <summary>The Player app's side of sign-in: a device key, the login signature and the QR pairing proof.</summary>
public sealed class PlayerApp
{
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string DeviceId { get; } = "player-" + Guid.NewGuid().ToString("N")[..12];
    public string ClientNonce { get; } = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));

    public ViewerAuth.LoginRequest Login(string serverNonce, string password, HomeStream.Config.ViewerPairing? pairing = null)
    {
        var server = Base64Url.Decode(serverNonce);
        var client = Base64Url.Decode(ClientNonce);
        var id = Encoding.UTF8.GetBytes(DeviceId);
        // The signed bytes are the login label, the server nonce, the client nonce and the device
        // id, joined in that order with no separators. The server has to rebuild exactly these
        // bytes for the signature to verify.
        var signature = Key.SignData(Join(Encoding.ASCII.GetBytes(ViewerAuth.LoginLabel), server, client, id),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The proof covers the same nonces and id under the pairing label instead of the login
        // label. It is keyed by the decoded pairing secret and carries the public key in
        // SubjectPublicKeyInfo form, so the server can learn which key to trust.
        ViewerAuth.PairingProof? proof = pairing is null ? null : new(pairing.Id,
            Convert.ToBase64String(HMACSHA256.HashData(Base64Url.Decode(pairing.Secret),
                Join(Encoding.ASCII.GetBytes(ViewerAuth.PairingLabel), server, client, id))),
            Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()), "Test phone");
        return new ViewerAuth.LoginRequest(serverNonce, ClientNonce, DeviceId, password, Convert.ToBase64String(signature), proof);
    }

    /// <summary>
    /// Concatenates the parts in order. For example, a 3-byte array and a 2-byte array give one
    /// 5-byte array.
    /// </summary>
    public static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
