/*
 * Drives AuthService, ViewerAuth, LinkSigner, NetworkGuard and ConfigStore directly, with no web
 * server, against a fresh settings folder for each test. The Config delegate always hands back the
 * same _config object, so a test can change RequireDeviceApproval or RequireTwoFactor between
 * logins and the service sees the change. Browser sign-in goes through pending approval and
 * polling. The player app goes through hello, a signed login and one-time QR pairing. The settings
 * store is checked for round trips and for updates that save all or nothing.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using HomeStream.Config;
using HomeStream.Net;
using HomeStream.Security;
using HomeStream.Settings;

namespace HomeStream.Tests;

public class SecurityTests
{
    private const string Password = "correct horse battery";
    private readonly ConfigStore _store = new(MediaFiles.TempFolder());
    /// <summary>
    /// With LockoutThreshold at 3, the third wrong password in a row already returns LockedOut, not
    /// Invalid.
    /// </summary>
    private readonly ServerConfig _config = new() { User = { PasswordHash = PasswordHasher.Hash(Password) }, LockoutThreshold = 3 };
    private readonly AuthService _auth;

    /// <summary>
    /// The log writes to the store's own log file. The second argument is false, which every test
    /// in this document passes.
    /// </summary>
    public SecurityTests() => _auth = new AuthService(_store, new FileLog(_store.LogFile, false)) { Config = () => _config };

    /// <summary>
    /// Every login comes from the same private address with a browser user agent, and the service
    /// turns that user agent into the device name checked below.
    /// </summary>
    private Task<LoginResult> Login(string password, string? code = null, string? deviceToken = null) =>
        _auth.LoginAsync(password, code, deviceToken, "192.168.1.20", "Mozilla/5.0 (Windows NT 10.0) Chrome/140.0 Safari/537.36");

    [Fact]
    public async Task NewBrowserWaitsForApprovalThenPollSignsIn()
    {
        var pending = await Login(Password);
        Assert.Equal(LoginOutcome.Pending, pending.Outcome);
        Assert.Equal("Chrome on Windows", pending.DeviceName);
        // Poll needs both the ticket and the device token that were handed out at login. A
        // matching ticket with a different token is Invalid, not Pending.
        Assert.Equal(LoginOutcome.Pending, _auth.Poll(pending.Ticket, pending.DeviceToken).Outcome);
        // Someone else's ticket without the device cookie gets nothing.
        Assert.Equal(LoginOutcome.Invalid, _auth.Poll(pending.Ticket, "another device").Outcome);

        // The approval goes through SettingsActions on the same store, which is the path the
        // settings program uses. The next poll then finds the device approved and issues a
        // session.
        new SettingsActions(_store).ApproveDevice(pending.ApprovalCode!);
        var ok = _auth.Poll(pending.Ticket, pending.DeviceToken);
        Assert.Equal(LoginOutcome.Ok, ok.Outcome);
        Assert.Equal("Chrome on Windows", _auth.ValidateSession(ok.SessionToken, "192.168.1.20")?.Name);

        // After logout the same token no longer validates, so the session is removed rather than
        // only marked.
        _auth.Logout(ok.SessionToken);
        Assert.Null(_auth.ValidateSession(ok.SessionToken, "192.168.1.20"));
    }

    [Fact]
    public async Task WrongPasswordsLockSignInOut()
    {
        Assert.Equal(LoginOutcome.Invalid, (await Login("wrong")).Outcome);
        Assert.Equal(LoginOutcome.Invalid, (await Login("wrong")).Outcome);
        var third = await Login("wrong");
        Assert.Equal(LoginOutcome.LockedOut, third.Outcome);
        Assert.True(third.RetryAfterSeconds > 0);
        // Locked: even the right password is not tried.
        Assert.Equal(LoginOutcome.LockedOut, (await Login(Password)).Outcome);
    }

    [Fact]
    public async Task TwoStepCodeWorksOnceAndNotWithoutSetUp()
    {
        _config.RequireDeviceApproval = false;
        _config.RequireTwoFactor = true;
        // Device approval is off here, so only the two-step rule decides the outcome. With no TOTP
        // secret stored yet, the result is NotSetUp rather than Invalid.
        Assert.Equal(LoginOutcome.NotSetUp, (await Login(Password)).Outcome);

        _config.User.TotpSecret = Totp.NewSecret();
        // The time step is the Unix seconds divided by 30. For example, 1,700,000,015 gives step
        // 56,666,667.
        var code = Totp.Code(Base32.Decode(_config.User.TotpSecret), DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        var first = await Login(Password, code);
        Assert.Equal(LoginOutcome.Ok, first.Outcome);
        // The same code is refused a second time within its step, even when the device token from
        // the first login is sent along with it.
        Assert.Equal(LoginOutcome.Invalid, (await Login(Password, code, first.DeviceToken)).Outcome);
        Assert.Equal(LoginOutcome.Invalid, (await Login(Password, "000000", first.DeviceToken)).Outcome);
    }

    [Fact]
    public async Task PlayerAppPairsByQrCodeThenSignsInWithItsKey()
    {
        var identity = ServerIdentity.LoadOrCreate(_store);
        var viewer = new ViewerAuth(_auth, identity, new FileLog(_store.LogFile, false));
        var app = new PlayerApp();

        // Hello signs the label, then the client nonce, then the server nonce. This is a different
        // order from the login signature, which puts the server nonce first.
        var hello = viewer.Hello(app.ClientNonce);
        // The hello's proof shows the server holds the identity from the QR code.
        using var serverKey = ECDsa.Create();
        serverKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(hello.IdentityKey), out _);
        Assert.True(serverKey.VerifyData(PlayerApp.Join(Encoding.ASCII.GetBytes(ViewerAuth.HelloLabel), Base64Url.Decode(app.ClientNonce), Base64Url.Decode(hello.ServerNonce)),
            Convert.FromBase64String(hello.Proof), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        // Loading the identity a second time gives the same fingerprint, so the key is kept in the
        // store and not made anew.
        Assert.Equal(identity.Fingerprint, ServerIdentity.LoadOrCreate(_store).Fingerprint);

        var pairing = ViewerAuth.CreatePairing(_store, 5);
        // The first login carries the pairing proof, which registers the app's public key as a
        // viewer device. Later logins then need only the signature.
        var paired = await viewer.LoginAsync(app.Login(hello.ServerNonce, Password, pairing), "192.168.1.30", "HomeStreamPlayer/1.0");
        Assert.Equal((LoginOutcome.Ok, "Test phone"), (paired.Outcome, paired.DeviceName));
        Assert.Equal(DeviceKind.Viewer, _auth.ValidateSession(paired.SessionToken, "192.168.1.30")?.Kind);

        // Later: the key alone; the nonce works once; the QR code works once.
        var later = viewer.Hello(app.ClientNonce).ServerNonce;
        Assert.Equal(LoginOutcome.Ok, (await viewer.LoginAsync(app.Login(later, Password), "192.168.1.30", null)).Outcome);
        // Sending the same server nonce again is refused, so each hello nonce can be used for only
        // one login.
        Assert.Equal(LoginOutcome.Invalid, (await viewer.LoginAsync(app.Login(later, Password), "192.168.1.30", null)).Outcome);
        var again = viewer.Hello(app.ClientNonce).ServerNonce;
        // A new app with another key presents the pairing that has already been used and is
        // refused.
        Assert.Equal(LoginOutcome.Invalid, (await viewer.LoginAsync(new PlayerApp().Login(again, Password, pairing), "192.168.1.31", null)).Outcome);
    }

    [Fact]
    public async Task PlayerAppIsRefusedWithAWrongKeyOrPassword()
    {
        var viewer = new ViewerAuth(_auth, ServerIdentity.LoadOrCreate(_store), new FileLog(_store.LogFile, false));
        var app = new PlayerApp();
        var pairing = ViewerAuth.CreatePairing(_store, 5);
        var wrongPassword = await viewer.LoginAsync(app.Login(viewer.Hello(app.ClientNonce).ServerNonce, "nope", pairing), "10.0.0.2", null);
        Assert.Equal(LoginOutcome.Invalid, wrongPassword.Outcome);
        // Another key signs than the one the pairing introduces.
        var request = app.Login(viewer.Hello(app.ClientNonce).ServerNonce, Password, pairing);
        // The with expression copies the request and swaps only the signature. The new signature
        // comes from a different key over that app's own nonce and id, so it cannot verify against
        // the key the pairing introduces.
        var forged = request with { Signature = new PlayerApp().Login(request.ServerNonce, Password).Signature };
        Assert.Equal(LoginOutcome.Invalid, (await viewer.LoginAsync(forged, "10.0.0.2", null)).Outcome);
        // Neither refused login leaves a device behind in the store.
        Assert.Empty(_auth.Devices.Devices);
    }

    [Fact]
    public void SignedLinksNameTheirItemAndExpire()
    {
        var signer = new LinkSigner(_store.LoadOrCreateKey(_store.LinkKeyFile));
        // The token binds an item id, a device id and an expiry time. Validate returns the two
        // ids, or null when the token is refused.
        var token = signer.Create("item1", "dev1", DateTimeOffset.UtcNow.AddHours(1));
        Assert.Equal(("item1", "dev1"), signer.Validate(token));
        // Changing the item id inside the token makes it invalid, and so does a token whose expiry
        // has already passed or a signer holding another random key.
        Assert.Null(signer.Validate(token.Replace("item1", "item2")));
        Assert.Null(signer.Validate(signer.Create("item1", "dev1", DateTimeOffset.UtcNow.AddSeconds(-5))));
        Assert.Null(new LinkSigner(RandomNumberGenerator.GetBytes(32)).Validate(token));
        // The key is kept: a restarted server still accepts its links.
        Assert.NotNull(new LinkSigner(_store.LoadOrCreateKey(_store.LinkKeyFile)).Validate(token));
    }

    [Fact]
    public void NetworkGuardServesLoopbackLocalAndListedNetworksOnly()
    {
        var guard = new NetworkGuard();
        guard.Update(new ServerConfig());
        Assert.Null(guard.Check(IPAddress.Loopback));
        Assert.Null(guard.Check(IPAddress.Parse("::ffff:127.0.0.1")));
        Assert.Equal("not on this computer's local network", guard.Check(IPAddress.Parse("10.9.8.7")));

        // With LocalNetworkOnly off, private addresses and the listed CIDR range pass. The
        // malformed entry is skipped without an exception, public addresses are still refused, and
        // a null address is refused as unknown.
        guard.Update(new ServerConfig { LocalNetworkOnly = false, ExtraNetworks = ["203.0.113.0/24", "bad entry"] });
        Assert.Null(guard.Check(IPAddress.Parse("10.9.8.7")));
        Assert.Null(guard.Check(IPAddress.Parse("203.0.113.9")));
        Assert.Equal("internet address", guard.Check(IPAddress.Parse("8.8.8.8")));
        Assert.Equal("unknown address", guard.Check(null));
    }

    [Fact]
    public void SettingsStoreRoundTripsAndAFailedChangeSavesNothing()
    {
        // A store with nothing in it yet returns the defaults: local network only is on and DLNA
        // is off.
        var config = _store.LoadConfig();
        Assert.True(config.LocalNetworkOnly);
        Assert.False(config.Dlna);
        config.Libraries.Add(new LibraryFolder { Id = "a", Name = "Films", Path = "/films", Kind = LibraryKind.Movies });
        // The config is written through the static Write and read back through a second
        // ConfigStore on the same folder, so the library has to survive on disk and not only in
        // memory.
        ConfigStore.Write(_store.ConfigFile, config);
        Assert.Equal(LibraryKind.Movies, new ConfigStore(_store.Directory).LoadConfig().Libraries.Single().Kind);

        _store.UpdateUserData(d => d.Favourites.Add("x"));
        // The callback changes the data and then throws. The exception passes through to the
        // caller and the change is not saved, so only "x" remains.
        Assert.Throws<InvalidOperationException>(() => _store.UpdateUserData(d =>
        {
            d.Favourites.Add("y");
            throw new InvalidOperationException("refused");
        }));
        Assert.Equal(["x"], _store.LoadUserData().Favourites);
        // Reading a status file that was never written gives null rather than an exception.
        Assert.Null(ConfigStore.Read<ServerStatus>(_store.StatusFile));
    }
}
