/*
 * Decides whether a sign-in attempt, a polling browser or a DLNA renderer may connect. It checks
 * passwords and time-based codes, slows and locks out repeated failures, and keeps browser
 * devices, approval tickets and session tokens. Devices and sessions live in the store's devices
 * file; every change goes through Update, and Devices reloads the file only when its write time
 * changes. Failure counts, tickets, the last accepted code step and last-seen throttling live only
 * in memory, guarded by one lock. A pending browser gets a ticket from LoginAsync and calls Poll
 * with it until the device is approved or blocked.
 */
using HomeStream.Config;

namespace HomeStream.Security;

/// <summary>
/// Each outcome fills only the fields it needs: Ok carries a session token, Pending carries a
/// ticket and approval code, and LockedOut carries RetryAfterSeconds.
/// </summary>
public sealed record LoginResult(
    LoginOutcome Outcome,
    string Message,
    string? SessionToken = null,
    string? DeviceToken = null,
    string? Ticket = null,
    string? ApprovalCode = null,
    string? DeviceName = null,
    int RetryAfterSeconds = 0);

/// <summary>
/// Owns passwords, sessions and devices, and enforces every rule about who may connect.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// Gives access to the devices file, which holds both devices and sessions.
    /// </summary>
    private readonly ConfigStore _store;
    private readonly ILog _log;
    /// <summary>
    /// Guards all in-memory state below and also serializes Update, so two writers cannot
    /// interleave.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Times of failed sign-ins from any address, oldest first; LockedFor reads this queue and
    /// RegisterFailure feeds it.
    /// </summary>
    private readonly Queue<DateTimeOffset> _failures = new();
    /// <summary>
    /// Failures per address, which set the growing delay; a successful sign-in from that address
    /// clears its count, but not the shared queue.
    /// </summary>
    private readonly Dictionary<string, int> _failuresByIp = new();
    /// <summary>
    /// Keyed by the SHA-256 of an approval ticket, so the raw ticket exists only on the client;
    /// each entry expires 15 minutes after it is issued.
    /// </summary>
    private readonly Dictionary<string, (string DeviceId, DateTimeOffset Expires)> _tickets = new();
    private DeviceList _devices = new();
    /// <summary>
    /// The devices file's last write time when _devices was loaded; MinValue forces a load on first
    /// access.
    /// </summary>
    private DateTime _devicesStamp = DateTime.MinValue;
    /// <summary>
    /// When each device's last-seen time was last written, used by Touch to limit disk writes.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSeenWritten = new();
    /// <summary>
    /// Highest code time step ever accepted; a code whose step is not above it is refused, so one
    /// code cannot sign in twice.
    /// </summary>
    private long _lastTotpStep;

    /// <summary>Reads the live configuration, so settings changes apply immediately.</summary>
    public Func<ServerConfig> Config { get; set; } = () => new ServerConfig();

    public AuthService(ConfigStore store, ILog log)
    {
        _store = store;
        _log = log;
    }

    public DeviceList Devices
    {
        get
        {
            lock (_lock)
            {
                // Comparing file write times lets edits made to the file outside this instance
                // show up without reloading on every call.
                var stamp = _store.LastWrite(_store.DevicesFile);
                if (stamp != _devicesStamp)
                {
                    _devices = _store.LoadDevices();
                    _devicesStamp = stamp;
                }
                return _devices;
            }
        }
    }

    internal DeviceList Update(Action<DeviceList> change)
    {
        lock (_lock)
        {
            // Stamping right after our own write stops the next Devices read from reloading a file
            // it already holds.
            _devices = _store.UpdateDevices(change);
            _devicesStamp = _store.LastWrite(_store.DevicesFile);
            return _devices;
        }
    }

    public async Task<LoginResult> LoginAsync(string? password, string? code, string? deviceToken, string ip, string userAgent)
    {
        var config = Config();
        if (!config.HasUser)
            return new LoginResult(LoginOutcome.NotSetUp, Message:
                "There is no account yet. On the server computer, open HomeStream Settings and set a password.");
        if (config.RequireTwoFactor && !config.TwoFactorReady)
            return new LoginResult(LoginOutcome.NotSetUp, Message:
                "Two-step sign-in is required but not set up yet. On the server computer, open HomeStream Settings → Security.");

        // Checked before the password hash, so a locked server spends no work on further guesses.
        var locked = LockedFor(config);
        if (locked > 0)
            return new LoginResult(LoginOutcome.LockedOut, Message:
                $"Too many failed attempts. Sign-in is locked for {Math.Ceiling(locked / 60.0)} more minute(s).",
                RetryAfterSeconds: locked);

        // Password verification runs on the thread pool, which keeps the request thread free while
        // the hash is computed.
        var passwordOk = await Task.Run(() => PasswordHasher.Verify(password ?? "", config.User.PasswordHash));

        var codeOk = true;
        long? matchedStep = null;      // remembered only once the whole login succeeds
        if (config.TwoFactorReady)
        {
            matchedStep = Totp.Verify(config.User.TotpSecret, code ?? "");
            // Reading _lastTotpStep under the lock means a code accepted by a concurrent sign-in
            // counts as already used here.
            lock (_lock) codeOk = matchedStep is not null && matchedStep > _lastTotpStep;
        }

        if (!passwordOk || !codeOk)
        {
            // The failure is recorded before the delay, so the delay and the lockout check that
            // follows already include this attempt.
            var delay = RegisterFailure(ip, config);
            _log.Warn($"Failed sign-in from {ip} ({(passwordOk ? "wrong or reused code" : "wrong password")}).");
            await Task.Delay(delay);
            // Checked again because this failure may be the one that reaches the threshold.
            var after = LockedFor(config);
            return after > 0
                ? new LoginResult(LoginOutcome.LockedOut, Message:
                    $"Too many failed attempts. Sign-in is locked for {Math.Ceiling(after / 60.0)} minute(s).", RetryAfterSeconds: after)
                : new LoginResult(LoginOutcome.Invalid, Message: config.TwoFactorReady ? "Wrong password or code." : "Wrong password.");
        }

        lock (_lock)
        {
            if (matchedStep is not null) _lastTotpStep = matchedStep.Value;
            _failuresByIp.Remove(ip);
        }

        // The check comes after the password succeeds, so only a correct password learns that
        // browsers are refused.
        if (config.ViewerOnly)
            return new LoginResult(LoginOutcome.Blocked, Message: "This server only accepts the HomeStream Player app.");

        // Reusing the client's device token keeps a returning browser matched to its existing
        // device record; only the token's hash is stored.
        var newToken = string.IsNullOrEmpty(deviceToken) ? Hashing.NewToken() : deviceToken;
        var tokenHash = Hashing.Sha256(newToken);

        Device? device = null;
        Update(list =>
        {
            device = list.Devices.FirstOrDefault(d => d.Kind == DeviceKind.Browser && d.TokenHash is not null && Hashing.FixedEquals(d.TokenHash, tokenHash));
            if (device is null)
            {
                device = new Device
                {
                    Id = Hashing.NewToken(9),
                    Kind = DeviceKind.Browser,
                    TokenHash = tokenHash,
                    Ip = ip,
                    UserAgent = Truncate(userAgent, 300),
                    Name = DeviceNames.FromUserAgent(userAgent),
                    Status = config.RequireDeviceApproval ? DeviceStatus.Pending : DeviceStatus.Approved,
                    ApprovalCode = Hashing.ShortCode()
                };
                if (device.Status == DeviceStatus.Approved) device.Approved = DateTimeOffset.UtcNow;
                list.Devices.Add(device);
                // Tidy pending devices that were never approved.
                list.Devices.RemoveAll(d => d.Status == DeviceStatus.Pending && d.Created < DateTimeOffset.UtcNow.AddDays(-7));
            }
            else if (device.Status == DeviceStatus.Pending)
            {
                // A still-pending device may retry without losing its approval code.
                device.Ip = ip;
                // A pending device with no approval code gets one here, so the result returned
                // below always has a code to show.
                device.ApprovalCode ??= Hashing.ShortCode();
            }
        });

        var dev = device!;

        if (dev.Status == DeviceStatus.Blocked)
        {
            _log.Warn($"Sign-in from blocked device '{dev.Name}' ({ip}) refused.");
            return new LoginResult(LoginOutcome.Blocked, DeviceToken: newToken, Message: "This device was blocked in HomeStream Settings.");
        }
        if (dev.Status == DeviceStatus.Pending)
        {
            // The raw ticket goes to the client and only its hash is stored. Expired tickets are
            // purged only when a new ticket is issued.
            var ticket = Hashing.NewToken(32);
            lock (_lock)
            {
                // Drop tickets that have already expired.
                foreach (var key in _tickets.Where(t => t.Value.Expires < DateTimeOffset.UtcNow).Select(t => t.Key).ToList())
                    _tickets.Remove(key);
                _tickets[Hashing.Sha256(ticket)] = (dev.Id, DateTimeOffset.UtcNow.AddMinutes(15));
            }
            _log.Info($"New device '{dev.Name}' ({ip}) is waiting for approval, code {dev.ApprovalCode}.");
            return new LoginResult(LoginOutcome.Pending, DeviceToken: newToken, Ticket: ticket,
                ApprovalCode: dev.ApprovalCode, DeviceName: dev.Name, Message: "This device must be approved first.");
        }

        _log.Info($"Signed in: '{dev.Name}' ({ip}).");
        return new LoginResult(LoginOutcome.Ok, SessionToken: CreateSession(dev.Id, config),
            DeviceToken: newToken, DeviceName: dev.Name, Message: "Signed in.");
    }

    public LoginResult Poll(string? ticket, string? deviceToken)
    {
        string deviceId;
        lock (_lock)
        {
            // A null ticket hashes the empty string, which matches no stored ticket.
            var hash = Hashing.Sha256(ticket ?? "");
            if (!_tickets.TryGetValue(hash, out var t) || t.Expires < DateTimeOffset.UtcNow)
                return new LoginResult(LoginOutcome.Invalid, Message: "The approval request expired. Sign in again.");
            deviceId = t.DeviceId;
        }

        var device = Devices.Find(deviceId);
        // The caller must also hold the device token, so a copied ticket alone cannot finish the
        // sign-in.
        if (device is null || deviceToken is null || device.TokenHash is null || !Hashing.FixedEquals(device.TokenHash, Hashing.Sha256(deviceToken)))
            return new LoginResult(LoginOutcome.Invalid, Message: "This device was removed. Sign in again.");

        if (device.Status == DeviceStatus.Blocked)
            return new LoginResult(LoginOutcome.Blocked, Message: "This device was blocked in HomeStream Settings.");
        if (device.Status == DeviceStatus.Pending)
            return new LoginResult(LoginOutcome.Pending, ApprovalCode: device.ApprovalCode, DeviceName: device.Name, Message: "Waiting for approval.");

        // The ticket is removed only once it produces a session; while the device is still
        // pending, the same ticket keeps working until it expires.
        lock (_lock) _tickets.Remove(Hashing.Sha256(ticket!));
        _log.Info($"Signed in after approval: '{device.Name}'.");
        return new LoginResult(LoginOutcome.Ok, SessionToken: CreateSession(device.Id, Config()),
            DeviceName: device.Name, Message: "Signed in.");
    }

    /// <summary>
    /// Returns the raw token and stores only its hash. Without a lifetime, the session lasts
    /// config.SessionDays days; for example, 30 days means it expires 30 days from now unless Touch
    /// extends it.
    /// </summary>
    internal string CreateSession(string deviceId, ServerConfig config, TimeSpan? lifetime = null)
    {
        var token = Hashing.NewToken();
        Update(list =>
        {
            list.Sessions.Add(new Session
            {
                TokenHash = Hashing.Sha256(token),
                DeviceId = deviceId,
                Expires = DateTimeOffset.UtcNow + (lifetime ?? TimeSpan.FromDays(config.SessionDays))
            });
            var device = list.Find(deviceId);
            if (device is not null) device.LastSeen = DateTimeOffset.UtcNow;
        });
        return token;
    }

    /// <summary>Forgets the failed sign-in attempts counted for one address.</summary>
    internal void ClearIpFailures(string ip) { lock (_lock) _failuresByIp.Remove(ip); }

    /// <summary>
    /// Who is presenting this session token? Returns the device, or null. Also
    /// refreshes "last seen" no more than once every ten minutes per device, so a busy
    /// stream doesn't rewrite the file constantly.
    /// </summary>
    public Device? ValidateSession(string? sessionToken, string ip)
    {
        // Over-long tokens are refused before hashing. Expired sessions found here are rejected
        // but left in the list.
        if (string.IsNullOrEmpty(sessionToken) || sessionToken.Length > 100) return null;
        var hash = Hashing.Sha256(sessionToken);
        var list = Devices;
        var session = list.Sessions.FirstOrDefault(s => Hashing.FixedEquals(s.TokenHash, hash));
        if (session is null || session.Expires < DateTimeOffset.UtcNow) return null;

        var device = list.Find(session.DeviceId);
        if (device is null || device.Status != DeviceStatus.Approved) return null;

        Touch(device.Id, ip, session);
        return device;
    }

    /// <summary>
    /// The timestamp is recorded before the write, so concurrent callers within ten minutes all
    /// return early. Each write also extends the session to now plus SessionDays: with 30 days, a
    /// session used on day 29 now expires on day 59.
    /// </summary>
    public void Touch(string deviceId, string ip, Session? session = null)
    {
        // Many connections a second from one phone shouldn't become as many disk writes.
        lock (_lock)
        {
            if (_lastSeenWritten.TryGetValue(deviceId, out var last) && DateTimeOffset.UtcNow - last < TimeSpan.FromMinutes(10)) return;
            _lastSeenWritten[deviceId] = DateTimeOffset.UtcNow;
        }
        var days = Config().SessionDays;
        Update(list =>
        {
            var device = list.Find(deviceId);
            if (device is null) return;
            device.LastSeen = DateTimeOffset.UtcNow;
            device.Ip = ip;
            if (session is not null)
            {
                var s = list.Sessions.FirstOrDefault(x => x.TokenHash == session.TokenHash);
                if (s is not null) s.Expires = DateTimeOffset.UtcNow.AddDays(days);
            }
        });
    }

    /// <summary>
    /// Removes every session whose hash matches; an empty token does nothing.
    /// </summary>
    public void Logout(string? sessionToken)
    {
        if (string.IsNullOrEmpty(sessionToken)) return;
        var hash = Hashing.Sha256(sessionToken);
        Update(list => list.Sessions.RemoveAll(s => s.TokenHash == hash));
    }

    /// <summary>DLNA devices are checked by IP rather than by a session token.</summary>
    public bool DlnaAllowed(string ip, string userAgent)
    {
        // A renderer is known only by its address, so two renderers at one address share a record.
        var device = Devices.Devices.FirstOrDefault(d => d.Kind == DeviceKind.Dlna && d.Ip == ip);
        if (device is null)
        {
            Update(list =>
            {
                // Checked again inside Update because another request may have added this address
                // between the read above and this write.
                if (!list.Devices.Any(d => d.Kind == DeviceKind.Dlna && d.Ip == ip))
                    list.Devices.Add(new Device
                    {
                        Id = Hashing.NewToken(9), Kind = DeviceKind.Dlna,
                        Status = DeviceStatus.Pending, Ip = ip, UserAgent = Truncate(userAgent, 300),
                        Name = DeviceNames.FromDlnaAgent(userAgent, ip)
                    });
            });
            _log.Info($"DLNA device at {ip} ({userAgent}) is waiting for approval.");
            return false;
        }
        // Only approved renderers update their last-seen time; pending or blocked ones are refused
        // quietly.
        if (device.Status == DeviceStatus.Approved) Touch(device.Id, ip);
        return device.Status == DeviceStatus.Approved;
    }

    // ------------------------------------------------------------------ throttling

    /// <returns>How long the client should wait, to slow down guessing attacks.</returns>
    internal int RegisterFailure(string ip, ServerConfig config)
    {
        // The shared queue keeps at most 1000 timestamps. The delay grows 750 ms per failure from
        // one address: a third failure waits 2250 ms, and a seventh reaches the 5000 ms cap.
        lock (_lock)
        {
            _failures.Enqueue(DateTimeOffset.UtcNow);
            while (_failures.Count > 1000) _failures.Dequeue();
            _failuresByIp[ip] = _failuresByIp.GetValueOrDefault(ip) + 1;
            // 0.75 seconds more for each failed try from this address, at most five seconds.
            return Math.Min(5000, 750 * _failuresByIp[ip]);
        }
    }

    /// <summary>
    /// Returns the seconds until sign-in reopens, or 0. Once LockoutThreshold failures from any
    /// address fall inside the window, the lock lasts until the oldest of those leaves the window.
    /// Example: threshold 5, window 15 minutes, failures at 10:00 to 10:04, now 10:05, so 600
    /// seconds remain. Math.Max keeps a locked answer at least 1.
    /// </summary>
    public int LockedFor(ServerConfig config)
    {
        lock (_lock)
        {
            var window = TimeSpan.FromMinutes(config.LockoutMinutes);
            while (_failures.Count > 0 && DateTimeOffset.UtcNow - _failures.Peek() > window)
                _failures.Dequeue();
            if (_failures.Count < config.LockoutThreshold) return 0;
            // Skips to the LockoutThreshold-th most recent failure, since older ones do not keep
            // the lock in place.
            var oldest = _failures.Skip(_failures.Count - config.LockoutThreshold).First();
            return Math.Max(1, (int)(oldest + window - DateTimeOffset.UtcNow).TotalSeconds);
        }
    }

    /// <summary>
    /// Null passes through unchanged; longer strings keep their first max characters.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s is null || s.Length <= max ? s : s[..max];
}

/// <summary>
/// Names a browser or TV from its user-agent string, because every device appears in
/// the list as an Approve or Block decision and nobody wants to read "Mozilla/5.0".
/// </summary>
public static class DeviceNames
{
    /// <summary>
    /// The first test that matches wins, so the order matters. Edge and Opera agents also contain
    /// "Chrome/", and Chrome agents contain "Safari/". For example, an agent with "CriOS" and
    /// "iPhone" gives "Chrome on iPhone".
    /// </summary>
    public static string FromUserAgent(string? ua)
    {
        if (string.IsNullOrEmpty(ua)) return "Unknown browser";

        var browser =
            ua.Contains("Edg/") ? "Edge" :
            ua.Contains("SamsungBrowser") ? "Samsung Internet" :
            ua.Contains("OPR/") ? "Opera" :
            ua.Contains("Firefox/") || ua.Contains("FxiOS") ? "Firefox" :
            ua.Contains("CriOS") || ua.Contains("Chrome/") ? "Chrome" :
            ua.Contains("Safari/") ? "Safari" :
            "Browser";

        // Android is tested before Linux, because Android agents also name Linux.
        var system =
            ua.Contains("iPhone") ? "iPhone" :
            ua.Contains("iPad") ? "iPad" :
            ua.Contains("Android") ? (ua.Contains("Mobile") ? "Android phone" : "Android tablet/TV") :
            ua.Contains("Tizen") || ua.Contains("SMART-TV") ? "Samsung TV" :
            ua.Contains("Web0S") || ua.Contains("webOS") ? "LG TV" :
            ua.Contains("CrOS") ? "Chromebook" :
            ua.Contains("Windows") ? "Windows" :
            ua.Contains("Macintosh") ? "Mac" :
            ua.Contains("Linux") ? "Linux" :
            "unknown system";

        return $"{browser} on {system}";
    }

    /// <summary>
    /// A blank agent yields a name built from the address alone. Otherwise the agent is compared in
    /// lower case, the first maker that matches wins, and the address is always appended, so two
    /// devices of the same brand stay apart.
    /// </summary>
    public static string FromDlnaAgent(string? ua, string ip)
    {
        if (string.IsNullOrWhiteSpace(ua)) return $"DLNA device {ip}";
        var lower = ua.ToLowerInvariant();

        var maker =
            lower.Contains("samsung") ? "Samsung TV" :
            lower.Contains("lg") || lower.Contains("webos") ? "LG TV" :
            lower.Contains("sony") || lower.Contains("bravia") ? "Sony TV" :
            lower.Contains("philips") ? "Philips TV" :
            lower.Contains("panasonic") ? "Panasonic TV" :
            lower.Contains("vlc") ? "VLC" :
            lower.Contains("kodi") ? "Kodi" :
            lower.Contains("windows") ? "Windows Media Player" :
            lower.Contains("sonos") ? "Sonos" :
            "DLNA device";
        return $"{maker} ({ip})";
    }
}
